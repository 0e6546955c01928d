namespace EvveVex.SmartDeployment.Templates.Helpers
{
    /// <summary>
    /// Carries current template step names constants
    /// </summary>
    public static class EulaStepProperties
    {
        /// <summary>
        /// Step marker used to find the licence acceptance steps.
        /// </summary>
        public const string EulaStepMarker = "EULA";
    }
}
