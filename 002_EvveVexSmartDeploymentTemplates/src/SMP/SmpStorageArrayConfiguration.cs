/*
 * Holds the settings for one storage array node: its connection, and flags for whether the array
 * can be skipped and whether it is skipped. Restore and Store use the same three keys after the
 * base settings. Validate checks the connection only when Skip is false, and GetSummary reports
 * the node host and the array host.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpStorageArrayConfiguration : NodeConfiguration<SmpStorageArrayConfiguration>, ISmpStorageArrayConfiguration
    {
        /// <summary>
        /// Unknown names return false once the base has also declined them, so the caller can tell
        /// that the key was not handled here.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case "StorageArrayConnection":
                    StorageArrayConnection = StorableItem.RestoreObject<StorableConnectionData>(value);
                    break;

                case "CanSkip":
                    CanSkip = StorableItem.RestoreValue<bool>(value);
                    break;

                case "Skip":
                    Skip = StorableItem.RestoreValue<bool>(value);
                    break;


                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // A null connection writes no entry, while CanSkip and Skip are always written. A
            // restored copy therefore keeps both flags even when it has no connection.
            if (StorageArrayConnection != null)
                StorableItem.StoreObject(storage, "StorageArrayConnection", StorageArrayConnection);

            StorableItem.StoreValue(storage, "CanSkip", CanSkip);
            StorableItem.StoreValue(storage, "Skip", Skip);
        }

        public StorableConnectionData StorageArrayConnection { get; set; }

        public bool CanSkip { get; set; }

        /// <summary>
        /// Nothing here ties Skip to CanSkip, and Validate reads only Skip.
        /// </summary>
        public bool Skip { get; set; }

        public override IEnumerable<EvveVex.SmartDeployment.Engine.Common.Validation.ValidationResult> Validate()
        {
            foreach (ValidationResult result in base.Validate())
                yield return result;

            // When Skip is set, a missing or incomplete connection raises no error. Otherwise the
            // connection is checked under the "StorageArray" name.
            if (!Skip)
                foreach (ValidationResult result in StorableConnectionData.Validate(StorageArrayConnection, "StorageArray", false))
                    yield return result;
        }

        /// <summary>
        /// Reads StorageArrayConnection.Host with a null check, so a skipped array with no
        /// connection gives a server group entry without a host.
        /// </summary>
        public override ConfigurationReport GetSummary(string summaryName)
            => new ConfigurationReport
            {
                Items =
                    {
                        new ConfigurationReportItem {Name = ConfigurationBase.SMP_HOST_NAME, Description = NodeConnection.Host},
                        new ConfigurationReportItem {Name = ConfigurationBase.SERVERGROUP, Description = StorageArrayConnection?.Host}
                    }
            };
    }
}
