namespace EvveVex.SmartDeployment.Telemetry.Common
{
    /// <summary>
    /// One named value of a telemetry event.
    /// </summary>
    public class TmyEventParam
    {
        /// <summary>
        /// The name of the value.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The value: text, a number, a flag or an object whose public properties are written.
        /// </summary>
        public object Value { get; set; }
    }
}
