using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvveVex.SmartDeployment.Common.Entity
{
    /// <summary>
    /// An amount of data written as a number and a unit, "10GB" or "1.5 TB" (B, KB, MB, GB, TB, PB;
    /// 1 KB is 1024 bytes). Anything else throws FormatException.
    /// </summary>
    public class DataSize
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };
        private static readonly Regex Pattern = new Regex(@"^\s*(\d+(?:\.\d+)?)\s*([KMGTP]?B)\s*$", RegexOptions.IgnoreCase);

        public DataSize(string text)
        {
            var match = Pattern.Match(text ?? string.Empty);
            if (!match.Success)
                throw new FormatException($"'{text}' is not a size such as 10GB.");
            var power = Array.IndexOf(Units, match.Groups[2].Value.ToUpperInvariant());
            Bytes = (long)(decimal.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * (decimal)Math.Pow(1024, power));
        }

        public long Bytes { get; }

        public override string ToString()
        {
            var power = 0;
            while (power < Units.Length - 1 && Bytes % (1L << (10 * (power + 1))) == 0 && Bytes != 0)
                power++;
            return (Bytes >> (10 * power)).ToString(CultureInfo.InvariantCulture) + Units[power];
        }
    }
}
