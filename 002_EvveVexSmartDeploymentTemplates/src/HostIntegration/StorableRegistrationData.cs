/*
 * Extends stored connection data with a server group id and alias. Store and Restore call the base
 * class first, so its entries come before these two and its names take priority.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.HostIntegration;
public class StorableRegistrationData : StorableConnectionData
{
    public string ServerGroupId {
        get;
        set;
    }
    public string ServerGroupAlias {
        get;
        set;
    }

    /// <summary>
    /// Display text falls back to the inherited Host when the alias is null, empty or whitespace.
    /// Alias "  " shows the host name, while alias "Group A" shows "Group A".
    /// </summary>
    public string Caption {
        get {
            if(string.IsNullOrWhiteSpace(ServerGroupAlias))
            {
                return Host;
            }
            return ServerGroupAlias;
        }
    }

    public override void Store(StringBuilder storage)
    {
        base.Store(storage);
        StorableItem.StoreString(storage, nameof(ServerGroupId), ServerGroupId);
        StorableItem.StoreString(storage, nameof(ServerGroupAlias), ServerGroupAlias);
    }

    public override bool Restore(string name, string value)
    {
        if (base.Restore(name, value))
        {
            return true;
        }
        switch (name)
        {
            case nameof(ServerGroupId):
                ServerGroupId = StorableItem.RestoreString(value);
                break;
            case nameof(ServerGroupAlias):
                ServerGroupAlias = StorableItem.RestoreString(value);
                break;
            default:
                return false;
        }
        return true;
    }
}
