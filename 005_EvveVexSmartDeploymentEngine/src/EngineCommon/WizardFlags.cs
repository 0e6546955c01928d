using System;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// Switches of the deployment program that the user sets in its environment before starting it.
    /// </summary>
    public static class WizardFlags
    {
        public const string StrictNetworkValidationVariable = "EVVEVEX_STRICT_NETWORK_VALIDATION";

        /// <summary>
        /// Whether each server must report the same name as the one it was reached by. Off unless the
        /// variable EVVEVEX_STRICT_NETWORK_VALIDATION holds "1", "true", "yes" or "on" (any case).
        /// </summary>
        public static bool StrictNetworkValidationEnabled()
        {
            var value = Environment.GetEnvironmentVariable(StrictNetworkValidationVariable)?.Trim();
            return value != null
                && (value == "1"
                    || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("on", StringComparison.OrdinalIgnoreCase));
        }
    }
}
