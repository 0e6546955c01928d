/*
 * Loopback kinds: iSCSI is 0 and NullPort is 1, so iSCSI is the default value.
 */
namespace EvveVex.SmartDeployment.Templates.ClusterVD
{
    public enum LoopbackType
    {
        iSCSI = 0,
        NullPort = 1
    }
}
