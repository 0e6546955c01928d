// Stand-in helper: reads, for real, what the actions library's install actions and checks take
// from an installer file. One way for every installer, chosen by the file's own format:
// - a Windows Installer package (an OLE compound file, .msi) is read from its Property table
//   (ProductName, ProductVersion, Manufacturer, UpgradeCode, ProductCode and the rest);
// - any other file must be a PE image (a setup .exe) and is read from its version resource
//   (the product version of VS_FIXEDFILEINFO, and ProductName and CompanyName of StringFileInfo).
// A file of neither kind, or one without these parts, throws InvalidDataException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Text;

namespace EvveVex.SmartDeployment.Stubs.Estate
{
    /// <summary>
    /// What an installer file says about the product it installs.
    /// </summary>
    public class InstallerFile
    {
        private static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        private const int VersionResourceType = 16;

        private const uint FixedFileInfoSignature = 0xFEEF04BD;

        /// <summary>Whether the file is a Windows Installer package.</summary>
        public bool IsMsi { get; private set; }

        public string ProductName { get; private set; }

        public Version Version { get; private set; }

        /// <summary>The publisher (Manufacturer, or CompanyName of a setup program).</summary>
        public string Manufacturer { get; private set; }

        /// <summary>The package's upgrade code; empty for a setup program.</summary>
        public Guid UpgradeCode { get; private set; }

        /// <summary>The package's product code; empty for a setup program.</summary>
        public Guid ProductCode { get; private set; }

        /// <summary>
        /// The properties read: the Property table of a package, the version strings of a setup program.
        /// </summary>
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>Reads the installer at a local path.</summary>
        public static InstallerFile Read(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Read(stream, path);
            }
        }

        /// <summary>Reads an installer from its content; <paramref name="name"/> names it in errors.</summary>
        public static InstallerFile Read(Stream stream, string name)
        {
            var head = new byte[CompoundFileSignature.Length];
            var count = stream.Read(head, 0, head.Length);
            stream.Position = 0;
            var installer = new InstallerFile();
            if (count == head.Length && head.SequenceEqual(CompoundFileSignature))
                installer.ReadPackage(stream, name);
            else
                installer.ReadSetupProgram(stream, name);
            return installer;
        }

