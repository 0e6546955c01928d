using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Tin
{
    /// <summary>
    /// Represents a configuration that is used for deploying TIN.
    /// </summary>
    public abstract class TinDeploymentConfiguration<T> : CloneableConfiguration<T>, ITinDeploymentConfiguration where T : ConfigurationBase, new()
    {
        /// <summary>
        /// Gets and sets the currently selected switch inventory item.
        /// </summary>
        public abstract ITinInventoryItem SelectedInventoryItem { get; set; }

        /// <summary>
        /// Gets and sets the currently detected inventory items.
        /// </summary>
        public abstract ITinInventoryItem[] InventoryItems { get; set; }

        /// <summary>
        /// Gets or sets the product type.
        /// </summary>
        public string ProductType { get; set; }

        /// <summary>
        /// Gets or set the required disk size in bytes.
        /// </summary>
        public decimal RequiredDiskSize { get; set; }

        /// <summary>
        /// Gets or sets the is server flag.
        /// </summary>
        public bool IsServer { get; set; }

        /// <inheritdoc />
        public override void Store(StringBuilder storage)
        {
            // The base entries are written first, and Restore hands each name to the base first,
            // so a name used here must not clash with a base name.
            base.Store(storage);

            StorableItem.StoreValue(storage, "RequiredDiskSize", this.RequiredDiskSize);
            StorableItem.StoreValue(storage, "IsServer", this.IsServer);
        }

        /// <inheritdoc />
        public override bool Restore(string name, string value)
        {
            // A name the base recognises is consumed there and never reaches the switch below.
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case "RequiredDiskSize":
                    RequiredDiskSize = StorableItem.RestoreValue<decimal>(value);
                    break;
                case "IsServer":
                    IsServer = StorableItem.RestoreValue<bool>(value);
                    break;
                // Returning false tells the caller the name belongs to no level of this hierarchy.
                default:
                    return false;
            }

            return true;
        }

        /// <inheritdoc />
        public virtual IEnumerable<ValidationResult> Validate()
        {
            // A missing selection yields exactly one result and skips the item's own checks, since
            // there is nothing to validate.
            if (this.SelectedInventoryItem == null)
                yield return new ValidationResult(nameof(SelectedInventoryItem), TinResources.SwitchNotSelectedMessage);
            else
            {
                foreach (var result in this.SelectedInventoryItem.Validate())
                {
                    // Each item result name gets the property name as a prefix, so a result named
                    // "Size" is reported as "SelectedInventoryItemSize".
                    result.Name = $"{nameof(SelectedInventoryItem)}{result.Name}";
                    yield return result;
                }
            }
        }
    }
}
