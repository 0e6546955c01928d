/*
 * Holds the pool settings for one host: host name, SauSize, the highest allowed tier and its
 * storage devices. It saves and restores them as named values through StorableObject and checks
 * them with Validate. Store and Restore use the property names as keys, so the two must stay in
 * step, and renaming a property changes the key that earlier stored data is read by. Validate
 * reports every problem it finds, all under __PoolSettingsTag, rather than stopping at the first.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class PoolConfiguration : StorableObject, IWithValidation
    {
        #region Constants
        /// <summary>
        /// This tag is attached to every ValidationResult that Validate returns.
        /// </summary>
        public const string __PoolSettingsTag = "PoolSettingsTag";
        #endregion
        #region Public Properties
        public string HostName { get; set; }
        public string SauSize { get; set; }
        public int MaxTier { get; set; }
        public List<PoolStorageDeviceItem> StorageDevices { get; set; }
        #endregion
        #region Public Methods
        public override bool Restore(string name, string value)
        {
            // Base fields take precedence; false tells the caller that the name belongs to neither
            // this class nor its base.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(HostName):
                    HostName = RestoreString(value);
                    break;
                case nameof(SauSize):
                    SauSize = RestoreString(value);
                    break;
                case nameof(MaxTier):
                    MaxTier = RestoreValue<int>(value);
                    break;
                case nameof(StorageDevices):
                    var storageDevices = RestoreObjectArray<PoolStorageDeviceItem>(value);
                    // A null restored array stays null rather than becoming an empty list.
                    StorageDevices = storageDevices == null ? null : new List<PoolStorageDeviceItem>(storageDevices);
                    break;

                default:
                    return false;
            }

            return true;
        }
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, nameof(HostName), HostName);
            StoreString(storage, nameof(SauSize), SauSize);
            StoreValue(storage, nameof(MaxTier), MaxTier);
            // A null list writes no entry, so a restore leaves StorageDevices as it was, which is
            // null on a new object.
            if (StorageDevices != null)
            {
                StoreObjectArray(storage, nameof(StorageDevices), StorageDevices.ToArray());
            }
        }
        /// <summary>
        /// This is a lazy iterator: nothing is checked until the results are enumerated, and each
        /// enumeration re-reads the current property values.
        /// </summary>
        public IEnumerable<ValidationResult> Validate()
        {

            if (string.IsNullOrEmpty(HostName))
            {
                yield return new ValidationResult(__PoolSettingsTag, "HostName is required.");
            }

            if (string.IsNullOrEmpty(SauSize))
            {
                yield return new ValidationResult(__PoolSettingsTag, "SauSize is required.");
            }

            // Pool MaxTier must lie in 1..15 and bounds every device check below; with MaxTier 0,
            // every selected device fails both tier checks.
            if (MaxTier <= 0 || MaxTier > 15)
            {
                yield return new ValidationResult(__PoolSettingsTag, "MaxTier must be between 1 and 15.");
            }

            if (StorageDevices == null || StorageDevices.Count == 0)
            {
                yield return new ValidationResult(__PoolSettingsTag, "At least one storage device is required.");
            }
            else
            {
                // Only selected devices are checked; unselected ones may hold incomplete data
                // without producing results.
                var selectedDisks = StorageDevices.Where(d => d.IsSelected).ToList();

                if (selectedDisks.Count == 0)
                {
                    // A null HostName is concatenated as empty text.
                    yield return new ValidationResult(__PoolSettingsTag, "At least one storage device should be selected in '" + HostName + "'.");
                }
                else
                {
                    for (int i = 0; i < selectedDisks.Count; i++)
                    {
                        var device = selectedDisks[i];

                        // The messages do not name the device, so two faulty devices give
                        // identical results.
                        if (string.IsNullOrEmpty(device.Name))
                        {
                            yield return new ValidationResult(__PoolSettingsTag, "Device name is required.");
                        }

                        if (string.IsNullOrEmpty(device.Id))
                        {
                            yield return new ValidationResult(__PoolSettingsTag, "Device ID is required.");
                        }

                        if (device.ActualCapacity <= 0)
                        {
                            yield return new ValidationResult(__PoolSettingsTag, "Actual capacity must be greater than zero.");
                        }

                        // Both the device's Tier and its own MaxTier must lie in 1..pool MaxTier,
                        // e.g. with pool MaxTier 3, a device with Tier 4 fails; Tier is never
                        // compared with the device's MaxTier.
                        if (device.Tier <= 0 || device.Tier > MaxTier)
                        {
                            yield return new ValidationResult(__PoolSettingsTag, $"Tier must be between 1 and {MaxTier}.");
                        }

                        if (device.MaxTier <= 0 || device.MaxTier > MaxTier)
                        {
                            yield return new ValidationResult(__PoolSettingsTag, $"MaxTier must be between 1 and {MaxTier}.");
                        }
                    }
                }
            }
        }
        #endregion

    }
}
