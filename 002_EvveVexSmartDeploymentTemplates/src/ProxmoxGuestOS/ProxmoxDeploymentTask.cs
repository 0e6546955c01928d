/*
 * Adds a host connection to the base deployment task. The connection is written after every base
 * entry and restored only for names the base class does not claim.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;

public class ProxmoxDeploymentTask : DeploymentTask
{
    #region Properties

    public StorableConnectionData HostConnection {
        get;
        set;
    }

    #endregion

    #region Store/Restore

    /// <inheritdoc />
    public override bool Restore(string name, string value)
    {
        if (base.Restore(name, value))
        {
            return true;
        }

        if (name == "HostConnection")
        {
            HostConnection = StorableItem.RestoreInnerObject<StorableConnectionData>(value);
        }
        else
        {
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public override void Store(StringBuilder storage)
    {
        base.Store(storage);

        // A null connection writes nothing, so a restored task keeps HostConnection null.
        if (HostConnection != null)
        {
            StorableItem.StoreInnerObject(storage, "HostConnection", HostConnection);
        }
    }
    #endregion
}
