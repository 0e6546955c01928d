namespace EvveVex.SmartDeployment.Templates.Helpers
{
    /// <summary>
    /// Carries current template step names constants
    /// </summary>
    public static class AdditionalServicesStepProperties
    {
        /// <summary>
        /// Step marker used to find the telemetry steps.
        /// </summary>
        public const string TelemetryStepMarker = "Telemetry";
    }
}
