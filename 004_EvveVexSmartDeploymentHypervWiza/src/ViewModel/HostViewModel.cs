namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    /// Hyper-V host view model.
    /// </summary>
    public class HostViewModel
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Determines if the object is read only.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Determines if the item is already installed.
        /// </summary>
        public string IsInstalled { get; set; }

        #endregion
    }
}
