// Stand-in: the actions library's work on a vCenter (log in, what it says about itself, the roles
// of the account, the VASA providers registered with it), on the vCenters of the in-memory estate
// (Stubs.Estate.EstateVCenter). ComputerName names the vCenter; nothing goes over the network.
using System;
using System.Linq;
using System.ServiceModel;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Common.Vim;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Vim
{
    /// <summary>
    /// Whether the vCenter ComputerName lets Credential log in: Failed when it cannot be reached
    /// or refuses the account.
    /// </summary>
    public class VimConnectionPrerequisite : RemoteAction<RemoteActionResult>
    {
        public override RemoteActionResult Execute()
        {
            try
            {
                VimRules.Connect(ComputerName, Credential);
            }
            catch (Exception ex) when (ex is EndpointNotFoundException || ex is UnauthorizedAccessException)
            {
                return new RemoteActionResult { State = ResultState.Failed };
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// What a vCenter says about itself: the version of its web service and the kind of endpoint.
    /// </summary>
    public class GetVimAboutInfoInstallResult : RemoteActionResult
    {
        public Version Version { get; set; }

        public VimApiType ApiType { get; set; }
    }

    /// <summary>
    /// Reads what the vCenter ComputerName says about itself; a vCenter that cannot be reached or
    /// refuses Credential throws (see VimRules.Connect).
    /// </summary>
    public class GetVimAboutInfoInstallAction : RemoteAction<GetVimAboutInfoInstallResult>
    {
        public override GetVimAboutInfoInstallResult Execute()
        {
            var session = VimRules.Connect(ComputerName, Credential);
            lock (session.VCenter.Sync)
            {
                return new GetVimAboutInfoInstallResult { State = ResultState.Success, Version = session.VCenter.Version, ApiType = session.VCenter.ApiType };
            }
        }
    }

    /// <summary>
    /// The ids of the roles the account holds on the root folder (-1: Administrator).
    /// </summary>
    public class GetVimRootEffectiveRoleInstallResult : RemoteActionResult
    {
        public int[] EffectiveRole { get; set; }
    }

    /// <summary>
    /// Reads the roles the account of Credential holds on the root folder of the vCenter
    /// ComputerName; a vCenter that cannot be reached or refuses the account throws.
    /// </summary>
    public class GetVimRootEffectiveRoleInstallAction : RemoteAction<GetVimRootEffectiveRoleInstallResult>
    {
        public override GetVimRootEffectiveRoleInstallResult Execute()
        {
            var session = VimRules.Connect(ComputerName, Credential);
            lock (session.VCenter.Sync)
            {
                return new GetVimRootEffectiveRoleInstallResult { State = ResultState.Success, EffectiveRole = session.Account.RoleIds.OrderBy(r => r).ToArray() };
            }
        }
    }

    /// <summary>
    /// The VASA providers registered with a vCenter.
    /// </summary>
    public class GetVimVasaProvidersInfoInstallResult : RemoteActionResult
    {
        public VimVasaProviderInfo[] VasaProviders { get; set; }
    }

    /// <summary>
    /// Lists the VASA providers registered with the vCenter ComputerName, in the order they were
    /// registered, each with whether it is active (see VimRules.IsActive); a vCenter that cannot
    /// be reached or refuses Credential throws.
    /// </summary>
    public class GetVimVasaProvidersInfoInstallAction : RemoteAction<GetVimVasaProvidersInfoInstallResult>
    {
        public override GetVimVasaProvidersInfoInstallResult Execute()
        {
            var session = VimRules.Connect(ComputerName, Credential);
            var vCenter = session.VCenter;
            lock (vCenter.Sync)
            {
                var providers = vCenter.VasaProviders
                    .Select(p => new VimVasaProviderInfo { ProviderId = p.Id, Host = p.Host, ActiveStatus = VimRules.IsActive(vCenter, p) })
                    .ToArray();
                return new GetVimVasaProvidersInfoInstallResult { State = ResultState.Success, VasaProviders = providers };
            }
        }
    }

    /// <summary>
    /// What registering a VASA provider did.
    /// </summary>
    public class VimRegisterVasaProviderActionResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Registers with the vCenter ComputerName the VASA provider listening on
    /// <see cref="VasaProviderHost"/> and <see cref="VasaProviderPort"/>, which the vCenter logs in
    /// to as <see cref="UserName"/> (a local user of the provider's machine) with
    /// <see cref="Password"/>; the vCenter keeps the provider's address and the thumbprint of its
    /// certificate under a new id. Throws as the vCenter refuses it: a vCenter not reached or an
    /// account refused as VimRules.Connect does; an account without the Administrator role or
    /// credentials the provider refuses an UnauthorizedAccessException; no provider running there
    /// an EndpointNotFoundException; a provider registered at that address already an
    /// InvalidOperationException.
    /// </summary>
    public class VimRegisterVasaProviderAction : RemoteAction<VimRegisterVasaProviderActionResult>
    {
        public string VasaProviderHost { get; set; }

        public ushort VasaProviderPort { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public override VimRegisterVasaProviderActionResult Execute()
        {
            var session = VimRules.Connect(ComputerName, Credential);
            if (!session.IsAdministrator)
                throw new UnauthorizedAccessException($"{session.Account.UserName} may not register storage providers with {ComputerName}.");
            var url = VimRules.ProviderUrl(VasaProviderHost, VasaProviderPort);
            var machine = VasaRules.RunningOn(VasaProviderHost, VasaProviderPort)
                ?? throw new EndpointNotFoundException($"There was no VASA provider listening at {url}.");
            string certificate;
            lock (machine.Sync)
            {
                if (!machine.LocalUsers.Values.Any(u => ExecutiveRules.SameAccount(".\\" + u.Name, UserName) && u.Password == Password))
                    throw new UnauthorizedAccessException($"The VASA provider at {url} refused the credentials of {UserName}.");
                certificate = machine.EvveVex.VasaProvider.Certificate?.Thumbprint;
            }
            var vCenter = session.VCenter;
            lock (vCenter.Sync)
            {
                if (vCenter.VasaProviders.Any(p => p.Port == VasaProviderPort && ExecutiveRules.SameHost(p.Host, VasaProviderHost)))
                    throw new InvalidOperationException($"A storage provider is already registered at {url}.");
                vCenter.VasaProviders.Add(new EstateVimVasaProvider
                {
                    Id = Guid.NewGuid().ToString(),
                    Host = VasaProviderHost,
                    Port = VasaProviderPort,
                    Url = url,
                    Certificate = certificate,
                    UserName = UserName
                });
            }
            return new VimRegisterVasaProviderActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// What unregistering a VASA provider did.
    /// </summary>
    public class VimUnregisterVasaProviderActionResult : RemoteActionResult
    {
    }

    /// <summary>
    /// Removes the VASA provider of id <see cref="ProviderId"/> from the vCenter ComputerName;
    /// Failed when none has that id. A vCenter not reached or an account refused throws as
    /// VimRules.Connect does; an account without the Administrator role an
    /// UnauthorizedAccessException.
    /// </summary>
    public class VimUnregisterVasaProviderAction : RemoteAction<VimUnregisterVasaProviderActionResult>
    {
        public string ProviderId { get; set; }

        public override VimUnregisterVasaProviderActionResult Execute()
        {
            var session = VimRules.Connect(ComputerName, Credential);
            if (!session.IsAdministrator)
                throw new UnauthorizedAccessException($"{session.Account.UserName} may not unregister storage providers from {ComputerName}.");
            lock (session.VCenter.Sync)
            {
                var removed = session.VCenter.VasaProviders.RemoveAll(p => p.Id.Equals(ProviderId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                return new VimUnregisterVasaProviderActionResult { State = StateOf(removed > 0) };
            }
        }
    }
}
