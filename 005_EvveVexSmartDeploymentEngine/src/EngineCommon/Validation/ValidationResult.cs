namespace EvveVex.SmartDeployment.Engine.Common.Validation
{
    /// <summary>
    /// A problem found in a configuration: the name of the value it is about and a message. A
    /// result without a severity is an error; the severities grow from Unknown to Error.
    /// </summary>
    public class ValidationResult
    {
        public enum IssueSeverity
        {
            Unknown,
            Ok,
            Info,
            Message,
            Warning,
            Error
        }

        public ValidationResult(string name, string message)
            : this(name, message, IssueSeverity.Error)
        {
        }

        public ValidationResult(string name, string message, IssueSeverity severity)
        {
            Name = name;
            Message = message;
            Severity = severity;
        }

        public string Name { get; set; }

        public string Message { get; }

        public IssueSeverity Severity { get; }

        public override string ToString() => $"{Severity}: {Name}: {Message}";
    }
}
