/*
 * Holds the settings of a highly available file share: whether a cluster file server role already
 * exists, its name and per-network addresses, the share type and path, the drive letter and an
 * optional list of cluster nodes. The share fragment fills several of these while the deployment
 * runs, such as FileServerExists, FileServerName, FileServerConfiguration, driveLetter and
 * SharePath. Store and Restore round-trip every field as named text, with the base storage
 * settings first. Validate adds checks on the file server name, enabled network addresses and
 * share path after the base results.
 */
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.BaseOs;
using EvveVex.SmartDeployment.Templates.ClusterStorage;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.Cluster.Share
{
    public class Configuration : ClusterStorage.Configuration
    {
        public bool FileServerExists;
        /// <summary>
        /// Starts as an empty array, so the Any check in Validate finds no entries and yields no
        /// address error until networks are filled in.
        /// </summary>
        public ClusterNetworkConfiguration[] FileServerConfiguration = new ClusterNetworkConfiguration[0];

        public string FileServerName;

        public HAShareType ShareType;
        public string SharePath;


        public string driveLetter;

        /// <summary>
        /// When left null, the file server lookup falls back to the nodes of the current cluster.
        /// </summary>
        public string[] ClusterNodes;

        /// <summary>
        /// Base names are tried first, and a name that neither level knows returns false.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(FileServerExists):
                    FileServerExists = StorableItem.RestoreValue<bool>(value);
                    break;
                case nameof(FileServerName):
                    FileServerName = StorableItem.RestoreString(value);
                    break;
                case nameof(FileServerConfiguration):
                    FileServerConfiguration = StorableItem.RestoreObjectArray<ClusterNetworkConfiguration>(value);
                    break;
                case nameof(SharePath):
                    SharePath = StorableItem.RestoreString(value);
                    break;
                case nameof(ShareType):
                    ShareType = StorableItem.RestoreEnum<HAShareType>(value);
                    break;
                case nameof(driveLetter):
                    driveLetter = StorableItem.RestoreString(value);
                    break;
                case nameof(ClusterNodes):
                    ClusterNodes = StorableItem.RestoreStringArray(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Default()
        {
            base.Default();
        }

        public override void Store(System.Text.StringBuilder storage)
        {
            base.Store(storage);
            StorableItem.StoreValue(storage, nameof(FileServerExists), FileServerExists);
            StorableItem.StoreString(storage, nameof(FileServerName), FileServerName);
            StorableItem.StoreObjectArray(storage, nameof(FileServerConfiguration), FileServerConfiguration);
            StorableItem.StoreString(storage, nameof(SharePath), SharePath);
            StorableItem.StoreValue(storage, nameof(ShareType), ShareType);
            StorableItem.StoreString(storage, nameof(driveLetter), driveLetter);
            StorableItem.StoreStringArray(storage, nameof(ClusterNodes), ClusterNodes);
        }

        /// <summary>
        /// Runs lazily as an iterator, so nothing is checked until the results are enumerated, and
        /// base results always come before these.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (var r in base.Validate())
            {
                yield return r;
            }

            string error;
            if (!Validator.CheckNetbiosName(FileServerName, out error))
            {
                yield return new ValidationResult(nameof(FileServerName), error);
            }

            // Only enabled networks are checked, and one result covers any number of bad
            // addresses; for example, two enabled networks with bad IPs still give a single error.
            if (FileServerConfiguration.Any(network => network.IsEnabled && !Validator.CheckIPAddress(network.Ip)))
            {
                yield return new ValidationResult(nameof(FileServerConfiguration), "Invalid IP address");
            }

            if (string.IsNullOrWhiteSpace(SharePath))
            {
                yield return new ValidationResult(nameof(SharePath), "Path cannot be empty");
            }
        }
    }
}
