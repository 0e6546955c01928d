/*
 * Adds a network adapter's device id, static addressing and DHCP flags to the shared port data,
 * and stores and restores them by name after the base port entries. Validate in Configuration
 * checks the static fields only when DHCP is off.
 */
using EvveVex.SmartDeployment.Engine.Common;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.BaseOs
{
    public class NicConfiguration : PortConfiguration
    {
        public string DeviceId;
        public string Ip;
        public string Mask;
        public string Dns;
        public string Gateway;
        public bool DhcpEnabled;
        public bool AllowDhcpChange;

        public void Normalize()
        {
            if (DhcpEnabled)
            {
                Ip = Mask = Dns = Gateway = string.Empty;
            }
        }

        public override void Store(StringBuilder storage)
        {
            // Base entries are written first, so a reader sees the shared port fields before the
            // adapter fields.
            base.Store(storage);

            StorableItem.StoreString(storage, "DeviceId", DeviceId);
            StorableItem.StoreString(storage, "Ip", Ip);
            StorableItem.StoreString(storage, "Mask", Mask);
            StorableItem.StoreString(storage, "Dns", Dns);
            StorableItem.StoreString(storage, "Gateway", Gateway);
            StorableItem.StoreValue(storage, "DhcpEnabled", DhcpEnabled);
            StorableItem.StoreValue(storage, "AllowDhcpChange", AllowDhcpChange);
        }

        public override bool Restore(string name, string value)
        {
            // The base class gets the first claim on each name, so shared names such as Name are
            // handled there.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case "DeviceId":
                    DeviceId = StorableItem.RestoreString(value);
                    break;

                case "Ip":
                    Ip = StorableItem.RestoreString(value);
                    break;

                case "Mask":
                    Mask = StorableItem.RestoreString(value);
                    break;

                case "Dns":
                    Dns = StorableItem.RestoreString(value);
                    break;

                case "Gateway":
                    Gateway = StorableItem.RestoreString(value);
                    break;

                case "DhcpEnabled":
                    DhcpEnabled = StorableItem.RestoreValue<bool>(value);
                    break;

                case "AllowDhcpChange":
                    AllowDhcpChange = StorableItem.RestoreValue<bool>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }
    }
}
