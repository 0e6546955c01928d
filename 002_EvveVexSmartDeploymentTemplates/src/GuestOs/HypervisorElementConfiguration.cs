/*
 * Configuration base for items tied to a hypervisor, adding the owning hypervisor's id as one
 * stored string. Restore offers each name to the item configuration base first and claims only
 * HypervisorId. Store writes base fields and then that id.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class HypervisorElementConfiguration : InventoryItemConfiguration
    {
        #region Public Properties

        /// <summary>
        /// Not validated here; it may be null and is then still passed to StoreString.
        /// </summary>
        public string HypervisorId { get; set; }

        #endregion

        #region StorableItem

        public override bool Restore(String name, String value)
        {
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(HypervisorId):
                    HypervisorId = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, nameof(HypervisorId), HypervisorId);
        }

        #endregion
    }
}
