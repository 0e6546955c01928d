/*
 * Holds one labelled value in a configuration summary, with commands that copy the value to the
 * clipboard or open the owning section for editing. Only ShowNote and ShowMenu raise change
 * notifications. DisplayName, Value and Note are plain properties, so a change to them after
 * binding does not reach the view.
 */
namespace EvveVex.SmartDeployment.HypervWizard.ViewModel.Template
{
    using EvveVex.SmartDeployment.Clients.Common.WpfHelper;

    public class ConfigParameter : BindableBase
    {
        private bool _showNote;
        private bool _showMenu;
        private readonly ConfigurationSectionViewModel _section;
        public RelayCommand CopyParameterCommand { get; set; }
        public RelayCommand EditParameterCommand { get; set; }
        /// <summary>
        /// Builds a display-only row with an empty note, the note and menu hidden, and no section,
        /// so EditParameter does nothing for it.
        /// </summary>
        public ConfigParameter(string displayName, object value) : this(displayName, value, string.Empty, false, false, null)
        {

        }
        public ConfigParameter(string displayName, object value, string note, bool showNote, bool showMenu, ConfigurationSectionViewModel section) {
            this.CopyParameterCommand = new RelayCommand(this.CopyParameter);
            this.EditParameterCommand = new RelayCommand(this.EditParameter);
            _section = section;
            DisplayName = displayName;
            Value = value;
            Note = note;
            _showNote = showNote;
            _showMenu = showMenu;
        }

        public string DisplayName { get; set; }

        public object Value { get; set; }

        public string Note { get; set; }

        public bool ShowNote
        {
            get { return _showNote; }
            set
            {
                if (_showNote != value)
                {
                    _showNote = value;
                    RaisePropertyChanged(nameof(ShowNote));
                }
            }
        }

        public bool ShowMenu
        {
            get { return _showMenu; }
            set
            {
                if (this._showMenu != value)
                {
                    _showMenu = value;
                    RaisePropertyChanged(nameof(ShowMenu));
                }
            }
        }

        /// <summary>
        /// Copies the value's text form, or an empty string when Value is null, and then hides the
        /// note; the command parameter is ignored.
        /// </summary>
        public void CopyParameter(object parameter)
        {
            System.Windows.Clipboard.SetText(Value?.ToString() ?? string.Empty);
            ShowNote = false;
        }

        /// <summary>
        /// Runs only when a section was supplied: this row's DisplayName becomes the section's
        /// focused element before the section's editor is shown.
        /// </summary>
        public void EditParameter(object parameter) {
            if (_section != null)
            {
                _section.FocusedElement = DisplayName;
                _section.ConfigurationSectionEditShow();
            }
        }
    }
}
