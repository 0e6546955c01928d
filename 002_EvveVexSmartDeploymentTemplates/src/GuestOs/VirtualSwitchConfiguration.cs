/*
 * Virtual switch configuration that stores a bandwidth reservation mode and requires a non-blank
 * name. The mode is written with StoreValue and read back with RestoreEnum; the other fields come
 * from the hypervisor element chain. Validate is lazy and yields at most one result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public class VirtualSwitchConfiguration : HypervisorElementConfiguration, IWithValidation
    {
        #region Public Properties

        public BandwidthReservationMode BandwidthReservationMode { get; set; }

        #endregion

        #region IStorableObject

        public override bool Restore(String name, String value)
        {
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(BandwidthReservationMode):
                    BandwidthReservationMode = RestoreEnum<BandwidthReservationMode>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreValue(storage, nameof(BandwidthReservationMode), BandwidthReservationMode);
        }
        #endregion

        #region IWithValidation

        /// <summary>
        /// Only Name is checked here. Null, empty and whitespace-only names all fail.
        /// </summary>
        public IEnumerable<ValidationResult> Validate()
        {
            if (string.IsNullOrWhiteSpace(Name)) {
                var message = string.Format(GuestOsResources.NetConfigInvalidvSwitchName, Name);
                // The result is keyed "NetworkSettingsTag" rather than the property name, so
                // consumers matching on Name will not see it. The blank name itself is formatted
                // into the message.
                yield return new ValidationResult("NetworkSettingsTag", message);
            }
        }

        #endregion
    }
}
