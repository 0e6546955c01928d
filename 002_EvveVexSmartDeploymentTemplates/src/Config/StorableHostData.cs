using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Represents connection data of host with named data.
    /// </summary>
    public class StorableHostData : StorableConnectionData
    {
        /// <summary>
        /// Gets or sets DNS naming.
        /// </summary>
        public string DnsName { get; set; }

        /// <summary>
        /// Gets or sets detected OS version.
        /// </summary>
        public Version DetectedBuild { get; set; }

        /// <summary>
        /// Gets display text for node.
        /// </summary>
        public string Caption => string.IsNullOrWhiteSpace(DnsName)
            ? Host
            : DnsName;

        /// <summary>
        /// Gets or sets version of OS installed.
        /// </summary>
        public Version OsVersion { get; set; }

        /// <summary>
        /// Gets or sets whether Visual C++ runtime has been installed.
        /// </summary>
        public bool IsVisualCInstalled { get; set; }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            StoreString(
                storage,
                nameof(DnsName),
                DnsName);

            // Null versions are not written; restoring without them leaves them null.
            if (DetectedBuild != null)
            {
                StoreString(
                    storage,
                    nameof(DetectedBuild),
                    DetectedBuild.ToString());
            }
            
            if (OsVersion != null)
            {
                StoreString(
                    storage,
                    nameof(OsVersion),
                    OsVersion.ToString());
            }

            StoreValue(
                storage,
                nameof(IsVisualCInstalled),
                IsVisualCInstalled);
        }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(DnsName):
                    DnsName = RestoreString(value);
                    break;
                case nameof(DetectedBuild):
                    // Version.Parse throws on a malformed stored value instead of returning false.
                    DetectedBuild = Version.Parse(RestoreString(value));
                    break;
                case nameof(OsVersion):
                    OsVersion = Version.Parse(RestoreString(value));
                    break;
                case nameof(IsVisualCInstalled):
                    IsVisualCInstalled = RestoreValue<bool>(value);
                    break;
                default:
                    return false;
            }

            return true;
        }
    }
}
