/*
 * Extends the deployment task with host-side state: a connection to the host, two detected
 * versions, an installer path and four feature or reboot flags. All of it goes through the same
 * name/value store-and-restore chain. The versions are stored as text and parsed back with
 * Version.Parse. For example, 10.0.1 is written as "10.0.1" and restored as an equal Version.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class HypervDeploymentTask : DeploymentTask
    {
        #region Public Properties

        /// <summary>
        /// Stored as a nested object and only when non-null, the same convention as the VM
        /// connection in the base task.
        /// </summary>
        public StorableConnectionData HostConnection { get; set; }
        /// <summary>
        /// Null means no version was recorded. In that case Store writes no entry, so Restore never
        /// has to parse one.
        /// </summary>
        public Version DetectedSmpVersion { get; set; }
        public Version DetectedWikVersion { get; set; }
        public String WikInstallerPath { get; set; }
        public Boolean EnableHyperv { get; set; }
        public Boolean EnableClustering { get; set; }
        public Boolean FeatureRestartRequired { get; set; }
        /// <summary>
        /// These four flags are always written, so a reload reproduces false values explicitly
        /// instead of relying on defaults.
        /// </summary>
        public Boolean InitialRebootRequired { get; set; }

        #endregion

        #region IStorableObject

        public override bool Restore(String name, String value)
        {
            // The base task consumes its own names here first, which includes every DeploymentTask
            // property.
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(HostConnection):
                    HostConnection = RestoreInnerObject<StorableConnectionData>(value);
                    break;

                case nameof(DetectedSmpVersion):
                    // Version.Parse throws on null or badly formed text, so an entry must hold a
                    // version string such as "6.3.9600". A missing entry is fine because Store
                    // omits null versions rather than writing an empty one.
                    DetectedSmpVersion = Version.Parse(RestoreString(value));
                    break;

                case nameof(DetectedWikVersion):
                    DetectedWikVersion = Version.Parse(RestoreString(value));
                    break;

                case nameof(WikInstallerPath):
                    WikInstallerPath = RestoreString(value);
                    break;

                case nameof(EnableHyperv):
                    EnableHyperv = RestoreValue<Boolean>(value);
                    break;

                case nameof(EnableClustering):
                    EnableClustering = RestoreValue<Boolean>(value);
                    break;

                case nameof(FeatureRestartRequired):
                    FeatureRestartRequired = RestoreValue<Boolean>(value);
                    break;

                case nameof(InitialRebootRequired):
                    InitialRebootRequired = RestoreValue<Boolean>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // A null connection writes nothing, which keeps RestoreInnerObject from running on an
            // absent value.
            if (HostConnection != null)
            {
                StoreInnerObject(storage, nameof(HostConnection), HostConnection);
            }

            // Version.ToString() with no argument writes every component the version was built
            // with, which Version.Parse reads back unchanged.
            if (DetectedSmpVersion != null)
            {
                StoreString(storage, nameof(DetectedSmpVersion), DetectedSmpVersion.ToString());
            }

            if (DetectedWikVersion != null)
            {
                StoreString(storage, nameof(DetectedWikVersion), DetectedWikVersion.ToString());
            }

            StoreString(storage, nameof(WikInstallerPath), WikInstallerPath);
            StoreValue(storage, nameof(EnableHyperv), EnableHyperv);
            StoreValue(storage, nameof(EnableClustering), EnableClustering);
            StoreValue(storage, nameof(FeatureRestartRequired), FeatureRestartRequired);
            StoreValue(storage, nameof(InitialRebootRequired), InitialRebootRequired);
        }

        #endregion
    }
}
