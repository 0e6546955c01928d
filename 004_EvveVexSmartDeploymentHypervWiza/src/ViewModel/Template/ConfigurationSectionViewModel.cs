/*
 * Abstract base for a configuration section that is edited in a wizard dialog. The edit command
 * clones the cluster configuration, lets the subclass load its fields, records a telemetry
 * snapshot and shows the dialog. The save command writes the fields into the clone and validates
 * it. On success it writes them into the live configuration, refreshes parameters and validation
 * results for every section in the shared section list, closes the dialog and logs a telemetry
 * diff. Subclasses supply validation, saving and loading of values and parameters through four
 * abstract methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Extensions;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.Telemetry.Common;
using EvveVex.SmartDeployment.Telemetry.Common.Clients;
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel.Template
{
	public abstract class ConfigurationSectionViewModel : BindableBase
	{
		/// <summary>
		/// Working copy used only while the dialog is open; it stays null until
		/// ConfigurationSectionEditShow has run.
		/// </summary>
		private IHypervGuestOsConfiguration _configuration;

		private string _displayName;

		private bool _canEditVmResources;

		private ConfigParameter[] _parameters;

		private ConfigValidationResult[] _validationResults;

		private readonly WizardPage _wizardPage;

		private ConfigurationSectionViewModel _configurationSectionViewModelItem;
		/// <summary>
		/// Telemetry parameters captured when the dialog opens, compared against the new values
		/// after a save.
		/// </summary>
		private TmyEventParam[] CurrentConfig;

		public IDialogService MainDialogService { get; set; }

		public IMessageBoxService MainMessageBoxService { get; set; }

		public IMessageBoxService MessageBoxService { get; set; }

		public RelayCommand OpenConfigSectionCommand { get; set; }

		public RelayCommand SaveConfigSectionCommand { get; set; }

		public System.Action CloseAction { get; set; }

		public ConfigurationSectionViewModel ConfigurationSectionViewModelItem
		{
			get { return _configurationSectionViewModelItem; }
			set
			{
				_configurationSectionViewModelItem = value;

				RaisePropertyChanged(nameof(ConfigurationSectionViewModelItem));
			}
		}

		protected ConfigurationSectionViewModel(WizardPage wizardPage, string displayName)
		{
			_wizardPage = wizardPage;
			_displayName = displayName;

			OpenConfigSectionCommand = new RelayCommand(ConfigurationSectionEdit);
			// The save command can run only when ValidateFields allows it; the base version always
			// does.
			SaveConfigSectionCommand = new RelayCommand(ConfigurationSectionSave, ValidateFields);
		}

		public string DisplayName
		{
			get
			{
				return _displayName;
			}
			set
			{
				if (_displayName != value)
				{
					_displayName = value;

					RaisePropertyChanged(nameof(DisplayName));
				}
			}
		}

		public string FocusedElement { get; set; }

		/// <summary>
		/// Read from the cluster singleton on every access, with no change notice of its own.
		/// </summary>
		public bool IsScalability => Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.Scalability;

		public bool CanEditScalabilityVmResources => !IsScalability && CanEditVmResources;

		public bool CanEditVmResources
		{
			get
			{
				return _canEditVmResources;
			}
			set
			{
				// CanEditScalabilityVmResources depends on this flag, so both notices are raised.
				if (_canEditVmResources != value)
				{
					_canEditVmResources = value;

					RaisePropertyChanged(nameof(CanEditVmResources));
					RaisePropertyChanged(nameof(CanEditScalabilityVmResources));
				}
			}
		}

		protected abstract IEnumerable<Engine.Common.Validation.ValidationResult> ValidateSection(IHypervGuestOsConfiguration config);

		protected abstract void SaveConfiguration(IHypervGuestOsConfiguration config);

		protected abstract void SetValues();

		protected abstract void SetParameters();

		public ConfigParameter[] Parameters
		{
			get
			{
				return _parameters;
			}
			set
			{
				if (_parameters != value)
				{
					_parameters = value;

					RaisePropertyChanged(nameof(Parameters));
				}
			}
		}

		public ConfigValidationResult[] ValidationResults
		{
			get
			{
				return _validationResults;
			}
			set
			{
				if (_validationResults != value)
				{
					_validationResults = value;

					RaisePropertyChanged(nameof(ValidationResults));
				}
			}
		}

		public void ConfigurationSectionEdit(object parameter)
		{
			FocusedElement = string.Empty;
			ConfigurationSectionEditShow();
		}

		public void ConfigurationSectionEditShow()
		{

			// Edits go into a clone, so the live configuration changes only in ApplyChanges after
			// validation passes.
			_configuration = (IHypervGuestOsConfiguration)Cluster.GetInstance().CloneConfiguration();
			// Sets the backing field directly, so the property setter and its notices are skipped.
			_canEditVmResources = Cluster.GetInstance().TemplateCtrl.CanEditVmResources();
			SetValues();

			// Union removes duplicate entries across the VM, host and network parameter sets.
			CurrentConfig = MainViewModel.GetVmParamsForTmy().Union(MainViewModel.GetHostsParamForTmy())
				.Union(MainViewModel.GetNetsParamForTmy()).ToArray();

			MainDialogService.ShowDialog(_wizardPage, this);
		}

		/// <summary>
		/// Calls SetValues again when the section window is closing.
		/// </summary>
		public void SectionConfigurationWindow_Closing(object sender, CancelEventArgs e)
		{
			SetValues();
		}

		protected virtual bool ValidateFields(object obj)
		{
			return true;
		}

		protected virtual bool ValidateSectionAdditional()
		{
			return true;
		}

		/// <summary>
		/// Runs the subclass's extra check first, then writes the fields into the clone, then
		/// validates the clone. Only Error results block the save, and the first one is shown. Any
		/// exception is shown with its message and stack trace, and the method returns false.
		/// </summary>
		private bool ValidateValues()
		{
			try
			{
				if (!ValidateSectionAdditional())
				{
					return false;
				}

				SaveConfiguration(_configuration);

				var validationResults = ValidateSection(_configuration).ToArray();
				if (validationResults.Any(r => r.Severity == Engine.Common.Validation.ValidationResult.IssueSeverity.Error))
				{
					var firstValidationError = validationResults.First(r => r.Severity == Engine.Common.Validation.ValidationResult.IssueSeverity.Error);

					MessageBoxService.Show(
						firstValidationError.Message,
						DisplayName,
						MessageBoxButton.OK,
						MessageBoxImage.Error);

					return false;
				}
			}
			catch (Exception e)
			{
				MessageBoxService.Show(string.Format(Resources.ConfigUnhandledException, e.Message, Environment.NewLine, e.StackTrace),
					DisplayName,
					MessageBoxButton.OK, MessageBoxImage.Error);

				return false;
			}

			return true;
		}

		/// <summary>
		/// Checks each registered section against the live configuration. Results are sorted from
		/// the highest severity value down.
		/// </summary>
		public static void ValidateSections()
		{
			foreach (var section in DeploymentConfigurationSectionViewModel.SectionsViewModel)
			{
				var results = section.ValidateSection(Cluster.GetInstance().Configuration)
					.Select(item => new ConfigValidationResult
					{
						Severity = item.Severity,
						Message = item.Message
					})
					.OrderByDescending(v => (int) v.Severity)
					.ToList();

				section.ValidationResults = results.ToArray();
			}
		}

		public static void SetParametersSections()
		{
			foreach (var section in DeploymentConfigurationSectionViewModel.SectionsViewModel)
			{
				section.SetParameters();
			}
		}

		protected void InitializeBase()
		{
			SetValues();
			SetParameters();
			Validate();
		}

		/// <summary>
		/// Returns true only when there are no results at all, so a warning also makes it false.
		/// </summary>
		protected virtual bool Validate()
		{
			var results = ValidateSection(Cluster.GetInstance().Configuration)
				.Select(item => new ConfigValidationResult
				{
					Severity = item.Severity,
					Message = item.Message
				})
				.OrderByDescending(v => (int) v.Severity)
				.ToList();
			
			ValidationResults = results.ToArray();

			return results.Count == 0;
		}

		/// <summary>
		/// ApplyChanges runs before SetParameters and ValidateSections, so both work on the
		/// committed configuration. Telemetry is written after the dialog is closed.
		/// </summary>
		protected virtual void ConfigurationSectionSave(object obj)
		{
			if (ValidateValues())
			{
				ApplyChanges();
				SetParameters();
				ValidateSections();
				CloseAction.Invoke();
				UpdateTmyLog();
			}
		}

		/// <summary>
		/// Only the VM, host and network pages are logged; any other page returns without writing
		/// telemetry. The "Section" entry comes first, followed by that page's current parameters.
		/// </summary>
		private void UpdateTmyLog()
		{
			var customParams = new[]
			{
				new TmyEventParam{Name = "Section", Value = _wizardPage.ToString()}
			};
			TmyEventParam[] updatedConfig;
			switch (_wizardPage)
			{
				case WizardPage.VmConfigurationWindow:
					updatedConfig = customParams.Union(MainViewModel.GetVmParamsForTmy()).ToArray();
					break;
				case WizardPage.HostConfigurationWindow:
					updatedConfig = customParams.Union(MainViewModel.GetHostsParamForTmy()).ToArray();
					break;
				case WizardPage.NetworkConfigurationWindow:
					updatedConfig = customParams.Union(MainViewModel.GetNetsParamForTmy()).ToArray();
					break;
				default:
					return;
			}
			
			Tools.WriteTelemetryLog("Section edited", MainViewModel.CompareSectionParams(updatedConfig, CurrentConfig));
		}

		protected virtual void ApplyChanges()
		{
			SaveConfiguration(Cluster.GetInstance().Configuration);
		}
	}
}
