/*
 * Edits the guest VM settings of the cluster configuration: CPU count, RAM, disk size, time zone,
 * language pack, passwords, automatic pool creation and per-host VM names. SetValues copies the
 * shared Cluster configuration into backing fields, converting RAM from MB into units of 1024 MB
 * and disk from bytes into units of 1024³ bytes. SaveConfiguration converts these back and writes
 * them to a configuration, and ApplyChanges stores the sizing and pool choices in user settings.
 * SetParameters builds the read-only summary rows, and ValidateSection limits configuration
 * validation to the fields this section owns.
 */
namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security;
    using EvveVex.SmartDeployment.Engine.Common.Helpers;
    using EvveVex.SmartDeployment.HypervWizard.Model;
    using EvveVex.SmartDeployment.HypervWizard.Properties;
    using EvveVex.SmartDeployment.HypervWizard.ViewModel.Template;
    using EvveVex.SmartDeployment.Templates.GuestOs;
    using static EvveVex.SmartDeployment.Engine.Common.Validation.ValidationResult;

    public class VmConfigurationSectionViewModel : ConfigurationSectionViewModel
    {
        private int _cpuCount;
        private int _ramSize;
        private ulong _diskSize;
        private TimeZoneInfo _timeZone;
        private LanguagePack _selectedLanguagePack;
        private SecureString _vmPassword;
        private SecureString _dcsAdminPassword;
        private readonly SecureString _generatedPassword;
        private readonly SecureString _generatedDcsAdminPassword;
        private HostStorageServerName[] _hosts;
        private bool _autoCreatePool;
        private string _vmPasswordText;
        public string _dcsAdminPasswordText;

        public List<LanguagePack> SupportedLanguagePacks { get; } = LanguagePack.SupportedPacks;


        public VmConfigurationSectionViewModel() : base(WizardPage.VmConfigurationWindow, Resources.VmConfigDisplayName)
        {
            // In the Workshop scenario with a human at the UI, each generated password is an
            // independent copy of the configuration's current administrator password. In every
            // other case it is null. Both generated fields come from that same source.
            this._generatedPassword =
                Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.Workshop &&
                App.IsHumanInteractiveMode
                    ? Cluster.GetInstance().Configuration.AdministratorPassword.Copy()
                    : null;
            this._generatedDcsAdminPassword =
                Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.Workshop &&
                App.IsHumanInteractiveMode
                    ? Cluster.GetInstance().Configuration.AdministratorPassword.Copy()
                    : null;
            this.InitializeBase();
        }

        public HostStorageServerName[] Hosts => _hosts;

        public int CpuCount
        {
            get { return _cpuCount; }
            set
            {
                _cpuCount = value; RaisePropertyChanged(nameof(CpuCount));
            }
        }

        public int RamSize
        {
            get { return _ramSize; }
            set
            {
                _ramSize = value;
                RaisePropertyChanged(nameof(RamSize));
            }
        }

        public ulong DiskSize
        {
            get { return _diskSize; }
            set
            {
                _diskSize = value; RaisePropertyChanged(nameof(DiskSize));
            }
        }

        public TimeZoneInfo TimeZone
        {
            get { return _timeZone; }
            set
            {
                if (!Equals(_timeZone, value))
                {
                    _timeZone = value;
                    RaisePropertyChanged(nameof(TimeZone));
                }
            }
        }

        /// <summary>
        /// Get and set go through the pack's Description. A description that matches no supported
        /// pack clears the selection, and the getter then returns null.
        /// </summary>
        public string SelectedLanguage
        {
            get => _selectedLanguagePack?.Description;
            set
            {
                string description = value;
                _selectedLanguagePack = SupportedLanguagePacks.FirstOrDefault(x => x.Description == description);
                RaisePropertyChanged(nameof(SelectedLanguage));
            }
        }

        public string VmPasswordText
        {
            get { return _vmPasswordText; }
            set
            {
                _vmPasswordText = value;
                RaisePropertyChanged(nameof(VmPasswordText));
            }
        }

        public string DcsAdminPasswordText
        {
            get { return _dcsAdminPasswordText; }
            set
            {
                _dcsAdminPasswordText = value;
                RaisePropertyChanged(nameof(DcsAdminPasswordText));
            }
        }

        /// <summary>
        /// Besides notifying, this re-raises CanExecuteChanged on the save command, so controls
        /// bound to it check again whether saving is allowed after the password changes.
        /// </summary>
        public SecureString VmPassword
        {
            get { return _vmPassword; }
            set
            {
                _vmPassword = value;
                RaisePropertyChanged(nameof(VmPassword));
                SaveConfigSectionCommand.RaiseCanExecuteChanged();
            }
        }

        public SecureString DcsAdminPassword
        {
            get { return _dcsAdminPassword; }
            set
            {
                _dcsAdminPassword = value;
                RaisePropertyChanged(nameof(DcsAdminPassword));
                SaveConfigSectionCommand.RaiseCanExecuteChanged();
            }
        }

        public bool AutoCreatePool
        {
            set
            {
                if (this._autoCreatePool != value)
                {
                    this._autoCreatePool = value;
                    this.RaisePropertyChanged(nameof(this.AutoCreatePool));
                }
            }

            get => this._autoCreatePool;
        }

        /// <summary>
        /// Returns true only when both the VM password and the DCS admin password are non-null and
        /// non-empty; the plain-text properties play no part.
        /// </summary>
        protected override bool ValidateFields(object obj)
        {
            return this._vmPassword != null && this._vmPassword.Length > 0 &&
                   this._dcsAdminPassword != null && this._dcsAdminPassword.Length > 0;
        }

        /// <summary>
        /// Runs the full configuration validation and keeps only the results whose Name is one of
        /// these tags, so issues that belong to other sections are dropped. The literal
        /// "ComputerName" matches the hypervisor property that SaveConfiguration sets from each
        /// host's CustomVmName.
        /// </summary>
        protected override IEnumerable<EvveVex.SmartDeployment.Engine.Common.Validation.ValidationResult> ValidateSection(IHypervGuestOsConfiguration config)
        {
            var tags = new[]
            {
                nameof(config.CpuCount),
                nameof(config.RamSizeMb),
                nameof(config.DiskMaxSizeBytes),
                nameof(config.TimeZoneId),
                nameof(config.LanguagePackTag),
                nameof(config.AdministratorPassword),
                nameof(config.DcsAdminPassword),
                "ComputerName",
            };
            return config.Validate().Where(r => tags.Contains(r.Name));
        }

        protected override void ApplyChanges()
        {
            // Calls the base first, then stores CPU, RAM, disk and pool choices in user settings,
            // in the same units this section edits, and saves them. Time zone, language and
            // passwords are not stored here.
            base.ApplyChanges();

            Settings.Default.CpuCount = _cpuCount;
            Settings.Default.RamSize = _ramSize;
            Settings.Default.DiskSize = _diskSize;
            Settings.Default.AutoCreatePool = _autoCreatePool;
            Settings.Default.Save();
        }

        protected override void SaveConfiguration(IHypervGuestOsConfiguration config)
        {
            config.CpuCount = _cpuCount;
            // RAM is edited in units of 1024 MB, so a value of 8 becomes 8192 MB.
            config.RamSizeMb = _ramSize * 1024;
            // Disk is edited in units of 1024³ bytes and multiplied as ulong, so a value of 100
            // becomes 107,374,182,400 bytes.
            config.DiskMaxSizeBytes = _diskSize * 1024 * 1024 * 1024;
            config.TimeZoneId = _timeZone?.Id;
            config.LanguagePackTag = _selectedLanguagePack?.LanguageTag;
            // The administrator name comes from the selected pack, or from the settings default
            // when no pack is selected or the pack's name is null.
            config.AdministratorName = _selectedLanguagePack?.AdminAccountName ?? Settings.Default.AdministratorName;
            config.AdministratorPassword = _vmPassword;
            config.DcsAdminPassword = _dcsAdminPassword;
            config.AutoCreatePool = _autoCreatePool;
            // Each host's VM name goes to the hypervisor whose Id equals the host's Parent Id, and
            // Single throws unless exactly one hypervisor matches. An empty host array means the
            // loop does nothing.
            foreach (var host in _hosts)
            {
                config.Hypervisors.Single(h => h.Id.Equals(host.Parent.Id)).ComputerName =
                    host.CustomVmName;
            }
        }

        protected override void SetValues()
        {
            // Writes the backing fields directly, so no PropertyChanged or CanExecuteChanged is
            // raised here.
            _cpuCount = Cluster.GetInstance().Configuration.CpuCount;
            // Integer division truncates, so 6000 MB becomes 5.
            _ramSize = Cluster.GetInstance().Configuration.RamSizeMb / 1024;
            // Disk truncates the same way: 100,000,000,000 bytes / 1024³ gives 93.
            _diskSize = Cluster.GetInstance().Configuration.DiskMaxSizeBytes / 1024 / 1024 / 1024;
            // Matches the Id exactly and case-sensitively; when nothing matches, the time zone
            // stays null.
            _timeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(tz =>
                tz.Id.Equals(Cluster.GetInstance().Configuration.TimeZoneId));
            string languageTag = Cluster.GetInstance().Configuration.LanguagePackTag;
            // A null tag falls back to the settings default. A tag that matches no supported pack
            // leaves the selection null.
            languageTag = languageTag ?? Settings.Default.LanguagePackTag;
            _selectedLanguagePack = SupportedLanguagePacks.FirstOrDefault(x => x.LanguageTag == languageTag);

            _vmPassword = Cluster.GetInstance().Configuration.AdministratorPassword;
            _dcsAdminPassword = Cluster.GetInstance().Configuration.DcsAdminPassword;
            _autoCreatePool = Cluster.GetInstance().Configuration.AutoCreatePool;
            // Hosts are sorted by Name and wrapped for editing. A null Hypervisors list gives an
            // empty array, so later loops over the hosts run zero times.
            _hosts = Cluster.GetInstance().Configuration.Hypervisors?.Cast<HypervHostConfiguration>().OrderBy(h => h.Name).Select(h => new HostStorageServerName(h)).ToArray() ?? new HostStorageServerName[0];
        }

        protected override void SetParameters()
        {
            // Besides building the rows, this writes the resolved language tag and administrator
            // name back into the shared configuration.
            IHypervGuestOsConfiguration configuration = Cluster.GetInstance().Configuration;

            // Matches here are case-insensitive; when nothing matches, the row shows the not-set
            // text.
            var timeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(tz => tz.Id.Equals(Cluster.GetInstance().Configuration.TimeZoneId, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? Resources.ConfigParamNotSet;
            var langPackTag = configuration.LanguagePackTag ?? Settings.Default.LanguagePackTag;
            configuration.LanguagePackTag = langPackTag;
            string languagePackDescription = SupportedLanguagePacks.FirstOrDefault(x => x.LanguageTag == langPackTag)?.Description ?? Resources.ConfigParamNotSet;
            configuration.AdministratorName = SupportedLanguagePacks.FirstOrDefault(x => x.LanguageTag == langPackTag)?.AdminAccountName ?? Settings.Default.AdministratorName;

            // Adds one row per hypervisor, ordered by name, labelled with the formatted host name
            // and showing its ComputerName.
            IEnumerable<ConfigParameter> guestVms = Cluster.GetInstance().Configuration.Hypervisors.Cast<HypervisorConfiguration>().OrderBy(h => h.Name).Select(h => new ConfigParameter(string.Format(Resources.VmConfigParamVmName, h.Name), h.ComputerName));
            // The six fixed rows come first, then the hypervisor rows. RAM and disk use the same
            // truncating division as SetValues.
            Parameters = new[]
            {
                new ConfigParameter(Resources.VmConfigCpu, configuration.CpuCount),
                new ConfigParameter(Resources.VmConfigRam, configuration.RamSizeMb / 1024),
                new ConfigParameter(Resources.VmConfigDisk, configuration.DiskMaxSizeBytes / 1024 / 1024 / 1024),
                new ConfigParameter(Resources.VmConfigTimeZone, timeZone),
                new ConfigParameter(Resources.VmConfigLanguagePack, languagePackDescription),
                new ConfigParameter(Resources.VmConfigAutoCreatePool, configuration.AutoCreatePool ? Resources.OptionYes : Resources.OptionNo),
            }.Concat(guestVms).ToArray();
        }
    }
}
