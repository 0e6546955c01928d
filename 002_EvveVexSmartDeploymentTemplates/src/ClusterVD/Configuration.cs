/*
 * Holds one storage disk's settings: name, size, identifiers, server, possible owners, dedupe flag
 * and loopback type. It turns them to and from named string entries. Store writes each field under
 * its name joined with postfix, and Restore matches incoming names against the same postfixed
 * keys, so both sides must use the same postfix for a round trip. Validate checks only the disk
 * name and size, through the shared helper validator, and reports failures under the postfixed
 * field names.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.ClusterVD
{
    public class Configuration : CloneableConfiguration<Configuration>, IWithValidation
    {
        /// <summary>
        /// Validated as a folder name by the helper validator.
        /// </summary>
        public string StorageDiskName;

        /// <summary>
        /// Kept as text and validated by the helper's gigabyte size check.
        /// </summary>
        public string StorageDiskSize;

        /// <summary>
        /// These internal identifiers are persisted alongside the public settings but are never
        /// validated.
        /// </summary>
        internal string storageDiskId;
        internal string scsiDeviceIdString;
        internal string storageDiskClusterId;
        internal string diskServerName;
        internal string[] possibleOwners;
        public bool EnableDedupe;

        public LoopbackType LoopbackType { get; set; }

        /// <summary>
        /// Suffix joined to every stored, restored and validated key; it is empty by default, so
        /// keys are the bare field names. With postfix "2", for example, StorageDiskName is written
        /// as "StorageDiskName2", and Restore then accepts only that key.
        /// </summary>
        internal string postfix = string.Empty;

        /// <summary>
        /// Tries each postfixed key in turn, assigns the matching field and returns true at the
        /// first match. An unmatched name returns false so the caller can route it elsewhere.
        /// Unlike the other configurations here, it does not consult base.Restore first.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (name == "StorageDiskName" + postfix)
            {
                StorageDiskName = RestoreString(value);
                return true;
            }

            if (name == "StorageDiskSize" + postfix)
            {
                StorageDiskSize = RestoreString(value);
                return true;
            }

            if (name == "storageDiskId" + postfix)
            {
                storageDiskId = RestoreString(value);
                return true;
            }

            if (name == "scsiDeviceIdString" + postfix)
            {
                scsiDeviceIdString = RestoreString(value);
                return true;
            }

            if (name == "storageDiskClusterId" + postfix)
            {
                storageDiskClusterId = RestoreString(value);
                return true;
            }

            if (name == "diskServerName" + postfix)
            {
                diskServerName = RestoreString(value);
                return true;
            }

            if (name == "possibleOwners" + postfix)
            {
                possibleOwners = RestoreStringArray(value);
                return true;
            }

            if (name == "EnableDedupe" + postfix)
            {
                EnableDedupe = RestoreValue<bool>(value);
                return true;
            }

            if (name == "LoopbackType" + postfix)
            {
                // Enum.Parse accepts a member name or its numeric text and throws if the value
                // matches neither. A bad entry therefore aborts the restore rather than returning
                // false.
                this.LoopbackType = (LoopbackType)System.Enum.Parse(
                    typeof(LoopbackType),
                    value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes every field, the internal identifiers included, so a Restore with the same
        /// postfix brings back the full state; base.Store is not called.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            StoreString(storage, "StorageDiskName" + postfix, StorageDiskName);
            StoreString(storage, "StorageDiskSize" + postfix, StorageDiskSize);
            StoreString(storage, "storageDiskId" + postfix, storageDiskId);
            StoreString(storage, "scsiDeviceIdString" + postfix, scsiDeviceIdString);
            StoreString(storage, "storageDiskClusterId" + postfix, storageDiskClusterId);
            StoreString(storage, "diskServerName" + postfix, diskServerName);
            // Written through the array helper, paired with RestoreStringArray on the restore
            // side.
            StoreStringArray(storage, "possibleOwners" + postfix, possibleOwners);
            StoreValue(storage, "EnableDedupe" + postfix, EnableDedupe);
            StoreValue(storage, "LoopbackType" + postfix, this.LoopbackType);
        }

        /// <summary>
        /// Yields at most two results, one for the name and one for the size. errorMessage carries
        /// the helper's text for whichever check failed. As an iterator, nothing runs until the
        /// caller enumerates.
        /// </summary>
        public virtual IEnumerable<ValidationResult> Validate()
        {
            string errorMessage;

            if (!EvveVex.SmartDeployment.Templates.Helpers.Validator.CheckFolderName(StorageDiskName, out errorMessage))
            {
                yield return new ValidationResult("StorageDiskName" + postfix, errorMessage);    
            }

            if (!EvveVex.SmartDeployment.Templates.Helpers.Validator.CheckDiskSizeGB(StorageDiskSize, out errorMessage))
            {
                yield return new ValidationResult("StorageDiskSize" + postfix, errorMessage);    
            }
        }
    }
}
