/*
 * Holds one datastore entry for an inventory list: an Id, a Name, and free space and capacity as
 * decimals, with a display label and sub-item columns derived from them. Store and Restore persist
 * the four properties by name through StorableObject helpers, and the base class handles its own
 * properties first in both. Validate reports a blank Id or Name.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

// ReSharper disable once CheckNamespace
namespace EvveVex.SmartDeployment.Templates.Tin
{
    public class TinEsxDatastore : StorableObject, ITinInventoryItem, IWithValidation
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// F0 rounds to whole numbers: FreeSpace 12.6 and Capacity 100 with Name ds1 give "ds1, 13
        /// GB free of 100 GB".
        /// </summary>
        public string DisplayName => $"{Name}, {FreeSpace:F0} GB free of {Capacity:F0} GB";

        public decimal FreeSpace { get; set; }

        public decimal Capacity { get; set; }

        /// <summary>
        /// The order here matches Subitems: index 0 is free space and index 1 is capacity.
        /// </summary>
        public string[] SubitemNames => new[] { "FreeSpace", "Capacity" };

        /// <summary>
        /// These strings are formatted with the current culture, so the decimal separator can
        /// differ between machines.
        /// </summary>
        public string[] Subitems => new[]
        {
            FreeSpace.ToString(CultureInfo.CurrentCulture),
            Capacity.ToString(CultureInfo.CurrentCulture)
        };

        public override bool Restore(string name, string value)
        {
            // Base properties are matched first; a name that neither the base class nor this
            // switch recognises returns false.
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(Id):
                    Id = RestoreString(value);
                    break;
                case nameof(Name):
                    Name = RestoreString(value);
                    break;
                case nameof(FreeSpace):
                    FreeSpace = RestoreValue<decimal>(value);
                    break;
                case nameof(Capacity):
                    Capacity = RestoreValue<decimal>(value);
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
            StoreValue(storage, nameof(FreeSpace), FreeSpace);
            StoreValue(storage, nameof(Capacity), Capacity);
        }

        public IEnumerable<ValidationResult> Validate()
        {
            // A whitespace-only value counts as missing. Both checks always run, so up to two
            // results are yielded.
            if (string.IsNullOrWhiteSpace(Id))
                yield return new ValidationResult(nameof(Id), Resources.InvalidIdMessage);

            if (string.IsNullOrWhiteSpace(Name))
                yield return new ValidationResult(nameof(Name), Resources.InvalidNameMessage);
        }
    }
}
