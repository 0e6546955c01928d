/*
 * Abstract base for hypervisor inventory items; it adds nothing, so its inventory key is just its
 * validated id.
 */
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract class Hypervisor : InventoryItem
    {
        protected Hypervisor(string id)
            : base(id)
        {
        }
    }
}
