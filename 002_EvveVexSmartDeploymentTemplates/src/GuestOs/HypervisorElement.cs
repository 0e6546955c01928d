/*
 * Inventory item that belongs to one hypervisor. Its key joins the hypervisor id and its own id,
 * for example "hostA" and "vm1" give "hostA\vm1".
 */
using System;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class HypervisorElement : InventoryItem
    {
        protected HypervisorElement(string hypervisorId, string id) : base(id)
        {
            // Empty or whitespace ids are rejected too, all with ArgumentNullException. The key
            // parts therefore always have text.
            if (string.IsNullOrWhiteSpace(hypervisorId))
            {
                throw new ArgumentNullException(nameof(hypervisorId));
            }

            HypervisorId = hypervisorId;
        }

        public string HypervisorId { get; }

        /// <summary>
        /// Makes keys unique per host, so two hosts can hold elements with the same Id.
        /// </summary>
        protected override string GetItemKey()
        {
            return ConstructItemKey(HypervisorId, Id);
        }
    }
}
