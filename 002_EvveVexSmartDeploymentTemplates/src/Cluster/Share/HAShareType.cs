/*
 * Kinds of highly available share: SMB is stored as 0 and NFS as 1, so SMB is the default value.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.Share
{
    public enum HAShareType
    {
        SMB = 0,
        NFS = 1
    }
}
