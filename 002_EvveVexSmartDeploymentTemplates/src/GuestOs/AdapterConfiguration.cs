/*
 * Holds the adapter fields shared by physical adapter and virtual port configurations: switch id,
 * device id, MAC address and system name. These fields are saved and reloaded as name/value pairs
 * through the inherited store-and-restore chain.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class AdapterConfiguration : HypervisorElementConfiguration
    {
        #region Public Properties

        public string VirtualSwitchId { get; set; }
        public string DeviceId { get; set; }
        public string MacAddress { get; set; }
        public string SystemName { get; set; }

        #endregion

        #region StorableItem

        public override bool Restore(String name, String value)
        {
            // Ancestors get the pair first, and a true result means an inherited field already
            // consumed it. This keeps one name from being handled twice.
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(VirtualSwitchId):
                    VirtualSwitchId = RestoreString(value);
                    break;

                case nameof(DeviceId):
                    DeviceId = RestoreString(value);
                    break;

                case nameof(MacAddress):
                    MacAddress = RestoreString(value);
                    break;

                case nameof(SystemName):
                    SystemName = RestoreString(value);
                    break;

                // Returning false lets a subclass override, which calls this method first, claim
                // names it adds itself.
                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, nameof(VirtualSwitchId), VirtualSwitchId);
            StoreString(storage, nameof(DeviceId), DeviceId);
            StoreString(storage, nameof(MacAddress), MacAddress);
            StoreString(storage, nameof(SystemName), SystemName);
        }
        #endregion
    }
}
