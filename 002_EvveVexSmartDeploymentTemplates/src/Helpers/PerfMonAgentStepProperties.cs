namespace EvveVex.SmartDeployment.Templates.Helpers
{
    /// <summary>
    /// Carries current template step names constants
    /// </summary>
    public static class PerfMonAgentStepProperties
    {
        /// <summary>
        /// Step name used for the performance monitoring agent.
        /// </summary>
        public const string Name = "PerfMonAgent";
    }
}
