namespace EvveVex.SmartDeployment.Templates.Settings
{
    /// <summary>
    /// Names of settings passed in through launch arguments.
    /// </summary>
    public static class WellKnownTemplateSettings
    {
        /// <summary>
        /// Name of the configuration element defining whether SANsymphony VASA Provider uses
        /// default port (66) or custom one. The setting value is really integer and is not used
        /// while 'IsSMP' element has value of 'false'.
        /// </summary>
        public const string VasaProviderPort = "VasaProviderPort";
    }
}
