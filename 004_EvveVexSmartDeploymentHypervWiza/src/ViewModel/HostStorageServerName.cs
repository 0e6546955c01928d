/*
 * Wraps a host configuration with an editable VM name that starts out as the host's computer name.
 */
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    public class HostStorageServerName
    {
        public HypervHostConfiguration Parent { get; }

        public HostStorageServerName(HypervHostConfiguration host)
        {
            Parent = host;
            CustomVmName = host.ComputerName;
        }

        public string CustomVmName { get; set; }
    }
}
