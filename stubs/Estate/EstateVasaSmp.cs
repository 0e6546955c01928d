// Stand-in: the EvveVex services beside the server on the estate machines: the VASA provider (its
// version, service account password, certificate and logs), the storage management provider (the
// accounts granted its configuration and the storage arrays registered with it) and the vCenter
// plug-in with its name. Tests and runs fill it; the actions change it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    public partial class EstateEvveVex
    {
        /// <summary>
        /// The configuration of the storage management provider on the machine (null until one is
        /// made: see <see cref="SmpRules.Provider"/>); the provider itself is installed from its package.
        /// </summary>
        public EstateSmpProvider Smp { get; set; }

        /// <summary>The vCenter plug-in installed on the machine (null when none).</summary>
        public EstateVCenterPlugin VCenterPlugin { get; set; }
    }

    public partial class EstateVasaProvider
    {
        /// <summary>The Windows service of the VASA provider.</summary>
        public const string ServiceName = "dcsvasa";

        /// <summary>The version installed.</summary>
        public Version Version { get; set; }

        /// <summary>The password of the provider's service account, given when it was installed.</summary>
        public string Password { get; set; }

        /// <summary>The certificate the provider shows to those that connect to it.</summary>
        public EstateCertificate Certificate { get; set; }

        /// <summary>The folder of the machine the provider writes its logs to.</summary>
        public string LogFolder { get; set; }
    }

    /// <summary>
    /// The storage management provider of a machine: whether it runs, the accounts (and local
    /// groups) granted access to its configuration, and the storage arrays registered with it.
    /// </summary>
    public class EstateSmpProvider
    {
        public bool IsRunning { get; set; } = true;

        public HashSet<string> GrantedAccounts { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public List<EstateSmpStorageArray> StorageArrays { get; } = new List<EstateSmpStorageArray>();
    }

    /// <summary>
    /// A storage array registered with a storage management provider: the EvveVex server it was
    /// registered through, its server group and the account the provider logs in with.
    /// </summary>
    public class EstateSmpStorageArray
    {
        public string Host { get; set; }

        public string GroupId { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// The vCenter plug-in installed on a machine: its version and the name it shows in vCenter.
    /// </summary>
    public class EstateVCenterPlugin
    {
        public string Name { get; set; }

        public Version Version { get; set; }
    }

    /// <summary>
    /// The rules of the VASA providers of the estate.
    /// </summary>
    public static class VasaRules
    {
        /// <summary>
        /// Whether the provider runs: it is installed and running, and so is its service where the
        /// machine has one. Call under the machine's lock.
        /// </summary>
        public static bool IsRunning(EstateMachine machine, EstateVasaProvider provider)
        {
            if (provider == null || !provider.IsRunning)
                return false;
            return !machine.Services.TryGetValue(EstateVasaProvider.ServiceName, out var service) || service.Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// The machine of <paramref name="host"/> when it is reached and its provider runs on
        /// <paramref name="port"/>; null otherwise.
        /// </summary>
        public static EstateMachine RunningOn(string host, ushort port)
        {
            var machine = ExecutiveRules.FindMachine(host);
            if (machine == null || !machine.IsReachable)
                return null;
            lock (machine.Sync)
            {
                var provider = machine.EvveVex.VasaProvider;
                return IsRunning(machine, provider) && provider.Port == port ? machine : null;
            }
        }
    }

    /// <summary>
    /// The rules of the storage management providers of the estate.
    /// </summary>
    public static class SmpRules
    {
        /// <summary>The upgrade code of the provider's package, which its install puts on the machine.</summary>
        public static readonly Guid UpgradeCode = new Guid("88C86F51-40A4-4645-ABBF-BC17C288CE49");

        /// <summary>The local group of the machine's administrators.</summary>
        public const string Administrators = "Administrators";

        /// <summary>
        /// The provider's configuration when its package is installed on the machine (made on
        /// first use), else null. Call under the machine's lock.
        /// </summary>
        public static EstateSmpProvider Provider(EstateMachine machine)
        {
            if (!machine.Products.Any(p => p.UpgradeCode == UpgradeCode))
                return null;
            return machine.EvveVex.Smp ??= new EstateSmpProvider();
        }
    }
}
