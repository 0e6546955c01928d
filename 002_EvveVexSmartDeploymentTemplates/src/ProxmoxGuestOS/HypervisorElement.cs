/*
 * Abstract inventory item tied to one hypervisor, whose key combines the hypervisor id and its own
 * id, so equal ids on different hosts stay distinct.
 */
using System;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract class HypervisorElement : InventoryItem
    {
        protected HypervisorElement(string hypervisorId, string id)
            : base(id)
        {
            if (string.IsNullOrWhiteSpace(hypervisorId))
            {
                throw new ArgumentNullException(nameof(hypervisorId));
            }

            HypervisorId = hypervisorId;
        }

        public string HypervisorId { get; }

        protected override string GetItemKey()
        {
            // Example: "h1" and "vmbr0" give "h1\vmbr0".
            return ConstructItemKey(HypervisorId, Id);
        }
    }
}
