/*
 * Holds the DcsAdmin password and the skip flags, persists them after the base entries, checks
 * them together and builds a short summary. The password passes through a SecureStorableString on
 * both Store and Restore, so it goes through that type's SecureStoreString and SecureRestoreString
 * calls rather than a plain string entry. Validate ties the flags together: skipping is allowed
 * only when CanSkip is set, and a password is required only when not skipping.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <inheritdoc cref="IDcsAdminConfiguration" />
    public class DcsAdminConfiguration
        : CloneableConfiguration<DcsAdminConfiguration>, IDcsAdminConfiguration
    {
        /// <inheritdoc />
        public const string DcsAdminName = ".\\DcsAdmin";

        /// <inheritdoc />
        public string DcsAdminPassword { get; set; }

        /// <inheritdoc />
        public bool SkipDcsAdminConfiguration { get; set; }

        /// <inheritdoc />
        public bool CanSkipDcsAdminConfiguration { get; set; }
        
        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // Base entries get first claim; only names the base rejects fall through to the short
            // keys below.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                // The keys are the literal strings "Password", "Skip" and "CanSkip" rather than
                // property names, so they must stay in step with Store.
                case "Password":
                    // Unwraps the password from the nested secure object written by Store.
                    var obj = RestoreObject<SecureStorableString>(value);
                    DcsAdminPassword = obj.Value;
                    break;
                case "Skip":
                    SkipDcsAdminConfiguration = RestoreValue<bool>(value);
                    break;
                case "CanSkip":
                    CanSkipDcsAdminConfiguration = RestoreValue<bool>(value);
                    break;
                default:
                    // An unknown name returns false without touching any property.
                    return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            // The wrapper is built even when the password is null, so the Password entry is always
            // handed to StoreObject.
            var password = new SecureStorableString
            {
                Value = DcsAdminPassword
            };

            StoreObject(
                storage,
                "Password",
                password);

            StoreValue(
                storage,
                "Skip",
                SkipDcsAdminConfiguration);

            StoreValue(
                storage,
                "CanSkip",
                CanSkipDcsAdminConfiguration);
        }

        /// <inheritdoc />
        public IEnumerable<ValidationResult> Validate()
        {
            // Skip set while CanSkip is false is an error; Skip false, or both flags true, reports
            // nothing here.
            if (!CanSkipDcsAdminConfiguration
                && SkipDcsAdminConfiguration)
            {
                yield return new ValidationResult(
                    nameof(SkipDcsAdminConfiguration),
                    Resources.UnableSkipConfigurationMessage);
            }

            // A null, empty or whitespace password is rejected only when not skipping. For
            // example, Skip true, CanSkip false and an empty password yields just the first error,
            // because Skip true suppresses this check.
            if (!SkipDcsAdminConfiguration
                && string.IsNullOrWhiteSpace(DcsAdminPassword))
            {
                yield return new ValidationResult(
                    nameof(DcsAdminPassword),
                    Resources.InvalidPasswordMessage);
            }
        }

        /// <inheritdoc />
        public override ConfigurationReport GetSummary(string summaryName)
        {
            var configurationReport = new ConfigurationReport();

            // When skipping, the report has no items; otherwise it holds a single item whose
            // Description is the text of the negated Skip flag, which in this branch is "True".
            if (SkipDcsAdminConfiguration == false)
            {
                configurationReport.Items.Add(
                    new ConfigurationReportItem
                    {
                        Name = ConfigurationBase.SET_DCSADMIN_PASSWORD,
                        Description = (!SkipDcsAdminConfiguration).ToString()
                    });
            }

            return configurationReport;
        }
    }
}
