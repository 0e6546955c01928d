/*
 * Host configuration base that adds a computer name to the stored item fields and validates that
 * name. Store and Restore extend the name/value chain with one entry. Validate is an iterator, so
 * its check runs only when the results are enumerated. It yields at most one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class HypervisorConfiguration : InventoryItemConfiguration, IWithValidation
    {
        #region Public Properties

        public string ComputerName { get; set; }

        #endregion

        #region IStorableObject

        public override bool Restore(String name, String value)
        {
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(ComputerName):
                    ComputerName = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, nameof(ComputerName), ComputerName);
        }

        #endregion

        #region IWithValidation

        /// <summary>
        /// The name must be 1 to 15 characters long and hold only letters, digits or hyphens.
        /// Char.IsLetterOrDigit also accepts non-ASCII letters and digits. For example, "HOST-01"
        /// passes and yields nothing. "HOST_01" fails on the underscore, and a 16-character name
        /// fails on length.
        /// </summary>
        public IEnumerable<ValidationResult> Validate()
        {
            if (String.IsNullOrEmpty(ComputerName) ||
                ComputerName.Length > 15 ||
                ComputerName.Any(c => !Char.IsLetterOrDigit(c) && !c.Equals('-')))
            {
                // The invalid name is formatted into the resource message and reported under the
                // ComputerName key. A null name formats as empty.
                var message = string.Format(GuestOsResources.InvalidStorageServerName, ComputerName);
                yield return new ValidationResult(nameof(ComputerName), message);
            }
        }

        #endregion
    }
}
