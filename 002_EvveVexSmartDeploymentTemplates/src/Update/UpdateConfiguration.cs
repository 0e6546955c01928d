using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using EvveVex.Executive;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.vCenterPlugin;

namespace EvveVex.SmartDeployment.Templates.Update
{
	public class UpdateConfiguration : InstallerConfiguration<UpdateConfiguration>, IWithValidation, IProductSpecificConfiguration, IInstallerConfiguration, IEulaConfiguration, IDcsAdminConfiguration, ITelemetryConfiguration
	{
		public static readonly Version MinSupportedBuild = new Version(15, 0, 702, 0);
		public static readonly Version MinInstallerBuild = new Version(15, 0, 702, 0);
		public static readonly Version MinTelemetryVersion = new Version(15, 0, 702, 0);
		public static readonly Version MinTmyVersion = new Version(15, 0, 900, 0);
		public static readonly Version MinSSYBuildEnforcingSMMforVasa = new Version(15, 0, 1300, 0);

		public const int DefaultWaitVirtualDisksDelay = 300;

		private readonly VCPUpdateConfiguration _vcpUpdateConfiguration = new VCPUpdateConfiguration();
		private readonly DcsAdminConfiguration _dcsAdminConfiguration = new DcsAdminConfiguration();
		private readonly TelemetryConfiguration _telemetryConfiguration = new TelemetryConfiguration();
		private static readonly string[] _uiProcesses = {"DcsConsole.exe", "DcsSupportBundle.exe", "DcsDeduplication.exe", "DcsPerfmonConsole.exe", "DcsVdiConsole.exe"};
		private string _eulaFilePath;

		public static string[] UserInterfaceProcesses { get { return _uiProcesses; } }

		public UpdateConfiguration()
		{
			InstallerPath = SSVHelper.DefaultPath;
			WaitVirtualDisksDelay = DefaultWaitVirtualDisksDelay;
		}

		public string ProductType { get; set; }

		public bool IgnoreProductType { get; set; }

		public IReadOnlyDictionary<long, Version> ProductBuildTable => new ReadOnlyDictionary<long, Version>(new Dictionary<long, Version>
		{
			{635479094219498548, new Version(15, 0, 100, 2192)},
		});

		public StorableConnectionData InitialServer { get; set; }

		public IReadOnlyList<StorableServerData> Servers { get; internal set; }

		public Version ServerGroupVersion { get; internal set; }

		public StorableServerData CurrentServer { get; internal set; }

		public string ServerGroupAlias { get; set; }

		public string SkippedServers { get; set; }

		/// <summary>
		/// Gets/sets the version of the EvveVexInstaller.msi / Universal .exe
		/// </summary>
		public Version InstallerBuild { get; set; }

		public bool ConnectivitySucceeded { get; set; }


		public string VCPInstallerPath { get => _vcpUpdateConfiguration.InstallerPath; set => _vcpUpdateConfiguration.InstallerPath = value; }

		public Version VCPInstallerVersion { get => _vcpUpdateConfiguration.InstallerVersion; set => _vcpUpdateConfiguration.InstallerVersion = value; }

		public UpdateVCPServerConfiguration[] UpdateVCPServersMapping { get => _vcpUpdateConfiguration.UpdateVCPServersMapping; set => _vcpUpdateConfiguration.UpdateVCPServersMapping = value; }

		public VCPUpdateConfiguration VCPUpdateConfiguration => _vcpUpdateConfiguration;
		public string DcsAdminPassword
		{
			get => _dcsAdminConfiguration.DcsAdminPassword;
			set => _dcsAdminConfiguration.DcsAdminPassword = value;
		}

		public bool SkipDcsAdminConfiguration
		{
			get => _dcsAdminConfiguration.SkipDcsAdminConfiguration;
			set => _dcsAdminConfiguration.SkipDcsAdminConfiguration = value;
		}

		public bool CanSkipDcsAdminConfiguration {
			get => _dcsAdminConfiguration.CanSkipDcsAdminConfiguration; 
			set => _dcsAdminConfiguration.CanSkipDcsAdminConfiguration = value; 
		}
		public string EulaFilePath
		{
			get => _eulaFilePath;
			set {
				_eulaFilePath = value;
				if (File.Exists(_eulaFilePath))
				{
					Eula = File.ReadAllText(_eulaFilePath);
				}
			}
		}
		public string TmyDataSourceFilePath
		{
			get => _telemetryConfiguration.TmyDataSourceFilePath;
			set => _telemetryConfiguration.TmyDataSourceFilePath = value;
		}
		public string TmyDataDestinationFilePath
		{
			get => _telemetryConfiguration.TmyDataDestinationFilePath;
			set => _telemetryConfiguration.TmyDataDestinationFilePath = value;
		}

