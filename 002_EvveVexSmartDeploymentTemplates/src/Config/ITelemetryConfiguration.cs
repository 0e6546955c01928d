/*
 * Validated telemetry settings: the source and destination file paths for the data, and whether it
 * should be uploaded.
 */
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.Config
{
    public interface ITelemetryConfiguration : IWithValidation
    {
        string TmyDataSourceFilePath { get; set; }
        string TmyDataDestinationFilePath { get; set; }
        bool UploadTmyData { get; set; }
    }
}
