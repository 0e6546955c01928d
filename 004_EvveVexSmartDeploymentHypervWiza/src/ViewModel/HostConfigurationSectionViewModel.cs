/*
 * Lets the user choose which Hyper-V hosts the deployment uses, by moving names from a list of
 * available hosts into a sorted target list, and whether MPIO is enabled. SetValues loads both
 * lists and the MPIO flag from the shared Cluster instance. The add and remove commands rebuild
 * TargetHosts, which re-queries the save command. The overrides supply the section's work:
 * ValidateFields gates saving, ValidateSection filters validation results, SaveConfiguration
 * writes hosts and MPIO back, ApplyChanges also stores MPIO in user settings, and SetParameters
 * builds the summary rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    /// <summary>
    /// Host configuration section view model.
    /// </summary>
    public class HostConfigurationSectionViewModel: ConfigurationSectionViewModel
    {
        #region Construction

        /// <summary>
        /// Default constructor.
        /// </summary>
        public HostConfigurationSectionViewModel()
            :base(WizardPage.HostConfigurationWindow, Properties.Resources.HostConfigDisplayName)
        {
            // The HostsSelected and TargetHostsSelected setters call RaiseCanExecuteChanged on the
            // commands created in Initialize, so those commands must exist before either selection
            // is set.
            this.InitializeBase();
            this.Initialize();
        }

        private void Initialize()
        {
            this.HostConfigAddCommand = new RelayCommand(this.HostConfigAdd);
            this.HostConfigRemoveCommand = new RelayCommand(this.HostConfigRemove);
        }

        #endregion

        #region Private Fields

        private HostViewModel[] _hosts;
        private HostViewModel[] _targetHosts;

        private HostViewModel _hostsSelected;
        private HostViewModel _targetHostsSelected;

        private bool _enableMpio;

        #endregion

        #region Public Properties

        public RelayCommand HostConfigAddCommand { get; set; }

        public RelayCommand HostConfigRemoveCommand { get; set; }

        /// <summary>
        /// Gets or sets the hyper-v hosts.
        /// </summary>
        public HostViewModel[] Hosts
        {
            get { return _hosts; }
            set
            {
                if (_hosts != value)
                {
                    _hosts = value;
                    RaisePropertyChanged(nameof(Hosts));
                }
            }
        }

        /// <summary>
        /// Gets or sets the target hosts.
        /// </summary>
        public HostViewModel[] TargetHosts
        {
            get { return _targetHosts; }
            set
            {
                if (_targetHosts != value)
                {
                    _targetHosts = value;
                    RaisePropertyChanged(nameof(TargetHosts));
                    // Saving is allowed only while TargetHosts is non-empty (see ValidateFields),
                    // so each new target array re-queries the save command.
                    SaveConfigSectionCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public HostViewModel HostsSelected
        {
            get { return _hostsSelected; }
            set
            {
                _hostsSelected = value; 
                RaisePropertyChanged("HostsSelected");
                HostConfigAddCommand.RaiseCanExecuteChanged();
            }
        }

        public HostViewModel TargetHostsSelected
        {
            get { return _targetHostsSelected; }
            set
            {
                _targetHostsSelected = value; 
                RaisePropertyChanged("TargetHostsSelected");
                HostConfigRemoveCommand.RaiseCanExecuteChanged();
            }
        }

        public bool EnableMpio
        {
            get { return _enableMpio; }
            set
            {
                if (_enableMpio != value)
                {
                    _enableMpio = value;
                    RaisePropertyChanged(nameof(EnableMpio));
                }
            }
        }

        #endregion

        #region Private Methods

        private void HostConfigRemove(object obj)
        {
            // Hosts are matched by Name, so every target entry with the selected name is removed;
            // for example, targets A, B, C with B selected become A, C.
            if (_targetHostsSelected == null) return;

            var filter = _targetHosts.Where(host => host.Name != _targetHostsSelected.Name);
            TargetHosts = filter.ToArray();
        }

        private void HostConfigAdd(object obj)
        {
            // Rejects an empty selection, read-only entries (hosts shown as installed in the
            // scalability case) and names already in the target list; an empty target list accepts
            // any other host.
            if (_hostsSelected == null || _hostsSelected.IsReadOnly || !_targetHosts.All(host => host.Name != _hostsSelected.Name)) return;
            
            var itemList = _targetHosts.ToList();
            // The added HostViewModel carries only the name, so target entries never have
            // IsReadOnly or the installed text. The list is then re-sorted; for example, adding B
            // to A, C gives A, B, C.
            itemList.Add(new HostViewModel() { Name = _hostsSelected.Name });

            TargetHosts = itemList.OrderBy(h => h.Name).ToArray();
        }

        protected override bool ValidateFields(object obj)
        {
            return _targetHosts != null && _targetHosts.Length > 0;
        }

        protected override IEnumerable<ValidationResult> ValidateSection(IHypervGuestOsConfiguration config)
        {
            string[] tags = { "Hypervisors", "AvailableStorage" };
            // Only validation results named Hypervisors or AvailableStorage belong to this
            // section; all other results are dropped.
            return config.Validate().Where(r => tags.Contains(r.Name));
        }

        protected override void ApplyChanges()
        {
            base.ApplyChanges();

            // Persists the MPIO choice in user settings after the base class has applied its
            // changes.
            Properties.Settings.Default.EnableMpio = _enableMpio;
            Properties.Settings.Default.Save();
        }

        protected override void SaveConfiguration(IHypervGuestOsConfiguration config)
        {
            // Each target name is turned back into the cluster's available host whose Id equals it
            // ignoring case, keeping the sorted order of the target list.
            var hypervisors = _targetHosts
                .Select(host => Cluster.GetInstance().AvailableHosts?.First(h => h.Id.Equals(host.Name, StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            config.Hypervisors = hypervisors;
            config.EnableMpio = _enableMpio;
        }

        protected override void SetValues()
        {
            // Available hosts are editable and carry an empty installed text. In the scalability
            // scenario, hosts from the discovered configuration are appended as read-only with the
            // installed suffix, and then both groups are sorted together by name.
            List<HostViewModel> hosts = Cluster.GetInstance().AvailableHosts?.Select(hypervisor => new HostViewModel() {Name = hypervisor.Id, IsReadOnly = false, IsInstalled = string.Empty}).ToList();

            if (hosts == null) hosts = new List<HostViewModel>();

            if (IsScalability)
            {
                var installedHosts = ((HypervGuestOsScalabilityConfiguration) Cluster.GetInstance().Configuration)
                            .DiscoveredConfiguration.Hypervisors?.Select(hypervisor => new HostViewModel() { Name = hypervisor.Id, IsReadOnly = true, IsInstalled = " [Installed]"}).ToList();

                if (installedHosts != null)
                    hosts.AddRange(installedHosts);
            }

            // Fields are assigned directly, so no property change or command notifications are
            // raised here.
            _hosts = hosts.OrderBy(h => h.Name).ToArray();

            _targetHosts = ((IGuestOsConfiguration<HypervXmlConfigurationTemplate>)Cluster.GetInstance().Configuration).Hypervisors.Cast<HypervHostConfiguration>()
                .Select(hypervisor => new HostViewModel() { Name = hypervisor.Id })
                .OrderBy(h => h.Name)
                .ToArray();

            _enableMpio = Cluster.GetInstance().Configuration.EnableMpio;
            
        }

        protected override void SetParameters()
        {
            IHypervGuestOsConfiguration hypervConfig = Cluster.GetInstance().Configuration;

            // Produces one row per hypervisor, ordered by Name, followed by a single MPIO row; two
            // hypervisors give three parameters.
            this.Parameters = hypervConfig.Hypervisors.OrderBy(h => h.Name)
                .Select(
                    h =>
                        new ConfigParameter(Properties.Resources.HostConfigClusterNode,
                            h.Id))
                .Concat(new[]
                {
                    new ConfigParameter(Properties.Resources.HostConfigEnableMpio, hypervConfig.EnableMpio? Properties.Resources.OptionYes : Properties.Resources.OptionNo)
                })
                .ToArray();
        }
        #endregion
    }
}
