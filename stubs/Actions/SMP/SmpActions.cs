// Stand-in: the actions library's work on the EvveVex storage management provider (SMP) of a
// Windows host (access to its configuration, the storage arrays registered with it), on the
// in-memory estate. The provider is installed from its package (InstallMsiPackageInstallAction).
using System;
using System.Linq;
using System.Net;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.SMP
{
    /// <summary>
    /// Grants the local Administrators group and the account of Credential (the caller's own
    /// account when null) access to the configuration of the storage management provider on
    /// ComputerName; Failed when the provider is not installed there.
    /// </summary>
    public class GrantLocalSmpConfigAccessInstallAction : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var provider = SmpRules.Provider(machine);
                if (provider == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                provider.GrantedAccounts.Add(SmpRules.Administrators);
                provider.GrantedAccounts.Add(string.IsNullOrEmpty(Credential?.UserName) ? ExecutiveRules.CurrentUser : Credential.UserName);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Registers the server group of the EvveVex server <see cref="ExecutiveServer"/> as a storage
    /// array with the storage management provider of <see cref="SmpNode"/>; the provider logs in
    /// to the group with <see cref="ExecutiveCredential"/>. A group registered already gets the
    /// new server and account. Throws when it cannot be done: a host not reached or refusing
    /// <see cref="SmpCredential"/> as the estate does, a provider not installed or not running an
    /// InvalidOperationException, an account not granted the provider's configuration
    /// (GrantLocalSmpConfigAccessInstallAction) an UnauthorizedAccessException, a server group
    /// not reached or refusing the account as ExecutiveRules.Connect does, and an account without
    /// the Owners role an UnauthorizedAccessException.
    /// </summary>
    public class RegisterSmpStorageArrayInstallAction
    {
        public string ExecutiveServer { get; set; }

        public NetworkCredential ExecutiveCredential { get; set; }

        public string SmpNode { get; set; }

        public NetworkCredential SmpCredential { get; set; }

        public RemoteActionResult Execute()
        {
            var machine = Estate.Current.Connect(SmpNode, SmpCredential);
            var account = string.IsNullOrEmpty(SmpCredential?.UserName) ? ExecutiveRules.CurrentUser : SmpCredential.UserName;
            EstateSmpProvider provider;
            lock (machine.Sync)
            {
                provider = SmpRules.Provider(machine);
                if (provider == null || !provider.IsRunning)
                    throw new InvalidOperationException($"The storage management provider is not {(provider == null ? "installed" : "running")} on {SmpNode}.");
                if (!provider.GrantedAccounts.Any(a => a.Equals(SmpRules.Administrators, StringComparison.OrdinalIgnoreCase) || ExecutiveRules.SameAccount(a, account)))
                    throw new UnauthorizedAccessException($"Access to the configuration of the storage management provider on {SmpNode} is denied to {account}.");
            }
            var session = ExecutiveRules.Connect(ExecutiveServer, ExecutiveCredential);
            if (!session.HasRole(ExecutiveRules.OwnersRole))
                throw new UnauthorizedAccessException($"{session.UserName} is not an owner of server group {session.Group.Alias}.");
            lock (machine.Sync)
            {
                var array = provider.StorageArrays.FirstOrDefault(a => a.GroupId == session.Group.Id);
                if (array == null)
                    provider.StorageArrays.Add(array = new EstateSmpStorageArray { GroupId = session.Group.Id });
                array.Host = ExecutiveServer;
                array.UserName = session.UserName;
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
