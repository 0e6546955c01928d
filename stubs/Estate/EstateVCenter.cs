// Stand-in: the vCenter servers of the estate, reached by name over their web service: what each
// says about itself, its accounts with the roles they hold on its root folder, and the VASA
// providers registered with it (their address and certificate). Tests and runs fill it; the Vim
// actions read and change it. Nothing goes over the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel;
using EvveVex.SmartDeployment.Common.Vim;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    public partial class Estate
    {
        private readonly List<EstateVCenter> _vCenters = new List<EstateVCenter>();

        /// <summary>
        /// The vCenter servers (and standalone hypervisor hosts) reached over their web service, in
        /// the order they were added.
        /// </summary>
        public IList<EstateVCenter> VCenters
        {
            get
            {
                lock (_vCenters)
                {
                    return _vCenters.ToList();
                }
            }
        }

        /// <summary>
        /// Adds a vCenter reached as <paramref name="name"/> and returns it to be filled; the account
        /// of <paramref name="credential"/> (if any) holds the Administrator role on its root. A
        /// second vCenter of the same name throws.
        /// </summary>
        public EstateVCenter AddVCenter(string name, NetworkCredential credential)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A vCenter needs a name.", nameof(name));
            var vCenter = new EstateVCenter(name);
            if (credential != null)
                vCenter.AddAccount(credential.UserName, credential.Password, EstateVCenter.AdministratorRoleId);
            lock (_vCenters)
            {
                if (_vCenters.Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"The estate already has a vCenter named {name}.");
                _vCenters.Add(vCenter);
            }
            return vCenter;
        }

        /// <summary>
        /// The vCenter that <paramref name="name"/> means (its name, or the same host written short
        /// or in full), or null.
        /// </summary>
        public EstateVCenter FindVCenter(string name)
        {
            lock (_vCenters)
            {
                return _vCenters.FirstOrDefault(v => v.Name.Equals(name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    ?? _vCenters.FirstOrDefault(v => ExecutiveRules.SameHost(v.Name, name));
            }
        }
    }

    /// <summary>
    /// A vCenter server (or a standalone hypervisor host answering the same web service): what it
    /// says about itself, the accounts that log in to it and the VASA providers registered with it.
    /// Lock <see cref="Sync"/> around changes (before a machine's lock).
    /// </summary>
    public class EstateVCenter
    {
        /// <summary>The id of the Administrator role, which holds every privilege.</summary>
        public const int AdministratorRoleId = -1;

        public EstateVCenter(string name)
        {
            Name = name;
        }

        public object Sync { get; } = new object();

        public string Name { get; }

        /// <summary>Whether its web service answers.</summary>
        public bool IsReachable { get; set; } = true;

        /// <summary>What kind of endpoint it says it is: a vCenter or a standalone host.</summary>
        public VimApiType ApiType { get; set; } = VimApiType.VirtualCenter;

        /// <summary>The version of the web service it says it answers.</summary>
        public Version Version { get; set; } = new Version(8, 0, 3);

        public List<EstateVimAccount> Accounts { get; } = new List<EstateVimAccount>();

        /// <summary>The VASA providers registered, in the order they were registered.</summary>
        public List<EstateVimVasaProvider> VasaProviders { get; } = new List<EstateVimVasaProvider>();

        /// <summary>
        /// Adds an account (user name as DOMAIN\user, user@domain or user; a null password for the
        /// caller's own account, which logs in without one) holding <paramref name="roleIds"/> on
        /// the root folder, and returns it.
        /// </summary>
        public EstateVimAccount AddAccount(string userName, string password, params int[] roleIds)
        {
            var account = new EstateVimAccount { UserName = userName, Password = password };
            account.RoleIds.UnionWith(roleIds ?? new int[0]);
            lock (Sync)
            {
                Accounts.Add(account);
            }
            return account;
        }
    }

    /// <summary>
    /// An account of a vCenter and the roles it holds on the root folder.
    /// </summary>
    public class EstateVimAccount
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public HashSet<int> RoleIds { get; } = new HashSet<int>();
    }

    /// <summary>
    /// A VASA provider registered with a vCenter: the id the vCenter gave it, the host and port it
    /// was registered at, its address, the thumbprint of the certificate it showed, and the account
    /// the vCenter logs in to it with.
    /// </summary>
    public class EstateVimVasaProvider
    {
        public string Id { get; set; }

        public string Host { get; set; }

        public ushort Port { get; set; }

        public string Url { get; set; }

        public string Certificate { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// A login to a vCenter: the vCenter and the account logged in.
    /// </summary>
    public class VimSession
    {
        public EstateVCenter VCenter { get; set; }

        public EstateVimAccount Account { get; set; }

        /// <summary>Whether the account may change the vCenter's configuration (it holds the Administrator role).</summary>
        public bool IsAdministrator => Account.RoleIds.Contains(EstateVCenter.AdministratorRoleId);
    }

    /// <summary>
    /// The rules of the vCenters of the estate that the Vim actions share.
    /// </summary>
    public static class VimRules
    {
        /// <summary>
        /// Logs in to the vCenter <paramref name="name"/>: an unknown or unreachable one throws an
        /// EndpointNotFoundException, an account it does not know or a wrong password an
        /// UnauthorizedAccessException. A null credential is the caller's own account, let in when
        /// the vCenter has an account of that name without a password.
        /// </summary>
        public static VimSession Connect(string name, NetworkCredential credential)
        {
            var vCenter = Estate.Current.FindVCenter(name);
            if (vCenter == null || !vCenter.IsReachable)
                throw new EndpointNotFoundException($"There was no endpoint listening at https://{name}/sdk that could accept the message.");
            var ownAccount = credential == null || string.IsNullOrEmpty(credential.UserName);
            var userName = ownAccount ? ExecutiveRules.CurrentUser : credential.UserName;
            lock (vCenter.Sync)
            {
                var account = vCenter.Accounts.FirstOrDefault(a => ExecutiveRules.SameAccount(a.UserName, userName)
                    && (ownAccount ? a.Password == null : a.Password != null && a.Password == credential.Password));
                if (account == null)
                    throw new UnauthorizedAccessException($"Cannot complete login to {name}: incorrect user name or password for {userName}.");
                return new VimSession { VCenter = vCenter, Account = account };
            }
        }

        /// <summary>The address a VASA provider listening on <paramref name="host"/> and <paramref name="port"/> answers at.</summary>
        public static string ProviderUrl(string host, ushort port) => $"https://{host}:{port}/";

        /// <summary>
        /// Whether the registered provider is the active one: its provider runs, and no provider
        /// registered before it that runs is of the same set of synchronized providers (the
        /// others stand by). Call under the vCenter's lock.
        /// </summary>
        public static bool IsActive(EstateVCenter vCenter, EstateVimVasaProvider registered)
        {
            if (!IsRunning(registered))
                return false;
            foreach (var earlier in vCenter.VasaProviders.TakeWhile(p => p != registered))
            {
                if (IsRunning(earlier) && (Synchronizes(earlier, registered.Host) || Synchronizes(registered, earlier.Host)))
                    return false;
            }
            return true;
        }

        // Whether the provider registered runs on the port it was registered at.
        private static bool IsRunning(EstateVimVasaProvider registered)
        {
            var machine = ExecutiveRules.FindMachine(registered.Host);
            if (machine == null || !machine.IsReachable)
                return false;
            lock (machine.Sync)
            {
                var provider = machine.EvveVex.VasaProvider;
                return VasaRules.IsRunning(machine, provider) && provider.Port == registered.Port;
            }
        }

        // Whether the provider registered lists the host among the providers it synchronizes with.
        private static bool Synchronizes(EstateVimVasaProvider registered, string host)
        {
            var machine = ExecutiveRules.FindMachine(registered.Host);
            if (machine == null)
                return false;
            lock (machine.Sync)
            {
                return machine.EvveVex.VasaProvider?.Nodes.Any(n => ExecutiveRules.SameHost(n, host)) == true;
            }
        }
    }
}
