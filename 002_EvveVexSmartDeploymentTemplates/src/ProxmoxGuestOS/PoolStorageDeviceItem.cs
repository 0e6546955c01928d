/*
 * Describes one storage device offered for a pool and whether it is selected, and stores and
 * restores its eight properties as named values on top of StorableObject.
 */
using EvveVex.SmartDeployment.Engine.Common;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public  class PoolStorageDeviceItem : StorableObject
    {
        #region Public Properties
        public string Name { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// PoolConfiguration.Validate checks this value, like Tier, against the owning pool's
        /// MaxTier, and only for selected devices.
        /// </summary>
        public int MaxTier { get; set; }
        public int Tier { get; set; }
        /// <summary>
        /// PoolConfiguration.Validate requires this numeric capacity to be above zero; Capacity
        /// below is separate text and is not checked.
        /// </summary>
        public double ActualCapacity { get; set; }
        public string Capacity { get; set; }
        public bool IsSelected { get; set; }
        public string SerialId { get; set; }
        #endregion

        public override bool Restore(string name, string value)
        {
            // Base fields are restored first; false is returned for a name that neither level
            // knows.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                // Keys come from nameof, so each case must match the key that Store writes;
                // renaming a property stops older stored values from being read back.
                case nameof(Name):
                    Name = RestoreString(value);
                    break;
                case nameof(Id):
                    Id = RestoreString(value);
                    break;
                case nameof(MaxTier):
                    MaxTier = RestoreValue<int>(value);
                    break;
                case nameof(Tier):
                    Tier = RestoreValue<int>(value);
                    break;
                case nameof(ActualCapacity):
                    ActualCapacity = RestoreValue<double>(value);
                    break;
                case nameof(Capacity):
                    Capacity = RestoreString(value);
                    break;
                case nameof(IsSelected):
                    IsSelected = RestoreValue<bool>(value);
                    break;
                case nameof(SerialId):
                    SerialId = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }
        /// <summary>
        /// A store helper is called for every property, with no null checks here, unlike
        /// PoolConfiguration, which skips a null device list.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, nameof(Name), Name);
            StoreString(storage, nameof(Id), Id);
            StoreValue(storage, nameof(MaxTier), MaxTier);
            StoreValue(storage, nameof(Tier), Tier);
            StoreValue(storage, nameof(ActualCapacity), ActualCapacity);
            StoreString(storage, nameof(Capacity), Capacity);
            StoreValue(storage, nameof(IsSelected), IsSelected);
            StoreString(storage, nameof(SerialId), SerialId);
        }
    }
}
