/*
 * Hypervisor inventory item that adds nothing; it only forwards its identifier.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class EsxiHost : Hypervisor
    {
        public EsxiHost(string moid) : base(moid)
        {
        }
    }
}
