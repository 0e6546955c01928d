using System.Runtime.InteropServices;

namespace EvveVex.Integrations.Common.Core
{
    /// <summary>
    /// Calls into the Windows system of the machine the program runs on.
    /// </summary>
    public static class SystemCore
    {
        /// <summary>
        /// Detaches the process from its console window, so a program started from a console shows
        /// only its windows. True when it was detached. Windows only.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool FreeConsole();
    }
}