        /// <summary>
        /// The folder a product goes to: Program Files on the system drive, then the publisher's
        /// folder and the product name without the publisher's prefix ("EvveVex Storage Server" by
        /// EvveVex: C:\Program Files\EvveVex\Storage Server).
        /// </summary>
        public string InstallLocation(string systemDrive)
        {
            var folder = systemDrive.TrimEnd('\\') + @"\Program Files";
            var name = ProductName ?? string.Empty;
            if (!string.IsNullOrEmpty(Manufacturer))
            {
                folder += "\\" + Manufacturer;
                if (name.StartsWith(Manufacturer + " ", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(Manufacturer.Length + 1);
            }
            return folder + "\\" + name;
        }

        /// <summary>A new estate product of what this installer installs.</summary>
        public T ToProduct<T>(string systemDrive) where T : EstateProduct, new()
        {
            var product = new T
            {
                Name = ProductName,
                Version = Version,
                UpgradeCode = UpgradeCode,
                Publisher = Manufacturer,
                InstallLocation = InstallLocation(systemDrive)
            };
            if (ProductCode != Guid.Empty)
                product.ProductCode = ProductCode;
            return product;
        }

        // The Property table: two string columns (Property, Value), stored column by column as
        // indices into the string pool.
        private void ReadPackage(Stream stream, string name)
        {
            using (var root = OpenMcdf.RootStorage.Open(stream, OpenMcdf.StorageModeFlags.LeaveOpen))
            {
                if (!root.TryOpenStream(StreamName("_StringPool"), out var poolStream)
                    || !root.TryOpenStream(StreamName("_StringData"), out var dataStream)
                    || !root.TryOpenStream(StreamName("Property"), out var propertyStream))
                    throw new InvalidDataException($"'{name}' is not a Windows Installer package: it has no Property table.");
                var strings = ReadStringPool(ReadAll(poolStream), ReadAll(dataStream), out var referenceSize);
                var table = ReadAll(propertyStream);
                var rows = table.Length / (2 * referenceSize);
                for (var row = 0; row < rows; row++)
                {
                    var property = strings[ReadReference(table, row * referenceSize, referenceSize)];
                    if (property != null)
                        Properties[property] = strings[ReadReference(table, (rows + row) * referenceSize, referenceSize)];
                }
            }
            IsMsi = true;
            ProductName = Property("ProductName");
            Manufacturer = Property("Manufacturer");
            Version = Version.TryParse(Property("ProductVersion"), out var version)
                ? version
                : throw new InvalidDataException($"'{name}' has no valid ProductVersion.");
            UpgradeCode = Guid.TryParse(Property("UpgradeCode"), out var upgradeCode) ? upgradeCode : Guid.Empty;
            ProductCode = Guid.TryParse(Property("ProductCode"), out var productCode) ? productCode : Guid.Empty;
        }

        private string Property(string property) => Properties.TryGetValue(property, out var value) ? value as string : null;

        // _StringPool: a header (code page, and bit 31 for 3-byte string references), then a
        // (length, reference count) pair of 16-bit words per string; a string over 64K has a
        // (0, high word) pair before its own. _StringData holds the strings one after another.
        // String 0 is the null string.
        private static List<string> ReadStringPool(byte[] pool, byte[] data, out int referenceSize)
        {
            var header = pool.Length >= 4 ? BitConverter.ToUInt32(pool, 0) : 0;
            referenceSize = (header & 0x80000000) != 0 ? 3 : 2;
            var codePage = (int)(header & 0x7FFFFFFF);
            var encoding = codePage == 0 ? Encoding.Latin1 : CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? Encoding.GetEncoding(codePage);
            ushort Word(int index) => BitConverter.ToUInt16(pool, index * 2);
            var strings = new List<string> { null };
            var entries = pool.Length / 4;
            var offset = 0;
            for (var i = 1; i < entries; i++)
            {
                int length = Word(i * 2);
                if (length == 0 && Word(i * 2 + 1) != 0 && i + 1 < entries)
                {
                    length = (Word(i * 2 + 1) << 16) + Word(i * 2 + 2);
                    i++;
                }
                if (offset + length > data.Length)
                    throw new InvalidDataException("The package's string pool is damaged.");
                strings.Add(length == 0 ? null : encoding.GetString(data, offset, length));
                offset += length;
            }
            return strings;
        }

        private static int ReadReference(byte[] table, int offset, int size)
        {
            return size == 2 ? BitConverter.ToUInt16(table, offset) : table[offset] | table[offset + 1] << 8 | table[offset + 2] << 16;
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        // Table streams are named 0x4840 and the table name packed two characters of
        // [0-9A-Za-z._] to one: 0x3800 + first + (second << 6), or 0x4800 + a lone character.
        private static string StreamName(string table)
        {
            int Index(char c) => c >= '0' && c <= '9' ? c - '0'
                : c >= 'A' && c <= 'Z' ? c - 'A' + 10
                : c >= 'a' && c <= 'z' ? c - 'a' + 36
                : c == '.' ? 62 : c == '_' ? 63 : -1;
            var name = new StringBuilder().Append((char)0x4840);
            for (var i = 0; i < table.Length; i++)
            {
                var first = Index(table[i]);
                if (first < 0)
                    name.Append(table[i]);
                else if (i + 1 < table.Length && Index(table[i + 1]) >= 0)
                    name.Append((char)(0x3800 + first + (Index(table[++i]) << 6)));
                else
                    name.Append((char)(0x4800 + first));
            }
            return name.ToString();
        }

        // The RT_VERSION resource: VS_VERSIONINFO with VS_FIXEDFILEINFO, and StringFileInfo's first
        // string table.
        private void ReadSetupProgram(Stream stream, string name)
        {
            byte[] resource;
            try
            {
                using (var reader = new PEReader(stream, PEStreamOptions.LeaveOpen))
                {
                    resource = ReadVersionResource(reader);
                }
            }
            catch (BadImageFormatException ex)
            {
                throw new InvalidDataException($"'{name}' is neither a Windows Installer package nor a setup program.", ex);
            }
            if (resource == null)
                throw new InvalidDataException($"'{name}' has no version resource.");
            ReadVersionBlock(resource, 0, 0);
            if (Version == null)
                throw new InvalidDataException($"'{name}' has no version in its version resource.");
            ProductName = Property("ProductName");
            Manufacturer = Property("CompanyName");
        }

        private static byte[] ReadVersionResource(PEReader reader)
        {
            var directory = reader.PEHeaders.PEHeader?.ResourceTableDirectory ?? default;
            if (directory.Size == 0)
                return null;
            var resources = reader.GetSectionData(directory.RelativeVirtualAddress).GetContent();
            uint U32(int offset) => BitConverter.ToUInt32(resources.AsSpan(offset, 4));
            ushort U16(int offset) => BitConverter.ToUInt16(resources.AsSpan(offset, 2));
            // Type, then name, then language: the version type, then the first entry of each level.
            var entry = Enumerable.Range(0, U16(12) + U16(14)).Select(i => 16 + i * 8)
                .FirstOrDefault(e => U32(e) == VersionResourceType);
            if (entry == 0)
                return null;
            var target = U32(entry + 4);
            while ((target & 0x80000000) != 0)
            {
                var level = (int)(target & 0x7FFFFFFF);
                if (U16(level + 12) + U16(level + 14) == 0)
                    return null;
                target = U32(level + 16 + 4);
            }
            var dataRva = (int)U32((int)target);
            var size = (int)U32((int)target + 4);
            return reader.GetSectionData(dataRva).GetContent(0, size).ToArray();
        }

        // A block: length, value length, type (1 text), key, padding, value, padding, children.
        private void ReadVersionBlock(byte[] data, int offset, int depth)
        {
            var length = BitConverter.ToUInt16(data, offset);
            var valueLength = BitConverter.ToUInt16(data, offset + 2);
            var isText = BitConverter.ToUInt16(data, offset + 4) == 1;
            var end = Math.Min(offset + length, data.Length);
            var position = offset + 6;
            var keyStart = position;
            while (position + 1 < end && (data[position] != 0 || data[position + 1] != 0))
                position += 2;
            var key = Encoding.Unicode.GetString(data, keyStart, position - keyStart);
            position = Align(position + 2);
            if (depth == 0 && valueLength >= 52 && BitConverter.ToUInt32(data, position) == FixedFileInfoSignature)
            {
                var most = BitConverter.ToUInt32(data, position + 16);
                var least = BitConverter.ToUInt32(data, position + 20);
                Version = new Version((int)(most >> 16), (int)(most & 0xFFFF), (int)(least >> 16), (int)(least & 0xFFFF));
            }
            if (depth == 3)
            {
                if (isText && !Properties.ContainsKey(key))
                    Properties[key] = Encoding.Unicode.GetString(data, position, Math.Max(0, end - position)).Split('\0')[0];
                return;
            }
            position = Align(position + (isText ? valueLength * 2 : valueLength));
            while (position + 6 <= end)
            {
                var childLength = BitConverter.ToUInt16(data, position);
                if (childLength == 0)
                    break;
                if (depth > 0 || Encoding.Unicode.GetString(data, position + 6, Math.Min(28, end - position - 6)).StartsWith("StringFileInfo"))
                    ReadVersionBlock(data, position, depth + 1);
                position = Align(position + childLength);
            }
        }

        private static int Align(int position) => (position + 3) & ~3;
    }
}
