using System.Security.Cryptography;

namespace EvveVex.Integrations.Common.Core
{
    /// <summary>
    /// Small helpers of the program's own.
    /// </summary>
    public static class Helper
    {
        private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!#%+-=?@";

        /// <summary>
        /// A random password of <paramref name="length"/> characters drawn from letters of both
        /// cases, digits and symbols with a cryptographic random generator; a caller checks it
        /// against its own rules and asks again when it fails them.
        /// </summary>
        public static string GeneratePassword(int length = 16)
        {
            return RandomNumberGenerator.GetString(Characters, length);
        }
    }
}
