// Stand-in: the Windows versions and editions a guest OS deployment installs into its virtual
// machines, as the templates and the wizard name them.
using System.ComponentModel;

namespace EvveVex.SmartDeployment.Actions.GuestOs
{
    /// <summary>
    /// A Windows Server release whose installation image the deployment knows. The wizard's files
    /// write a release up to three ways (Server2019, Windows2019, _2019); they are one value. A
    /// configuration stores the value as a number, the year of the release.
    /// </summary>
    public enum KnownWindowsVersion
    {
        [Description("Windows Server 2016")]
        Server2016 = 2016,
        [Description("Windows Server 2016")]
        _2016 = Server2016,

        [Description("Windows Server 2019")]
        Server2019 = 2019,
        [Description("Windows Server 2019")]
        Windows2019 = Server2019,
        [Description("Windows Server 2019")]
        _2019 = Server2019,

        [Description("Windows Server 2022")]
        Server2022 = 2022,
        [Description("Windows Server 2022")]
        Windows2022 = Server2022,
        [Description("Windows Server 2022")]
        _2022 = Server2022,

        [Description("Windows Server 2025")]
        Server2025 = 2025,
        [Description("Windows Server 2025")]
        Windows2025 = Server2025,
        [Description("Windows Server 2025")]
        _2025 = Server2025
    }

    /// <summary>
    /// The installation option of Windows Server: with the desktop (DesktopExperience, also
    /// written Windows) or without it (Core, also written ServerCore).
    /// </summary>
    public enum OperatingSystemType
    {
        [Description("Desktop Experience")]
        DesktopExperience = 0,
        [Description("Desktop Experience")]
        Windows = DesktopExperience,

        [Description("Server Core")]
        Core = 1,
        [Description("Server Core")]
        ServerCore = Core
    }
}
