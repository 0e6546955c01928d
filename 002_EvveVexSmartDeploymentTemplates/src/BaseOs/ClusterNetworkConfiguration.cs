/*
 * Holds one cluster network entry (a name, an IP and an enabled flag) and saves it as named
 * entries through StorableItem, reading them back one name at a time.
 */
using EvveVex.SmartDeployment.Engine.Common;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.BaseOs
{
    public class ClusterNetworkConfiguration : StorableObject
    {
        public bool IsEnabled;
        public string Name;
        public string Ip;

        public override void Store(StringBuilder storage)
        {
            StorableItem.StoreString(storage, "Name", Name);
            StorableItem.StoreString(storage, "Ip", Ip);
            StorableItem.StoreValue(storage, "IsEnabled", IsEnabled);
        }

        /// <summary>
        /// Returns true only for the three names that Store writes, and false for any other name,
        /// so a caller can offer that name to another reader.
        /// </summary>
        public override bool Restore(string name, string value)
        {
           
            switch (name)
            {
                case "Name":
                    Name = StorableItem.RestoreString(value);
                    break;

                case "Ip":
                    Ip = StorableItem.RestoreString(value);
                    break;

                case "IsEnabled":
                    IsEnabled = StorableItem.RestoreValue<bool>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }
    }
}
