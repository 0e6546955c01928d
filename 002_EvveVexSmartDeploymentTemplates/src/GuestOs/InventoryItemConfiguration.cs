/*
 * Root of the configuration storage chain in this document. It handles Id, Name, InventoryId and
 * Operation after StorableObject's own names. Every configuration override calls its base Restore
 * first and returns false for unknown names. That way each name is claimed by the first level that
 * declares it, and Store writes fields from the root down.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class InventoryItemConfiguration : StorableObject
    {
        #region Public Properties

        public string Id { get; set; }
        public string Name { get; set; }
        public string InventoryId { get; set; }
        public ConfigurationOperation Operation { get; set; }

        #endregion

        #region StorableItem

        public override bool Restore(String name, String value)
        {
            // StorableObject gets the pair before any configuration field is matched.
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(Id):
                    Id = RestoreString(value);
                    break;

                case nameof(Name):
                    Name = RestoreString(value);
                    break;

                case nameof(InventoryId):
                    InventoryId = RestoreString(value);
                    break;

                case nameof(Operation):
                    // Read back with RestoreEnum while written with StoreValue below; the two must
                    // keep agreeing on how the enum is represented.
                    Operation = RestoreEnum<ConfigurationOperation>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, nameof(Id), Id);
            StoreString(storage, nameof(Name), Name);
            StoreString(storage, nameof(InventoryId), InventoryId);
            StoreValue(storage, nameof(Operation), Operation);
        }

        #endregion

    }
}
