using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.vCenterPlugin
{
    /// <summary>
    /// Host and version to which vCenter PowerCLI should be updated.
    /// </summary>
    public class UpdateVCPServerConfiguration : StorableObject
    {
        /// <summary>
        /// Server 
        /// </summary>
        public string Hostname {get; set;}

        /// <summary>
        /// Current installed VCP version
        /// </summary>
        public string VCPVersion {get; set;}

        /// <summary>
        /// Set only by CheckVCPInstalled when the detected version meets the required one; new
        /// entries start false.
        /// </summary>
        public bool VCPInstalled {get; set;}
        public UpdateVCPServerConfiguration()
        {}

        /// <summary>
        /// VCPVersion defaults to an empty string, which Version.Parse rejects, so it has to be
        /// filled in before versions are compared.
        /// </summary>
        public UpdateVCPServerConfiguration(string hostname, string vcpVersion = "", bool vcpInstalled = false)
        {
            Hostname = hostname;
            VCPVersion = vcpVersion;
            VCPInstalled = vcpInstalled;
        }
    }
}
