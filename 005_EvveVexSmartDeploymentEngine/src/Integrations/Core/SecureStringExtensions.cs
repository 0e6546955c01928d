using System;
using System.Runtime.InteropServices;
using System.Security;

namespace EvveVex.Integrations.Common.Core
{
    /// <summary>
    /// Turns plain text into a read-only SecureString and back; null stays null both ways.
    /// </summary>
    public static class SecureStringExtensions
    {
        public static SecureString ToSecureString(this string text)
        {
            if (text == null)
                return null;
            var secure = new SecureString();
            foreach (var c in text)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// The plain text of the secure string; the unmanaged copy made to read it is zeroed and
        /// freed before returning.
        /// </summary>
        public static string ToUnsecureString(this SecureString secure)
        {
            if (secure == null)
                return null;
            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(secure);
                return Marshal.PtrToStringUni(pointer, secure.Length);
            }
            finally
            {
                if (pointer != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
