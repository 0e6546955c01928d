// Stand-in: the actions library's data of an EvveVex server group and its servers, as the
// collect-data and connection checks report them.
namespace EvveVex.SmartDeployment.Actions.Validation
{
    /// <summary>
    /// An EvveVex server of a server group.
    /// </summary>
    public class ServerData
    {
        public string Id { get; set; }

        public string HostName { get; set; }

        /// <summary>The installed build, as "10.0.1234.0".</summary>
        public string ProductBuild { get; set; }

        /// <summary>The product type key (Standard, VSAN, ParallelSql...).</summary>
        public string ProductType { get; set; }
    }

    /// <summary>
    /// An EvveVex server group.
    /// </summary>
    public class ServerGroupData
    {
        public string Id { get; set; }

        public string Alias { get; set; }

        /// <summary>The full host names of its servers.</summary>
        public string[] HostNames { get; set; }
    }
}
