/*
 * Concrete hypervisor; the constructor's name becomes its id and inventory key.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public class ProxmoxHost : Hypervisor
    {
        public ProxmoxHost(string name)
            : base(name)
        {
        }
    }
}