		public bool UploadTmyData
		{
			get => _telemetryConfiguration.UploadTmyData;
			set => _telemetryConfiguration.UploadTmyData = value;
		}

		public int WaitHostsDelay { get; set; }

		public int WaitVirtualDisksDelay { get; set; }
        
		public override void Store(StringBuilder storage)
		{
			base.Store(storage);
			_vcpUpdateConfiguration.Store(storage);
			
			_dcsAdminConfiguration.Store(storage);
			StoreString(storage, nameof(EulaFilePath), EulaFilePath);
			if (InitialServer != null)
			{
				StoreObject(storage, nameof(InitialServer), InitialServer);
			}
			StoreString(storage, nameof(ProductType), ProductType);
			StoreValue(storage, nameof(IgnoreProductType), IgnoreProductType);
			StoreValue(storage, nameof(ConnectivitySucceeded), ConnectivitySucceeded);

			if (Servers != null)
			{
				StoreObjectArray(storage, nameof(Servers), Servers.ToArray());
			}
			if (ServerGroupVersion != null)
			{
				StoreString(storage, nameof(ServerGroupVersion), ServerGroupVersion.ToString());
			}
			if (CurrentServer != null)
			{
				StoreObject(storage, nameof(CurrentServer), CurrentServer);
			}
			StoreString(storage, nameof(InstallerPath), InstallerPath);

			StoreString(storage, nameof(ServerGroupAlias), ServerGroupAlias);
			StoreString(storage, nameof(SkippedServers), SkippedServers);
			if (InstallerBuild != null)
			{
				StoreString(storage, nameof(InstallerBuild), InstallerBuild.ToString());
			}

			StoreValue(storage, nameof(WaitHostsDelay), WaitHostsDelay);
			StoreValue(storage, nameof(WaitVirtualDisksDelay), WaitVirtualDisksDelay);

			_telemetryConfiguration.Store(storage);
		}

		public override bool Restore(string name, string value)
		{
			if (base.Restore(name, value))
			{
				return true;
			}
			if (_vcpUpdateConfiguration.Restore(name, value))
			{
				return true;
			}
			if (_dcsAdminConfiguration.Restore(name, value))
			{
				return true;
			}
			if (_telemetryConfiguration.Restore(name, value))
			{
				return true;
			}
			switch (name)
			{
				case nameof(InitialServer):
					InitialServer = RestoreObject<StorableConnectionData>(value);
					break;
				case nameof(ProductType):
					ProductType = RestoreString(value);
					break;
				case nameof(IgnoreProductType):
					IgnoreProductType = RestoreValue<bool>(value);
					break;
				case nameof(ConnectivitySucceeded):
					ConnectivitySucceeded = RestoreValue<bool>(value);
					break;
				case nameof(Servers):
					Servers = RestoreObjectArray<StorableServerData>(value);
					break;
				case nameof(ServerGroupVersion):
					ServerGroupVersion = Version.Parse(RestoreString(value));
					break;
				case nameof(CurrentServer):
					CurrentServer = RestoreObject<StorableServerData>(value);
					break;
				case nameof(InstallerPath):
					InstallerPath = RestoreString(value);
					break;
				case nameof(ServerGroupAlias):
					ServerGroupAlias = RestoreString(value);
					break;
				case nameof(SkippedServers):
					SkippedServers = RestoreString(value);
					break;
				case nameof(InstallerBuild):
					InstallerBuild = Version.Parse(RestoreString(value));
					break;
				case nameof(EulaFilePath):
					EulaFilePath = RestoreString(value);
					break;
				case nameof(WaitHostsDelay):
					WaitHostsDelay = RestoreValue<int>(value);
					break;
				case nameof(WaitVirtualDisksDelay):
					WaitVirtualDisksDelay = RestoreValue<int>(value);
					break;
				default:
					return false;
			}
			return true;
		}

		public override IEnumerable<ValidationResult> Validate()
		{
			foreach (var validationResult in base.Validate())
			{
				yield return validationResult;
			}
			foreach (var validationResult in _dcsAdminConfiguration.Validate())
			{
				yield return validationResult;
			}
			foreach (var validationResult in _telemetryConfiguration.Validate())
			{
				yield return validationResult;
			}
			foreach (var validationResult in StorableConnectionData.Validate(InitialServer, nameof(InitialServer), false))
			{
				yield return validationResult;
			}
		}

