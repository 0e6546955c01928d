/*
 * Declares two public string tag constants for guest OS configuration validation.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class GuestOsConfigurationValidation
    {
        public const string AvailableStorageTag = "AvailableStorage";
        public const string NetworksTag = "NetworkSettingsTag";
    }
}
