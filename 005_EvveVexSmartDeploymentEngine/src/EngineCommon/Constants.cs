namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// Names shared by the templates and the program.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The process of the storage server's management console, which must be closed on a
        /// server before the server is updated.
        /// </summary>
        public const string UserInterfaceProcessName = "DcsConsole.exe";

        /// <summary>
        /// The tag naming the component that runs the templates (the unattended wizard sets it).
        /// </summary>
        public static string UI_COMPONENT_NAME { get; set; }
    }
}
