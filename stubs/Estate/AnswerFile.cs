// Stand-in: what Windows Setup reads from the answer file (autounattend.xml) at the root of an ISO
// image mounted in a virtual machine: computer name, Administrator password, image, and the
// addresses of each interface. The image is read for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using DiscUtils.Iso9660;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// The settings of an answer file that a guest installs with.
    /// </summary>
    public class AnswerFile
    {
        private const string FileName = "autounattend.xml";

        public string ComputerName { get; set; }

        public string AdministratorPassword { get; set; }

        /// <summary>The name of the Windows image to install; null when not given.</summary>
        public string ImageName { get; set; }

        /// <summary>The Windows version the image name tells (Server 2016 to 2025); null when it tells none.</summary>
        public Version WindowsVersion
        {
            get
            {
                var versions = new[] { ("2016", 14393), ("2019", 17763), ("2022", 20348), ("2025", 26100) };
                var match = versions.FirstOrDefault(v => ImageName != null && ImageName.Contains(v.Item1));
                return match.Item1 == null ? null : new Version(10, 0, match.Item2);
            }
        }

        public List<AnswerFileInterface> Interfaces { get; } = new List<AnswerFileInterface>();

        /// <summary>
        /// The answer file at the root of an ISO 9660 image; null when the bytes are not such an
        /// image or it holds no answer file.
        /// </summary>
        public static AnswerFile FromIso(byte[] image)
        {
            using (var stream = new MemoryStream(image ?? Array.Empty<byte>(), false))
            {
                if (!CDReader.Detect(stream))
                    return null;
                using (var reader = new CDReader(stream, true))
                {
                    var path = reader.GetFiles("\\").FirstOrDefault(f => f.Substring(f.LastIndexOf('\\') + 1).Split(';')[0].Equals(FileName, StringComparison.OrdinalIgnoreCase));
                    if (path == null)
                        return null;
                    using (var file = reader.OpenFile(path, FileMode.Open))
                        return Parse(XDocument.Load(file));
                }
            }
        }

        /// <summary>
        /// Reads an unattend document: the specialize pass's computer name and interfaces (TCP/IP
        /// and DNS client), the oobeSystem pass's Administrator password (plain or encoded as
        /// Windows writes it), and the windowsPE pass's image name.
        /// </summary>
        public static AnswerFile Parse(XDocument document)
        {
            var answerFile = new AnswerFile();
            foreach (var settings in Children(document.Root, "settings"))
            {
                var pass = (string)settings.Attribute("pass");
                foreach (var component in Children(settings, "component"))
                {
                    var name = (string)component.Attribute("name");
                    if (pass == "specialize" && name == "Microsoft-Windows-Shell-Setup")
                        answerFile.ComputerName = Value(component, "ComputerName") ?? answerFile.ComputerName;
                    else if (pass == "specialize" && name == "Microsoft-Windows-TCPIP")
                        ReadTcpIp(answerFile, component);
                    else if (pass == "specialize" && name == "Microsoft-Windows-DNS-Client")
                        ReadDns(answerFile, component);
                    else if (pass == "oobeSystem" && name == "Microsoft-Windows-Shell-Setup")
                        answerFile.AdministratorPassword = Password(component.Descendants().FirstOrDefault(e => e.Name.LocalName == "AdministratorPassword")) ?? answerFile.AdministratorPassword;
                    else if (pass == "windowsPE")
                        answerFile.ImageName = component.Descendants().Where(e => e.Name.LocalName == "MetaData" && Value(e, "Key")?.ToUpperInvariant() == "/IMAGE/NAME")
                            .Select(e => Value(e, "Value")).FirstOrDefault() ?? answerFile.ImageName;
                }
            }
            return answerFile;
        }

        private static void ReadTcpIp(AnswerFile answerFile, XElement component)
        {
            foreach (var element in Children(Child(component, "Interfaces"), "Interface"))
            {
                var settings = answerFile.Interface(Value(element, "Identifier"));
                var dhcp = Value(Child(element, "Ipv4Settings"), "DhcpEnabled");
                settings.DhcpEnabled = dhcp == null || dhcp.Equals("true", StringComparison.OrdinalIgnoreCase);
                foreach (var address in Children(Child(element, "UnicastIpAddresses"), "IpAddress"))
                {
                    var parts = address.Value.Trim().Split('/');
                    if (IPAddress.TryParse(parts[0], out var ip))
                        settings.Addresses.Add(Tuple.Create(ip, parts.Length > 1 && int.TryParse(parts[1], out var prefix) ? prefix : 24));
                }
                foreach (var route in Children(Child(element, "Routes"), "Route"))
                {
                    if (Value(route, "Prefix") == "0.0.0.0/0" && IPAddress.TryParse(Value(route, "NextHopAddress"), out var gateway))
                        settings.Gateways.Add(gateway);
                }
            }
        }

        private static void ReadDns(AnswerFile answerFile, XElement component)
        {
            foreach (var element in Children(Child(component, "Interfaces"), "Interface"))
            {
                var settings = answerFile.Interface(Value(element, "Identifier"));
                foreach (var server in Children(Child(element, "DNSServerSearchOrder"), "IpAddress"))
                {
                    if (IPAddress.TryParse(server.Value.Trim(), out var address))
                        settings.DnsServers.Add(address);
                }
            }
        }

        // The interface of that identifier, added when it is new.
        private AnswerFileInterface Interface(string identifier)
        {
            var settings = Interfaces.FirstOrDefault(i => string.Equals(i.MacAddress, identifier, StringComparison.OrdinalIgnoreCase));
            if (settings == null)
            {
                settings = new AnswerFileInterface { MacAddress = identifier, DhcpEnabled = true };
                Interfaces.Add(settings);
            }
            return settings;
        }

        // A password element: Value in plain text, or, with PlainText false, Base64 of the UTF-16
        // text followed by the element's name.
        private static string Password(XElement element)
        {
            var value = Value(element, "Value");
            if (value == null || !"false".Equals(Value(element, "PlainText"), StringComparison.OrdinalIgnoreCase))
                return value;
            var text = Encoding.Unicode.GetString(Convert.FromBase64String(value));
            return text.EndsWith(element.Name.LocalName, StringComparison.Ordinal) ? text.Substring(0, text.Length - element.Name.LocalName.Length) : text;
        }

        private static IEnumerable<XElement> Children(XElement parent, string localName) => parent?.Elements().Where(e => e.Name.LocalName == localName) ?? Enumerable.Empty<XElement>();

        private static XElement Child(XElement parent, string localName) => Children(parent, localName).FirstOrDefault();

        private static string Value(XElement parent, string localName) => Child(parent, localName)?.Value.Trim();
    }

    /// <summary>
    /// The settings of one interface, known by its MAC address.
    /// </summary>
    public class AnswerFileInterface
    {
        /// <summary>The MAC address as the answer file writes it (pairs joined by '-').</summary>
        public string MacAddress { get; set; }

        public bool DhcpEnabled { get; set; }

        /// <summary>The static addresses with their prefix lengths.</summary>
        public List<Tuple<IPAddress, int>> Addresses { get; } = new List<Tuple<IPAddress, int>>();

        public List<IPAddress> Gateways { get; } = new List<IPAddress>();

        public List<IPAddress> DnsServers { get; } = new List<IPAddress>();
    }
}
