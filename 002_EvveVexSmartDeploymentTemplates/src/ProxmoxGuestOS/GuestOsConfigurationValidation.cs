/*
 * Three string tag constants; as const fields, their values are compiled into any code that
 * references them.
 */
namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;
public class GuestOsConfigurationValidation
{
    public const string AvailableStorageTag = "AvailableStorage";
    public const string NetworksTag = "NetworkSettingsTag";
    public const string PoolTag = "PoolSettingsTag";
}
