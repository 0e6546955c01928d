using System.ComponentModel;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    /// <summary>
    /// The Description texts are display names; Target is shown as "Front-End".
    /// </summary>
    public enum NetworkType
    {
        /// <summary>  Undefined or unknown type.</summary>
        [Description("None")]
        None,

        /// <summary>  Node management network.</summary>
        [Description("Management")]
        Management,

        /// <summary>  EvveVex internal node connection network. (high bandwidth, low latency)</summary>
        [Description("Mirror")]
        Mirror,

        /// <summary>  EvveVex storage network (for iSCSI targets).</summary>
        [Description("Front-End")]
        Target,

        [Description("Internal")]
        Internal
    }
}
