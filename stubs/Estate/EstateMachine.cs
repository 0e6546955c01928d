// Stand-in: one remote Windows machine of the in-memory estate and what the actions read or change
// on it. Tests and runs set its state; the actions change it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// The kind of Windows, as Win32_OperatingSystem.ProductType gives it.
    /// </summary>
    public enum ProductType
    {
        Workstation = 1,
        DomainController = 2,
        Server = 3
    }

    /// <summary>
    /// A Windows machine of the estate: its credential, operating system, files, services,
    /// installed products, local users, disks, network adapters, iSCSI sessions, shares and the
    /// failover cluster it is a node of. Lock <see cref="Sync"/> around a change that reads and
    /// writes several parts.
    /// </summary>
    public class EstateMachine
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public EstateMachine(string name, NetworkCredential credential)
        {
            Name = name;
            Credential = credential;
            LastBootTime = LocalTime;
        }

        /// <summary>Lock for changes to this machine.</summary>
        public object Sync { get; } = new object();

        /// <summary>The name the machine is reached by.</summary>
        public string Name { get; }

        /// <summary>The account it lets in; null lets in any credential.</summary>
        public NetworkCredential Credential { get; set; }

        /// <summary>Whether the caller's own account (a null credential) is let in from elsewhere.</summary>
        public bool TrustsCurrentUser { get; set; }

        /// <summary>Whether the machine answers; a machine that is down or rebooting does not.</summary>
        public bool IsReachable { get; set; } = true;

        /// <summary>The DNS domain; empty for a machine in a workgroup.</summary>
        public string Domain { get; set; } = string.Empty;

        /// <summary>
        /// The host name without the domain; a machine named by its address keeps the whole
        /// address, which has no label to cut.
        /// </summary>
        public string HostName => IPAddress.TryParse(Name, out _) ? Name : Name.Split('.')[0];

        /// <summary>The host name with the domain, or the host name alone in a workgroup.</summary>
        public string FullyQualifiedName => string.IsNullOrEmpty(Domain) ? HostName : HostName + "." + Domain;

        /// <summary>Windows version, e.g. 10.0.20348 for Windows Server 2022.</summary>
        public Version OsVersion { get; set; } = new Version(10, 0, 20348);

        /// <summary>Service pack as major.minor (0.0 for none).</summary>
        public Version ServicePack { get; set; } = new Version(0, 0);

        public ProductType ProductType { get; set; } = ProductType.Server;

        /// <summary>Win32_OperatingSystem.OperatingSystemSKU (8 Datacenter, 7 Standard, 10 Enterprise...).</summary>
        public int OperatingSystemSku { get; set; } = 8;

        public bool Is64Bit { get; set; } = true;

        /// <summary>The Windows PowerShell versions installed.</summary>
        public List<Version> PowerShellVersions { get; } = new List<Version> { new Version(5, 1) };

        /// <summary>The .NET Framework 4.x release number (528449 for 4.8 on Server 2022); 0 for none.</summary>
        public int NetFrameworkRelease { get; set; } = 528449;

        public string SystemDrive { get; set; } = "C:";

        public int CpuCount { get; set; } = 4;

        /// <summary>Physical memory in bytes.</summary>
        public long MemoryBytes { get; set; } = 16L << 30;

        /// <summary>The machine's clock differs from the caller's by this much.</summary>
        public TimeSpan ClockOffset { get; set; }

        /// <summary>The machine's time zone offset from UTC.</summary>
        public TimeSpan UtcOffset { get; set; } = TimeZoneInfo.Local.BaseUtcOffset;

        /// <summary>The machine's local time now.</summary>
        public DateTime LocalTime => DateTime.UtcNow + UtcOffset + ClockOffset;

        /// <summary>When the machine last started, in its local time.</summary>
        public DateTime LastBootTime { get; set; }

        /// <summary>Whether a reboot is pending (an install asked for one).</summary>
        public bool RebootPending { get; set; }

        /// <summary>
        /// The mark that shows the pending reboot (PendingFileRenameOperations, AutoUpdateRebootRequired...);
        /// null for the component-based servicing one.
        /// </summary>
        public string RebootPendingReason { get; set; }

        /// <summary>Number of reboots done since the machine was added.</summary>
        public int RebootCount { get; private set; }

        /// <summary>Whether the file system sends no delete notifications (trim/unmap) to disks.</summary>
        public bool DeleteNotifyDisabled { get; set; }

        /// <summary>The scripts run on the machine, each with its parameters, in order.</summary>
        public List<string> ScriptRuns { get; } = new List<string>();

        /// <summary>The iSCSI initiator node name; the Windows default is derived from the name.</summary>
        public string IscsiInitiatorName { get; set; }

        /// <summary>Windows roles and features installed, by their feature name (Failover-Clustering...).</summary>
        public HashSet<string> Features { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, EstateService> Services { get; } = new Dictionary<string, EstateService>(StringComparer.OrdinalIgnoreCase);

        public List<EstateProduct> Products { get; } = new List<EstateProduct>();

        /// <summary>Windows updates installed, by their hotfix id (KB2919355...).</summary>
        public HashSet<string> Hotfixes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, EstateUser> LocalUsers { get; } = new Dictionary<string, EstateUser>(StringComparer.OrdinalIgnoreCase);

        public List<EstateDisk> Disks { get; } = new List<EstateDisk>();

        public List<EstateNetworkAdapter> NetworkAdapters { get; } = new List<EstateNetworkAdapter>();

        public List<EstateIscsiSession> IscsiSessions { get; } = new List<EstateIscsiSession>();

        public List<EstateShare> Shares { get; } = new List<EstateShare>();

        /// <summary>The Hyper-V virtual machines of the machine.</summary>
        public List<EstateVirtualMachine> VirtualMachines { get; } = new List<EstateVirtualMachine>();

        /// <summary>The Hyper-V switches, host adapters and virtual hard disk files of the machine.</summary>
        public EstateHyperv Hyperv { get; } = new EstateHyperv();

        /// <summary>Names of the processes running (without .exe).</summary>
        public List<string> Processes { get; } = new List<string>();

        /// <summary>The failover cluster the machine is a node of, or null.</summary>
        public EstateCluster Cluster { get; set; }

        /// <summary>The EvveVex server, certificates and VASA provider of the machine.</summary>
        public EstateEvveVex EvveVex { get; } = new EstateEvveVex();

        /// <summary>
        /// Whether the machine lets <paramref name="credential"/> in: a null credential is the
        /// caller's own account, let in locally or where the machine trusts the caller; a local
        /// user of the machine's Administrators group is let in with its password too.
        /// </summary>
        public bool Accepts(NetworkCredential credential, bool local)
        {
            if (Credential == null)
                return true;
            if (credential == null || string.IsNullOrEmpty(credential.UserName))
                return local || TrustsCurrentUser;
            if (SameAccount(credential, Credential) && credential.Password == Credential.Password)
                return true;
            SplitUser(credential, out var domain, out var userName);
            return (string.IsNullOrEmpty(domain) || domain == "." || domain.Equals(HostName, StringComparison.OrdinalIgnoreCase))
                && LocalUsers.TryGetValue(userName, out var user) && user.Password == credential.Password
                && user.Groups.Contains("Administrators", StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The iSCSI initiator name: the one set, else iqn.1991-05.com.microsoft:&lt;fqdn&gt; as Windows makes it.
        /// </summary>
        public string GetIscsiInitiatorName() => IscsiInitiatorName ?? "iqn.1991-05.com.microsoft:" + FullyQualifiedName.ToLowerInvariant();

        /// <summary>Whether the file exists. Paths are Windows paths, compared without case.</summary>
        public bool FileExists(string path)
        {
            lock (_files)
            {
                return _files.ContainsKey(NormalizePath(path));
            }
        }

        /// <summary>Whether a folder holds any file.</summary>
        public bool DirectoryExists(string path)
        {
            var prefix = NormalizePath(path).TrimEnd('\\') + "\\";
            lock (_files)
            {
                return _files.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The content of a file; FileNotFoundException if there is none.</summary>
        public byte[] ReadFile(string path)
        {
            lock (_files)
            {
                if (_files.TryGetValue(NormalizePath(path), out var content))
                    return content;
            }
            throw new FileNotFoundException($"Could not find file '{path}' on {Name}.", path);
        }

        /// <summary>Writes (or replaces) a file.</summary>
        public void WriteFile(string path, byte[] content)
        {
            lock (_files)
            {
                _files[NormalizePath(path)] = content ?? Array.Empty<byte>();
            }
        }

        /// <summary>Deletes a file; false if there was none.</summary>
        public bool DeleteFile(string path)
        {
            lock (_files)
            {
                return _files.Remove(NormalizePath(path));
            }
        }

        /// <summary>The paths of the files below a folder.</summary>
        public IList<string> ListFiles(string folder)
        {
            var prefix = NormalizePath(folder).TrimEnd('\\') + "\\";
            lock (_files)
            {
                return _files.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>
        /// A path on this machine from a local path (C:\x) or an administrative share path
        /// (\\host\C$\x); forward slashes become backslashes.
        /// </summary>
        public static string NormalizePath(string path)
        {
            var normalized = (path ?? string.Empty).Replace('/', '\\');
            if (normalized.StartsWith("\\\\"))
            {
                var parts = normalized.Substring(2).Split('\\');
                if (parts.Length > 1 && parts[1].Length == 2 && parts[1][1] == '$')
                    normalized = parts[1][0] + ":\\" + string.Join("\\", parts.Skip(2));
            }
            return normalized.TrimEnd('\\');
        }

        /// <summary>The service of that name; InvalidOperationException if there is none.</summary>
        public EstateService GetService(string name)
        {
            if (Services.TryGetValue(name ?? string.Empty, out var service))
                return service;
            throw new InvalidOperationException($"Service {name} was not found on computer '{Name}'.");
        }

        /// <summary>
        /// Starts a service after the services it depends on; a disabled service throws, as
        /// the service control manager refuses it.
        /// </summary>
        public void StartService(string name)
        {
            lock (Sync)
            {
                var service = GetService(name);
                if (service.Status == ServiceControllerStatus.Running)
                    return;
                if (service.StartMode == ServiceStartMode.Disabled)
                    throw new InvalidOperationException($"Cannot start service {name} on computer '{Name}': it is disabled.");
                foreach (var dependency in service.DependsOn)
                    StartService(dependency);
                service.Status = ServiceControllerStatus.Running;
            }
        }

        /// <summary>Stops a service and, first, the running services that depend on it.</summary>
        public void StopService(string name)
        {
            lock (Sync)
            {
                var service = GetService(name);
                foreach (var dependent in Services.Values.Where(s => s.DependsOn.Contains(service.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                    StopService(dependent.Name);
                service.Status = ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Reboots: clears the pending reboot, counts the reboot, and leaves running exactly the
        /// services that start automatically.
        /// </summary>
        public void Reboot()
        {
            lock (Sync)
            {
                RebootPending = false;
                RebootPendingReason = null;
                RebootCount++;
                LastBootTime = LocalTime;
                foreach (var service in Services.Values)
                    service.Status = service.StartMode == ServiceStartMode.Automatic ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>The installed product of that upgrade code with the highest version, or null.</summary>
        public EstateProduct FindProduct(Guid upgradeCode)
        {
            lock (Sync)
            {
                return Products.Where(p => p.UpgradeCode == upgradeCode).OrderByDescending(p => p.Version).FirstOrDefault();
            }
        }

        /// <summary>The installed product whose name contains <paramref name="name"/>, highest version first, or null.</summary>
        public EstateProduct FindProduct(string name)
        {
            lock (Sync)
            {
                return Products.Where(p => p.Name != null && p.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(p => p.Version).FirstOrDefault();
            }
        }

        /// <summary>The disk of that number, serial number or unique id; null if none.</summary>
        public EstateDisk FindDisk(string id)
        {
            lock (Sync)
            {
                return Disks.FirstOrDefault(d => d.Number.ToString() == id
                    || string.Equals(d.SerialNumber, id, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.UniqueId, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static bool SameAccount(NetworkCredential given, NetworkCredential expected)
        {
            SplitUser(given, out var givenDomain, out var givenUser);
            SplitUser(expected, out var expectedDomain, out var expectedUser);
            if (!givenUser.Equals(expectedUser, StringComparison.OrdinalIgnoreCase))
                return false;
            return string.IsNullOrEmpty(givenDomain) || string.IsNullOrEmpty(expectedDomain) || givenDomain == "."
                || givenDomain.Equals(expectedDomain, StringComparison.OrdinalIgnoreCase)
                || givenDomain.Split('.')[0].Equals(expectedDomain.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }

        // DOMAIN\user, user@domain, or user with the domain in Domain.
        private static void SplitUser(NetworkCredential credential, out string domain, out string user)
        {
            user = credential.UserName ?? string.Empty;
            domain = credential.Domain ?? string.Empty;
            var slash = user.IndexOf('\\');
            if (slash >= 0)
            {
                domain = user.Substring(0, slash);
                user = user.Substring(slash + 1);
                return;
            }
            var at = user.IndexOf('@');
            if (at >= 0)
            {
                domain = user.Substring(at + 1);
                user = user.Substring(0, at);
            }
        }
    }
}
