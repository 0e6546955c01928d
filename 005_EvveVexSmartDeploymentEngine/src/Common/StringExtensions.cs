using System.Globalization;

namespace EvveVex.SmartDeployment.Common
{
    /// <summary>
    /// Formatting helpers for texts.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The format filled with the arguments, as string.Format does with the current culture.
        /// </summary>
        public static string FormatWith(this string format, params object[] arguments)
        {
            return string.Format(CultureInfo.CurrentCulture, format, arguments);
        }
    }
}