		public override ConfigurationReport GetSummary(string summaryName)
		{
			var summary = new ConfigurationReport();

			summary.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.SERVERGROUP, Description = ServerGroupAlias });
			summary.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.EVVEVEX_INSTALLER, Description = InstallerPath });
			summary.Items.AddRange(_dcsAdminConfiguration.GetSummary(summaryName).Items);
			if (!string.IsNullOrWhiteSpace(SkippedServers))
			{
				summary.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.SKIPPED_EVVEVEX_SERVERS, Description = SkippedServers });
			}
			if (UpdateVCPServersMapping != null && UpdateVCPServersMapping?.Count() > 0)
			{
				summary.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.VCENTERPLUGIN_HOST_NAMES, Description = UpdateVCPServersMapping == null ? "" : string.Join(", ", UpdateVCPServersMapping.Select(x => x.Hostname).ToArray()) });
			}
			return summary;
		}
	}
	[CompilerGenerated]
	[DebuggerNonUserCode]
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
	internal class UpdateResources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		internal UpdateResources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					resourceMan = new ResourceManager("EvveVex.SmartDeployment.Templates.Update.UpdateResources", typeof(UpdateResources).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static string ExcludedServerByProductType => ResourceManager.GetString("ExcludedServerByProductType", resourceCulture);

		internal static string MissingHotfixesMessage => ResourceManager.GetString("MissingHotfixesMessage", resourceCulture);

		internal static string NoServerByProductType => ResourceManager.GetString("NoServerByProductType", resourceCulture);

		internal static string UpdateAvailable => ResourceManager.GetString("UpdateAvailable", resourceCulture);

		internal static string UpdateNotAvailable => ResourceManager.GetString("UpdateNotAvailable", resourceCulture);

		internal static string UpdateNotSupported => ResourceManager.GetString("UpdateNotSupported", resourceCulture);

		internal static string UpdateServiceStatusStartPending => ResourceManager.GetString("UpdateServiceStatusStartPending", resourceCulture);

		internal static string UpdateInvalidBuild => ResourceManager.GetString("UpdateInvalidBuild", resourceCulture);

		internal static string UpdateInvalidRange => ResourceManager.GetString("UpdateInvalidRange", resourceCulture);

		internal static string UpdateBackupFolderFailed => ResourceManager.GetString("UpdateBackupFolderFailed", resourceCulture);

		internal static string UpdateDefaultBackupFolderAllServers => ResourceManager.GetString("UpdateDefaultBackupFolderAllServers", resourceCulture);

		internal static string UpdateExtendedErrorInCheckDll => ResourceManager.GetString("UpdateExtendedErrorInCheckDll", resourceCulture);

		internal static string UpdateDefaultBackupFolderSomeServers => ResourceManager.GetString("UpdateDefaultBackupFolderSomeServers", resourceCulture);

		internal static string UpdatePoolSpaceFailed => ResourceManager.GetString("UpdatePoolSpaceFailed", resourceCulture);

		internal static string UpdateUserRoleFailed => ResourceManager.GetString("UpdateUserRoleFailed", resourceCulture);

		internal static string PerfMonAgentTitle => ResourceManager.GetString("PerfMonAgentTitle", resourceCulture);

		internal static string UpdateClientConnectionFailed => ResourceManager.GetString("UpdateClientConnectionFailed", resourceCulture);

		internal static string UpdatePowerShellCmdletOpenedFailed => ResourceManager.GetString("UpdatePowerShellCmdletOpenedFailed", resourceCulture);

		internal static string UpdateReplicationFailed => ResourceManager.GetString("UpdateReplicationFailed", resourceCulture);

		internal static string UpdateSingleReplicationFailed => ResourceManager.GetString("UpdateSingleReplicationFailed", resourceCulture);

		internal static string UpdateServiceStartFailed => ResourceManager.GetString("UpdateServiceStartFailed", resourceCulture);

		internal static string UpdateInstallerServiceFailed => ResourceManager.GetString("UpdateInstallerServiceFailed", resourceCulture);

		internal static string UpdateAppOpenedFailed => ResourceManager.GetString("UpdateAppOpenedFailed", resourceCulture);

		internal static string UpdateDiskOnlineFailed => ResourceManager.GetString("UpdateDiskOnlineFailed", resourceCulture);
	}
}
