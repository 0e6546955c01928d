/*
 * Pairs a validation message with its severity and keeps an icon path that matches that severity,
 * for display next to the message. Image can only change through the Severity setter, so each
 * constructor and each later severity change refreshes it.
 */
namespace EvveVex.SmartDeployment.HypervWizard.ViewModel.Template
{
    using EvveVex.SmartDeployment.Engine.Common.Validation;
    using static EvveVex.SmartDeployment.Engine.Common.Validation.ValidationResult;

    public class ConfigValidationResult
    {
        private IssueSeverity _severity;

        public const string ErrorImage = "/Resources/icons-ErrorFilled.png";
        public const string WarningImage = "/Resources/icons-AttentionFilled.png";
        public const string InfoImage = "/Resources/icons-InfoFilled.png";

        /// <summary>
        /// With no arguments the message is null and the severity is Info, so Image is the info
        /// icon.
        /// </summary>
        public ConfigValidationResult() : this(null)
        {
        }

        public ConfigValidationResult(string message) : this(message, IssueSeverity.Info)
        {
        }

        public ConfigValidationResult(string message, IssueSeverity severity)
        {
            Message = message;
            Severity = severity;
        }

        public string Image { get; private set; }
        public string Message { get; set; }

        public IssueSeverity Severity
        {
            get { return _severity; }
            set
            {
                _severity = value;

                Image = ToImagePath(_severity);
            }
        }

        /// <summary>
        /// Error, Warning and Info map to their icons; Ok, Unknown and any other value give an
        /// empty path, meaning no icon.
        /// </summary>
        private static string ToImagePath(IssueSeverity severity)
        {
            switch (severity)
            {
                case IssueSeverity.Error:
                    return ErrorImage;
                case IssueSeverity.Warning:
                    return WarningImage;
                case IssueSeverity.Info:
                    return InfoImage;
                case IssueSeverity.Ok:
                case IssueSeverity.Unknown:
                default:
                    return "";
            }
        }
    }
}
