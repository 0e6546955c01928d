/*
 * Base for host inventory items. The constructor's id becomes the inventory key, plus an optional
 * version and initiator name.
 */
using System;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class Hypervisor : InventoryItem
    {
        protected Hypervisor(string id) : base(id)
        {
        }

        public Version Version { get; set; }
        public string IscsiInitiatorName { get; set; }
    }
}
