// Stand-in: the guest OS deployment's answer disc, built for real on this machine: an ISO 9660
// image whose root holds autounattend.xml, the Windows unattend file that names the new virtual
// machine, sets its administrator password and addresses its network interfaces.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;
using DiscUtils.Iso9660;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Actions.GuestOs
{
    /// <summary>
    /// What building the answer disc gave: the image file.
    /// </summary>
    public class CreateAutounattendIsoResult : ActionResult
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// Builds at <see cref="Path"/> (a file of this machine) an ISO image holding
    /// <see cref="FileName"/>: the unattend file that names the guest <see cref="ComputerName"/>
    /// (or <see cref="VirtualMachineName"/>), gives it the product key, image, language and
    /// administrator password given, and addresses its management interface (the MAC
    /// <see cref="InterfaceId"/>: DHCP when <see cref="UseDhcp"/> or no address is given, else
    /// <see cref="IpAddress"/>/<see cref="Cidr"/> with its gateway and DNS servers) and its iSCSI
    /// interfaces (<see cref="IscsiInterfaces"/>, without DHCP; their addresses come later).
    /// </summary>
    public class CreateAutounattendIso
    {
        /// <summary>The name of the unattend file in the image's root, as Windows Setup looks for it.</summary>
        public const string FileName = "autounattend.xml";

        private static readonly XNamespace Unattend = "urn:schemas-microsoft-com:unattend";
        private static readonly XNamespace Wcm = "http://schemas.microsoft.com/WMIConfig/2002/State";

        public string Path { get; set; }

        /// <summary>The name of the image to install from the installation medium; none for its only one.</summary>
        public string ImageName { get; set; }

        /// <summary>The guest's computer name.</summary>
        public string ComputerName { get; set; }

        /// <summary>The virtual machine's name, the computer name when <see cref="ComputerName"/> is not given.</summary>
        public string VirtualMachineName { get; set; }

        /// <summary>The language tag (en-US...) of the guest's UI, input and locale; none for the medium's.</summary>
        public string LanguagePackTag { get; set; }

        public SecureString AdministratorPassword { get; set; }

        public string LicenseKey { get; set; }

        /// <summary>The MAC address of the management interface.</summary>
        public string InterfaceId { get; set; }

        public bool UseDhcp { get; set; }

        /// <summary>The MAC addresses of the iSCSI interfaces.</summary>
        public string[] IscsiInterfaces { get; set; }

        public IPAddress IpAddress { get; set; }

        public byte Cidr { get; set; }

        public IPAddress DefaultGateway { get; set; }

        public IPAddress[] DnsServers { get; set; }

        public CreateAutounattendIsoResult Execute()
        {
            var computerName = string.IsNullOrWhiteSpace(ComputerName) ? VirtualMachineName : ComputerName;
            if (string.IsNullOrWhiteSpace(computerName))
                throw new InvalidOperationException("The answer file needs the guest's computer name.");
            if (string.IsNullOrWhiteSpace(Path))
                throw new InvalidOperationException("The answer disc needs a path.");

            var document = BuildAnswerFile(computerName);
            var content = Encoding.UTF8.GetBytes(document.Declaration + Environment.NewLine + document);
            var fullPath = System.IO.Path.GetFullPath(Path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath));
            var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "AUTOUNATTEND" };
            builder.AddFile(FileName, content);
            builder.Build(fullPath);
            return new CreateAutounattendIsoResult { State = ResultState.Success, Path = fullPath };
        }

        private XDocument BuildAnswerFile(string computerName)
        {
            var root = new XElement(Unattend + "unattend", new XAttribute(XNamespace.Xmlns + "wcm", Wcm));
            if (!string.IsNullOrWhiteSpace(ImageName))
            {
                root.Add(Settings("windowsPE", Component("Microsoft-Windows-Setup",
                    Element("ImageInstall", Element("OSImage", Element("InstallFrom",
                        Element("MetaData", new XAttribute(Wcm + "action", "add"), Element("Key", "/IMAGE/NAME"), Element("Value", ImageName))))))));
            }

            var shellSetup = Component("Microsoft-Windows-Shell-Setup", Element("ComputerName", computerName));
            if (!string.IsNullOrWhiteSpace(LicenseKey))
                shellSetup.Add(Element("ProductKey", LicenseKey));
            var specialize = Settings("specialize", shellSetup, Component("Microsoft-Windows-TCPIP", Element("Interfaces", Interfaces())));
            var dnsServers = StaticAddressing ? (DnsServers ?? new IPAddress[0]).Where(d => d != null).ToArray() : new IPAddress[0];
            if (dnsServers.Length > 0)
            {
                specialize.Add(Component("Microsoft-Windows-DNS-Client", Element("Interfaces", Element("Interface", new XAttribute(Wcm + "action", "add"),
                    Element("Identifier", Mac(InterfaceId)),
                    Element("DNSServerSearchOrder", dnsServers.Select((d, i) => Element("IpAddress", new XAttribute(Wcm + "action", "add"), new XAttribute(Wcm + "keyValue", i + 1), d.ToString())))))));
            }
            root.Add(specialize);

            var oobe = Settings("oobeSystem");
            if (!string.IsNullOrWhiteSpace(LanguagePackTag))
            {
                oobe.Add(Component("Microsoft-Windows-International-Core",
                    Element("InputLocale", LanguagePackTag), Element("SystemLocale", LanguagePackTag),
                    Element("UILanguage", LanguagePackTag), Element("UserLocale", LanguagePackTag)));
            }
            var password = AdministratorPassword == null ? string.Empty : new NetworkCredential(string.Empty, AdministratorPassword).Password;
            oobe.Add(Component("Microsoft-Windows-Shell-Setup", Element("UserAccounts", Element("AdministratorPassword",
                Element("Value", password), Element("PlainText", "true")))));
            root.Add(oobe);
            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }

        private bool StaticAddressing => !UseDhcp && IpAddress != null;

        private XElement[] Interfaces()
        {
            var management = Element("Interface", new XAttribute(Wcm + "action", "add"),
                Element("Ipv4Settings", Element("DhcpEnabled", StaticAddressing ? "false" : "true")),
                Element("Identifier", Mac(InterfaceId)));
            if (StaticAddressing)
            {
                management.Add(Element("UnicastIpAddresses", Element("IpAddress", new XAttribute(Wcm + "action", "add"), new XAttribute(Wcm + "keyValue", "1"), $"{IpAddress}/{Cidr}")));
                if (DefaultGateway != null)
                {
                    management.Add(Element("Routes", Element("Route", new XAttribute(Wcm + "action", "add"),
                        Element("Identifier", "0"), Element("Prefix", "0.0.0.0/0"), Element("NextHopAddress", DefaultGateway.ToString()))));
                }
            }
            var iscsi = (IscsiInterfaces ?? new string[0]).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => Element("Interface", new XAttribute(Wcm + "action", "add"),
                Element("Ipv4Settings", Element("DhcpEnabled", "false")),
                Element("Identifier", Mac(m))));
            return new[] { management }.Concat(iscsi).ToArray();
        }

        private static XElement Settings(string pass, params object[] components) => new XElement(Unattend + "settings", new XAttribute("pass", pass), components);

        private static XElement Component(string name, params object[] content) => new XElement(Unattend + "component",
            new XAttribute("name", name), new XAttribute("processorArchitecture", "amd64"), new XAttribute("publicKeyToken", "31bf3856ad364e35"),
            new XAttribute("language", "neutral"), new XAttribute("versionScope", "nonSxS"), content);

        private static XElement Element(string name, params object[] content) => new XElement(Unattend + name, content);

        /// <summary>A MAC address as the unattend file writes it: upper-case pairs joined by dashes.</summary>
        private static string Mac(string macAddress)
        {
            var digits = new string((macAddress ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (digits.Length != 12)
                throw new FormatException($"'{macAddress}' is not a MAC address.");
            return string.Join("-", Enumerable.Range(0, 6).Select(i => digits.Substring(i * 2, 2)));
        }
    }
}
