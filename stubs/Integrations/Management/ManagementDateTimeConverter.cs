// Stand-in for the WMI library's date conversion (System.Management runs on Windows alone): the
// templates turn the DMTF time that a machine of the estate reports into a DateTime.
using System.Globalization;

namespace System.Management
{
    /// <summary>
    /// Converts the DMTF date and time of WMI (yyyyMMddHHmmss.ffffff, then the offset from UTC in
    /// minutes with its sign) to a DateTime in this machine's local time.
    /// </summary>
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// The local time of this machine at the instant the DMTF text gives; a text not in the
        /// DMTF form throws ArgumentOutOfRangeException, as WMI's converter does.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || (dmtfDate[21] != '+' && dmtfDate[21] != '-')
                || !DateTime.TryParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                || !int.TryParse(dmtfDate.Substring(22), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes))
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            var offset = TimeSpan.FromMinutes(dmtfDate[21] == '-' ? -minutes : minutes);
            return new DateTimeOffset(time, offset).LocalDateTime;
        }
    }
}
