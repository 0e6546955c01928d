/*
 * Where the server list comes from: a set of individual hosts or a cluster.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public enum HypervGuestOsConfigurationDataSourceType
    {
        BunchOfHosts,
        Cluster
    }
}
