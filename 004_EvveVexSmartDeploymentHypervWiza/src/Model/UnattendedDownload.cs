/*
 * Settings for an unattended download: Windows type and version, plus a retry count.
 */
namespace EvveVex.SmartDeployment.HypervWizard.Model
{
    public class UnattendedDownload : UnattendedBase
    {
        public WinType WindowsType { get; set; }
        public WinVersion WindowsVersion { get; set; }
        public int RetryCount { get; set; }
    }
}
