/*
 * Holds the source and destination paths for telemetry data and a flag asking for upload. All
 * three are persisted after the base entries, keyed through nameof. Validate checks the paths only
 * when upload is requested, so with the flag off any path values pass, blank ones included.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Convenience class that supports telemetry related settings.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TelemetryConfiguration<T>
        : CloneableConfiguration<T>, ITelemetryConfiguration
        where T : Engine.Model.Config.ConfigurationBase, new()
    {
        /// <inheritdoc />
        public string TmyDataSourceFilePath { get; set; }

        /// <inheritdoc />
        public string TmyDataDestinationFilePath { get; set; }

        /// <inheritdoc />
        public bool UploadTmyData { get; set; }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // Base keys are tried first; only the three names below are handled here.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(TmyDataDestinationFilePath):
                    TmyDataDestinationFilePath = RestoreString(value);
                    break;
                case nameof(TmyDataSourceFilePath):
                    TmyDataSourceFilePath = RestoreString(value);
                    break;
                case nameof(UploadTmyData):
                    UploadTmyData = RestoreValue<bool>(value);
                    break;
                // An unknown name returns false with no property changed.
                default:
                    return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            StoreString(
                storage,
                nameof(TmyDataSourceFilePath),
                TmyDataSourceFilePath);

            StoreString(
                storage,
                nameof(TmyDataDestinationFilePath),
                TmyDataDestinationFilePath);

            StoreValue(
                storage,
                nameof(UploadTmyData),
                UploadTmyData);
        }

        /// <inheritdoc />
        public virtual IEnumerable<ValidationResult> Validate()
        {
            // With UploadTmyData true and both paths blank, two invalid-path errors are yielded,
            // one per path. Only blankness is checked, not whether the files exist.
            if (UploadTmyData)
            {
                if (string.IsNullOrWhiteSpace(TmyDataSourceFilePath))
                {
                    yield return new ValidationResult(
                        nameof(TmyDataSourceFilePath),
                        Resources.InvalidPathMessage);
                }

                if (string.IsNullOrWhiteSpace(TmyDataDestinationFilePath))
                {
                    yield return new ValidationResult(
                        nameof(TmyDataDestinationFilePath),
                        Resources.InvalidPathMessage);
                }
            }
        }
    }
    
    /// <inheritdoc cref="ITelemetryConfiguration" />
    public class TelemetryConfiguration
        : TelemetryConfiguration<TelemetryConfiguration>
    {}
}
