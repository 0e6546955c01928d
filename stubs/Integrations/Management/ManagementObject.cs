// Stand-in for the WMI library's object of this machine (System.Management runs on Windows alone):
// the depot reads this machine's Win32_OperatingSystem from the estate machine added under a
// local name, as WMI reads it from the running Windows.
using EvveVex.SmartDeployment.Stubs.Estate;

namespace System.Management
{
    /// <summary>
    /// A WMI object of this machine by its path; only the operating system singleton
    /// (<c>Win32_OperatingSystem=@</c>) is there.
    /// </summary>
    public class ManagementObject
    {
        private readonly EstateMachine _machine;

        /// <summary>
        /// Binds the object of that path on this machine; throws as WMI does when the estate has
        /// no local machine (COMException) or the path names another class (ArgumentException).
        /// </summary>
        public ManagementObject(string path)
        {
            if (!string.Equals(path, "Win32_OperatingSystem=@", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"The path '{path}' names no object of this machine.", nameof(path));
            _machine = Estate.Current.Connect(string.Empty, null);
        }

        /// <summary>
        /// A property of the operating system: Version (text, as "10.0.20348") or ProductType
        /// (uint, 1 for a workstation).
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                lock (_machine.Sync)
                {
                    switch (propertyName)
                    {
                        case "Version": return _machine.OsVersion.ToString();
                        case "ProductType": return (uint)_machine.ProductType;
                        default: throw new ArgumentException($"Win32_OperatingSystem has no property {propertyName}.", nameof(propertyName));
                    }
                }
            }
        }
    }
}
