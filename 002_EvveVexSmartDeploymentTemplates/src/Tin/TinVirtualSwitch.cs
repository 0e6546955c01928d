/*
 * Represents a virtual switch as an inventory item that carries only an Id and a Name. The label
 * is the name and no sub-item columns are given. Persistence goes through the StorableObject Store
 * and Restore overrides, keyed by property name, and Validate yields a result for each blank Id or
 * Name.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

// ReSharper disable once CheckNamespace
namespace EvveVex.SmartDeployment.Templates.Tin
{
    public class TinVirtualSwitch : StorableObject, ITinInventoryItem, IWithValidation
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string DisplayName => Name;

        /// <summary>
        /// Both sub-item properties return null rather than empty arrays.
        /// </summary>
        public string[] Subitems => null;

        public string[] SubitemNames => null;

        public override bool Restore(string name, string value)
        {
            // Base properties take precedence. Names other than Id and Name fall to the default
            // branch and return false.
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
        }

        public IEnumerable<ValidationResult> Validate()
        {
            if (string.IsNullOrWhiteSpace(Id))
                yield return new ValidationResult(nameof(Id), Resources.InvalidIdMessage);

            if (string.IsNullOrWhiteSpace(Name))
                yield return new ValidationResult(nameof(Name), Resources.InvalidNameMessage);
        }
    }
}
