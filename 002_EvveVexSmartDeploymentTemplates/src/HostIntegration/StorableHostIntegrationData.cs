/*
 * Keeps a host's integration choices and persists them as named entries in a text store: whether
 * to skip the host, install the provider or MPIO, or skip the reboot, which of those are already
 * installed, and a local installer path. Store writes the base entries first and then these
 * fields. Restore lets the base class claim a name before trying its own, and returns false for
 * names it does not know. RemoteInstaller is computed on each read and is never stored.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.HostIntegration;
public class StorableHostIntegrationData : StorableHostData
{
    #region Constructor

    public StorableHostIntegrationData()
    {
    }
    #endregion
    #region Properties

    public bool Skip {
        get;
        set;
    }

    public bool InstallProvider {
        get;
        set;
    }

    public bool InstallMpio {
        get;
        set;
    }

    public bool SkipReboot
    {
        get;
        set;
    }

    public bool MpioInstalled {
        get;
        set;
    }

    public bool ProviderInstalled {
        get;
        set;
    }


    public string LocalInstaller {
        get;
        set;
    }

    /// <summary>
    /// Builds an administrative-share UNC path from the inherited Host and LocalInstaller by
    /// turning the drive colon into '$': Host "srv1" with "C:\Setup\a.exe" gives
    /// "\\srv1\C$\Setup\a.exe". A null, empty or whitespace installer yields an empty string, not
    /// null.
    /// </summary>
    public string RemoteInstaller {
        get {
            string _path = "";
            if (!string.IsNullOrWhiteSpace(LocalInstaller))
            {
                _path = string.Format("\\\\{0}\\{1}", Host, LocalInstaller.Replace(':', '$'));
            }
            return _path;
        }
    }
    #endregion

    #region Store/Restore
    /// <inheritdoc />
    public override void Store(StringBuilder storage)
    {
        base.Store(storage);
        StorableItem.StoreValue(storage, nameof(Skip), Skip);
        StorableItem.StoreValue(storage, nameof(InstallProvider), InstallProvider);
        StorableItem.StoreValue(storage, nameof(InstallMpio), InstallMpio);
        StorableItem.StoreValue(storage, nameof(SkipReboot), SkipReboot);
        StorableItem.StoreValue(storage, nameof(ProviderInstalled), ProviderInstalled);
        StorableItem.StoreValue(storage, nameof(MpioInstalled), MpioInstalled);

        // The key is a literal, so it must stay equal to the "LocalInstaller" case in Restore;
        // renaming the property does not rename the key.
        StorableItem.StoreString(storage, "LocalInstaller", LocalInstaller);
    }

    /// <inheritdoc />
    public override bool Restore(string name, string value)
    {
        // A name the base class accepts never reaches the switch, so a key here that duplicated a
        // base key would never be restored into this class.
        if (base.Restore(name, value))
        {
            return true;
        }

        switch (name)
        {
            case nameof(Skip):
                Skip = StorableItem.RestoreValue<bool>(value);
                break;
            case nameof(InstallProvider):
                InstallProvider = StorableItem.RestoreValue<bool>(value);
                break;
            case nameof(InstallMpio):
                InstallMpio = StorableItem.RestoreValue<bool>(value);
                break;
            case nameof(SkipReboot):
                SkipReboot = StorableItem.RestoreValue<bool>(value);
                break;
            case nameof(ProviderInstalled):
                ProviderInstalled = StorableItem.RestoreValue<bool>(value);
                break;
            case nameof(MpioInstalled):
                MpioInstalled = StorableItem.RestoreValue<bool>(value);
                break;
            case "LocalInstaller":
                LocalInstaller = StorableItem.RestoreString(value);
                break;
            default:
                // False tells the caller the name was not consumed, so a derived class can still
                // try it.
                return false;
        }
        return true;

    }
    #endregion

}
