/*
 * Holds the EULA text and the acceptance flags, and layers their persistence and checks on top of
 * the base configuration. Restore and Store handle EulaAccepted and CanSkipEula, keyed through
 * nameof, so renaming either property changes its stored key. Validate demands non-blank text and,
 * unless skipping is allowed, acceptance.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Convenience class that supports EULA related settings.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EulaConfiguration<T>
        : CloneableConfiguration<T>, IEulaConfiguration
        where T : Engine.Model.Config.ConfigurationBase, new()
    {
        /// <inheritdoc />
        public string Eula { get; set; }

        /// <inheritdoc />
        public bool EulaAccepted { get; set; }

        /// <inheritdoc />
        public bool CanSkipEula { get; set; }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // Base keys are tried first, so only names the base rejects reach the switch.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(EulaAccepted):
                    EulaAccepted = RestoreValue<bool>(value);
                    break;
                case nameof(CanSkipEula):
                    CanSkipEula = RestoreValue<bool>(value);
                    break;
                default:
                    // An unknown name returns false with no property changed.
                    return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            StoreValue(
                storage,
                nameof(EulaAccepted),
                EulaAccepted);

            StoreValue(
                storage,
                nameof(CanSkipEula),
                CanSkipEula);
        }
        
        /// <inheritdoc />
        public virtual IEnumerable<ValidationResult> Validate()
        {
            // Blank text is reported under "EulaText", which differs from the property name used
            // for the acceptance error below.
            if (string.IsNullOrWhiteSpace(Eula))
            {
                yield return new ValidationResult(
                    "EulaText",
                    Resources.InvalidEulaTextMessage);
            }

            // Either flag ends validation here. With blank text and EulaAccepted true, only the
            // EulaText error comes out; with both flags false, a second, not-accepted error
            // follows.
            if (CanSkipEula
                || EulaAccepted)
            {
                yield break;
            }

            yield return new ValidationResult(
                nameof(Eula),
                Resources.EulaNotAcceptedMessage);
        }
    }
    
    /// <inheritdoc cref="IEulaConfiguration" />
    public class EulaConfiguration
        : EulaConfiguration<EulaConfiguration>
    {}
}
