/*
 * Pairs a host name with a server group name and persists both as string entries. Unlike the other
 * storable types here, it calls no base Store or Restore, so only these two keys are written and
 * recognised.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.HostIntegration;
public class StorableHostServerGroupData : StorableObject
{

    public string Host {
        get;
        set;
    }

    public string ServerGroup {
        get;
        set;
    }

    public override void Store(StringBuilder storage)
    {
        StorableItem.StoreString(storage, "Host", Host);
        StorableItem.StoreString(storage, "ServerGroup", ServerGroup);
    }

    public override bool Restore(string name, string value)
    {
        switch (name)
        {
            case "Host":
                Host = StorableItem.RestoreString(value);
                break;

            case "ServerGroup":
                ServerGroup = StorableItem.RestoreString(value);
                break;

            default:
                return false;
        }
        return true;
    }
}
