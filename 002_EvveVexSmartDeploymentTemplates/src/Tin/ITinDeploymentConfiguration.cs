/*
 * Describes product-specific deployment settings that can be validated: a required disk size, an
 * array of inventory items and a selected item.
 */
namespace EvveVex.SmartDeployment.Templates.Tin
{
    using EvveVex.SmartDeployment.Engine.Common.Validation;
    using EvveVex.SmartDeployment.Templates.Config;

    public interface ITinDeploymentConfiguration : IProductSpecificConfiguration, IWithValidation
    {
        decimal RequiredDiskSize
        {
            get;
            set;
        }

        /// <summary>
        /// Held apart from InventoryItems, so nothing here requires the selection to be one of the
        /// array's entries.
        /// </summary>
        ITinInventoryItem SelectedInventoryItem
        {
            get;
            set;
        }

        ITinInventoryItem[] InventoryItems
        {
            get;
            set;
        }

    }
}
