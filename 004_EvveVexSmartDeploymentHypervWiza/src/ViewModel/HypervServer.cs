namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    /// One Hyper-V host, by computer name, with its update status.
    /// </summary>
    public class HypervServer
    {
        /// <summary>
        /// Name of computer.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Update status.
        /// </summary>
        public Common.UpdateStatus UpdateStatus { get; set; }
    }
}
