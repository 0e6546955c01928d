// Stand-in: the Windows server roles and features that the templates install and check on remote
// hosts (the server feature actions map each to its Windows feature name on the estate machine).
namespace EvveVex.Integrations.Common.Management
{
    /// <summary>
    /// A Windows server role or feature. Two names of one value are one feature: the templates
    /// skip MSFT_DedupFeature where they install DedupeFeature, and check HyperV where they
    /// install HyperVFeature.
    /// </summary>
    public enum ServerComponent
    {
        MultipathFeature,
        FailoverClustering,
        FileServer,
        NfsServices,
        DedupeFeature,
        MSFT_DedupFeature = DedupeFeature,
        HyperVFeature,
        HyperV = HyperVFeature
    }
}
