using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Tin
{
    /// <summary>
    /// Represents a configuration that is used for deploying TIN on the local Hyper-V: the virtual
    /// switch the VMs are attached to, and what the Hyper-V feature checks found.
    /// </summary>
    public class TinHypervDeploymentConfiguration : TinDeploymentConfiguration<TinHypervDeploymentConfiguration>
    {
        #region Properties

        /// <summary>
        /// Gets or sets whether the Hyper-V feature is installed; the validate step records it and
        /// the prepare step installs the feature only when it is not.
        /// </summary>
        public bool FeatureInstalled { get; set; }

        /// <summary>
        /// Gets or sets whether installing Hyper-V asked for a restart of the machine.
        /// </summary>
        public bool IsRestartNeeded { get; set; }

        /// <inheritdoc />
        public override ITinInventoryItem SelectedInventoryItem { get; set; }

        /// <inheritdoc />
        public override ITinInventoryItem[] InventoryItems { get; set; }

        #endregion

        #region Storage

        /// <summary>
        /// Stores the TIN Hyper-V Deployment instance; the switches are stored as TinVirtualSwitch,
        /// so any other ITinInventoryItem throws here.
        /// </summary>
        /// <param name="storage">The string builder were the data will be stored.</param>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StorableItem.StoreValue(storage, nameof(FeatureInstalled), FeatureInstalled);
            StorableItem.StoreValue(storage, nameof(IsRestartNeeded), IsRestartNeeded);

            // As for the ESX datastore, the selected item is stored under its type name.
            if (SelectedInventoryItem != null)
                StorableItem.StoreObject(storage, nameof(TinVirtualSwitch), (TinVirtualSwitch)SelectedInventoryItem);

            if (InventoryItems != null)
                StorableItem.StoreObjectArray(storage, nameof(InventoryItems), InventoryItems.Cast<TinVirtualSwitch>().ToArray());
        }

        /// <summary>
        /// Restores the TIN Hyper-V Deployment instance; names it does not know give false.
        /// </summary>
        /// <param name="name">The Name of the property that will be set.</param>
        /// <param name="value">The Value of the property that will be set.</param>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(FeatureInstalled):
                    FeatureInstalled = StorableItem.RestoreValue<bool>(value);
                    break;
                case nameof(IsRestartNeeded):
                    IsRestartNeeded = StorableItem.RestoreValue<bool>(value);
                    break;
                case nameof(TinVirtualSwitch):
                    SelectedInventoryItem = StorableItem.RestoreObject<TinVirtualSwitch>(value);
                    break;
                case nameof(InventoryItems):
                    InventoryItems = StorableItem.RestoreObjectArray<TinVirtualSwitch>(value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        #endregion
    }
}
