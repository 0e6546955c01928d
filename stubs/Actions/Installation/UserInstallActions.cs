// Stand-in: the actions library's local accounts, scripts and impersonated runs. Accounts and
// scripts are on the in-memory estate; an impersonated delegate runs here for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Creates the local user <see cref="UserName"/> on ComputerName as a member of
    /// Administrators; a user already there gets the password, names and membership.
    /// </summary>
    public class CreateLocalAdminUserInstallAction : RemoteAction<RemoteActionResult>
    {
        public string UserName { get; set; }

        public SecureString Password { get; set; }

        public string FullName { get; set; }

        public string Comment { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            if (string.IsNullOrWhiteSpace(UserName))
                return new RemoteActionResult { State = ResultState.Failed };
            var password = new NetworkCredential(string.Empty, Password).Password;
            lock (machine.Sync)
            {
                if (!machine.LocalUsers.TryGetValue(UserName, out var user))
                    machine.LocalUsers.Add(UserName, user = new Stubs.Estate.EstateUser(UserName, password));
                user.Password = password;
                user.FullName = FullName;
                user.Comment = Comment;
                user.Groups.Add("Administrators");
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// What running a script gave: its exit code.
    /// </summary>
    public class RunCustomScriptInstallResult : RemoteActionResult
    {
        public int ReturnCode { get; set; }
    }

    /// <summary>
    /// Runs the script <see cref="ScriptFilePath"/> on ComputerName. The estate records the run;
    /// a script not on the machine ends with exit code 2 (file not found) and Failed.
    /// </summary>
    public class RunCustomScriptInstallAction : RemoteAction<RunCustomScriptInstallResult>
    {
        public string ScriptFilePath { get; set; }

        public override RunCustomScriptInstallResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (!machine.FileExists(ScriptFilePath))
                    return new RunCustomScriptInstallResult { State = ResultState.Failed, ReturnCode = 2 };
                machine.ScriptRuns.Add(ScriptFilePath);
            }
            return new RunCustomScriptInstallResult { State = ResultState.Success, ReturnCode = 0 };
        }
    }

    /// <summary>
    /// What running a PowerShell script gave.
    /// </summary>
    public class PowerShellExecuteResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Runs the PowerShell script <see cref="ScriptName"/> of the actions library with
    /// <see cref="Parameters"/> on ComputerName. The estate records the run (name and
    /// parameters); PowerShell must be there, else Failed.
    /// </summary>
    public class PowerShellExecuteAction : RemoteAction<PowerShellExecuteResult>
    {
        public string ScriptName { get; set; }

        public Dictionary<string, string> Parameters { get; set; }

        public override PowerShellExecuteResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                if (machine.PowerShellVersions.Count == 0 || string.IsNullOrWhiteSpace(ScriptName))
                    return new PowerShellExecuteResult { State = ResultState.Failed };
                var arguments = (Parameters ?? new Dictionary<string, string>()).Select(p => $" -{p.Key} '{p.Value}'");
                machine.ScriptRuns.Add(ScriptName + string.Concat(arguments));
            }
            return new PowerShellExecuteResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// What an impersonated run gave: the delegate's return value (null for one that returns nothing).
    /// </summary>
    public class ImpersonateRunInstallResult : RemoteActionResult
    {
        public object Result { get; set; }
    }

    /// <summary>
    /// Runs <see cref="Delegate"/> on this machine as the account of Credential. Windows
    /// impersonation cannot be had here, so the delegate runs under the current account; an
    /// exception of the delegate goes to the caller.
    /// </summary>
    public class ImpersonateRunInstallAction : RemoteAction<ImpersonateRunInstallResult>
    {
        public Delegate Delegate { get; set; }

        public override ImpersonateRunInstallResult Execute()
        {
            object result;
            try
            {
                result = Delegate.DynamicInvoke();
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
            return new ImpersonateRunInstallResult { State = ResultState.Success, Result = result };
        }
    }
}
