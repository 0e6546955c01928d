using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.HostIntegration
{
	/// <summary>
	/// Configuration data for deploying the Host Integration Kit.
	/// </summary>
	public class HostIntegrationConfiguration : InstallerConfiguration<HostIntegrationConfiguration>, IHostIntegrationConfiguration
	{
		#region Constructor
		/// <summary>
		/// Creates a new instance of the <see cref="HostIntegrationConfiguration"/> class.
		/// </summary>
		public HostIntegrationConfiguration()
		{
			Hosts = new List<StorableHostIntegrationData>();
			ServerGroups = new List<StorableRegistrationData>();
			Eula = Resources.AppsEULA;
			SkipServerGroups = new List<StorableHostServerGroupData>();
			RegisteredServerGroups = new List<StorableHostServerGroupData>();
		}
		#endregion
		#region Public properties
		/// <summary>
		/// Name of the installer.
		/// </summary>
		public const string InstallerName = "WindowsIntegrationKit.exe";

		/// <summary>
		/// Minimum ticks of the installer.
		/// </summary>
		public const long MinInstallerTicks = 635587986757084710;

		/// <summary>
		/// Defines the table of kit builds per installer hashes.
		/// </summary>
		public static readonly Dictionary<string, Version> KitBuildTable =
			new Dictionary<string, Version>(4)
			{
				{"F4466CD23467E6E611E0B19AB1122AB9F746F65C", new Version(15, 0, 200, 3073)},
			};

		/// <summary>
		/// Returns a data collection comprising of data used pertaining to host connection.
		/// </summary>
		public List<StorableHostIntegrationData> Hosts
		{
			get;
			private set;
		}

		/// <summary>
		/// List of server groups user decides to skip.
		/// </summary>
		public List<StorableHostServerGroupData> SkipServerGroups
		{
			get;
			private set;
		}

		/// <summary>
		/// List of server groups to be registered after install.
		/// </summary>
		public List<StorableHostServerGroupData> RegisteredServerGroups
		{
			get;
			private set;
		}

		/// <summary>
		/// True if the remote registration is required.
		/// </summary>
		public bool Registration
		{
			get;
			set;
		}

		/// <summary>
		/// Returns a data collection comprising of data used pertaining to server group remote registration.
		/// </summary>
		public List<StorableRegistrationData> ServerGroups
		{
			get;
			private set;
		}

		/// <summary>
		/// Minimum version of the EvveVex Executive (if applicable).
		/// </summary>
		public static readonly Version MinExecutiveBuild = new Version(14, 0, 0, 0);

		/// <summary>
		/// Version of the Host Integration Kit.
		/// </summary>
		public Version InstallerBuild
		{
			get;
			set;
		}

		/// <summary>
		/// Minimum version of the Integration Kit requiring Visual C++ 2015.
		/// </summary>
		public static readonly Version MinKitBuildWithVisualC2015 = new Version(15, 0, 500, 0);

		/// <summary>
		/// True if the kit will be installed without requiring a reboot at boot.
		/// </summary>
		public bool NotWaitUntilBoot
		{
			get;
			set;
		}

		/// <summary>
		/// Time used when rebooting is postponed.
		/// </summary>
		public DateTime? RebootRequestTime
		{
			get;
			set;
		}
		#endregion
		#region Configuration
		/// <summary>
		/// Restore value from the serialised node.
		/// </summary>
		/// <param name="name">Node name.</param>
		/// <param name="value">Value to restore.</param>
		/// <returns>True if restored.</returns>
		public override bool Restore(string name, string value)
		{
			// Names the base class restores take precedence, so a property here sharing such a
			// name is never restored by this switch.
			if (base.Restore(name, value))
			{
				return true;
			}

			switch (name)
			{
				case "SkipServerGroups":
					SkipServerGroups = RestoreObjectArray<StorableHostServerGroupData>(value).ToList();
					break;
				case "RegisteredServerGroups":
					RegisteredServerGroups = RestoreObjectArray<StorableHostServerGroupData>(value).ToList();
					break;
				case "Hosts":
					Hosts = RestoreObjectArray<StorableHostIntegrationData>(value).ToList();
					break;
				case "Registration":
					Registration = RestoreValue<bool>(value);
					break;
				case "ServerGroups":
					ServerGroups = RestoreObjectArray<StorableRegistrationData>(value).ToList();
					break;
				case "RebootRequestTime":
					// Only a stored value reaches this case, because Store writes the node only
					// when RebootRequestTime has a value.
					RebootRequestTime = RestoreValue<DateTime>(value);
					break;
				case "InstallerBuild":
					// Version.Parse throws on a malformed string, so a corrupt InstallerBuild node
					// fails the whole restore instead of returning false.
					InstallerBuild = Version.Parse(RestoreString(value));
					break;
				default:
					// Returning false leaves unknown names for the caller to handle; the property
					// keeps its current value.
					return false;
			}

			return true;
		}

		/// <summary>
		/// Stores the object to the serialised form.
		/// </summary>
		/// <param name="storage">Storage.</param>
		public override void Store(StringBuilder storage)
		{
			base.Store(storage);
			// Restore can replace the lists, so each one is null-checked before it is written.
			if (Hosts != null)
			{
				StoreObjectArray(storage, "Hosts", Hosts.ToArray());
			}

			if (SkipServerGroups != null)
			{
				StoreObjectArray(storage, "SkipServerGroups", SkipServerGroups.ToArray());
			}

			if (RegisteredServerGroups != null)
			{
				StoreObjectArray(storage, "RegisteredServerGroups", RegisteredServerGroups.ToArray());
			}

			// Registration is always written, so a restored configuration never falls back to the
			// default for it.
			StoreValue(storage, "Registration", Registration);

			if (ServerGroups != null)
			{
				StoreObjectArray(storage, "ServerGroups", ServerGroups.ToArray());
			}

			if (RebootRequestTime != null)
			{
				StoreValue(storage, "RebootRequestTime", (DateTime)RebootRequestTime);
			}

			if (InstallerBuild != null)
			{
				StoreString(storage, "InstallerBuild", InstallerBuild.ToString());
			}
		}

		/// <summary>
		/// Validates the template.
		/// </summary>
		/// <returns>Results.</returns>
		public override IEnumerable<ValidationResult> Validate()
		{
			foreach (ValidationResult result in base.Validate())
			{
				yield return result;
			}

			// Hosts is dereferenced without a null check, so it must never be null here; the
			// constructor and Restore both assign a list.
			if (!Hosts.Any())
			{
				yield return new ValidationResult("Hosts", Resources.InvalidHostsMessage);
			}
			else if (Hosts.Select(h => h.Host).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Hosts.Count)
			{
				yield return new ValidationResult("HostsUnique", Resources.InvalidHostsMessage);
			}

			foreach (StorableHostIntegrationData connection in Hosts)
			{
				foreach (ValidationResult result in StorableConnectionData.Validate(connection))
				{
					// Results from connection validation are renamed so they attach to the Hosts
					// list as a whole and not to a single entry.
					result.Name = "Hosts";
					yield return result;
				}
			}

			// Server groups are only required, and checked for duplicates, when remote
			// registration is on.
			if (Registration)
			{
				if (!ServerGroups.Any())
				{
					yield return new ValidationResult("ServerGroups", Resources.InvalidHostsMessage);
				}
				else if (ServerGroups.Select(sg => sg.Host).Distinct(StringComparer.OrdinalIgnoreCase).Count() != ServerGroups.Count)
				{
					yield return new ValidationResult("ServerGroupsUnique", Resources.InvalidHostsMessage);
				}
			}

			// Every server group entry is validated even when Registration is false.
			foreach (StorableRegistrationData connection in ServerGroups)
			{
				foreach (ValidationResult result in StorableConnectionData.Validate(connection))
				{
					result.Name = "ServerGroups";
					yield return result;
				}
			}

			// Check whether user has selected a host component.
			foreach (StorableHostIntegrationData hosts in Hosts)
			{
				// A host with neither MPIO nor the snapshot provider selected would install
				// nothing, so it is reported.
				if (!hosts.InstallMpio && !hosts.InstallProvider)
				{
					// The key uses the entry's hash code, so it tells entries apart only within
					// the current run.
					yield return new ValidationResult(string.Format("{0}.Component", hosts.GetHashCode()), Resources.InvalidComponentMessage);
				}
			}
		}

		/// <summary>
		/// Returns a configuration summary.
		/// </summary>
		/// <param name="summaryName">Summary name.</param>
		/// <returns>Report.</returns>
		public override ConfigurationReport GetSummary(string summaryName)
		{
			ConfigurationReport report = new ConfigurationReport();
			report.Items.Add(new ConfigurationReportItem
			{
				Name = ConfigurationBase.WIK_INSTALLER,
				Description = InstallerPath
			});
			// This query is deferred, so it reads ServerGroups again each time it is enumerated
			// inside the loop.
			IEnumerable<string> serverGroups = ServerGroups.Select(item => item.Caption);
			foreach (StorableHostIntegrationData host in Hosts)
			{

				ConfigurationReportItem device = new ConfigurationReportItem
				{
					Name = ConfigurationBase.WIK_HOST,
					Description = host.Caption,
					ChildItems =
					{
						new ConfigurationReportItem
						{
							Name = ConfigurationBase.VSS_HARDWARE_PROVIDER,
							Description = host.InstallProvider ? "Enabled" : "Disabled"
						},

						new ConfigurationReportItem
						{
							Name = ConfigurationBase.MPIO,
							Description = host.InstallMpio ? "Enabled" : "Disabled"
						}
					}
				};
				// The comparison against true also covers a nullable SkipReboot, where null counts
				// as not postponed.
				if (host.SkipReboot == true)
					device.ChildItems.Add(new ConfigurationReportItem
					{
						Name = ConfigurationBase.RESTART,
						Description = "Postponed"
					});
				// Each host lists the server groups whose caption is not in its skip list, joined
				// by host name. For example, with groups A and B and A skipped for this host, the
				// result is "hostB".
				string serverGroupList = string.Join(", ", ServerGroups.Where(
						server => serverGroups.Except(GetSkipServerGroup(host.Host)).
							Contains(server.Caption)).Select(item => item.Host));

				// The server group item is left out when every group is skipped for this host.
				if (!string.IsNullOrWhiteSpace(serverGroupList))
				{
					device.ChildItems.Add(new ConfigurationReportItem
					{
						Name = ConfigurationBase.SERVERGROUPS,
						Description = serverGroupList
					});
				}
				report.Items.Add(device);
			}
			return report;
		}

		/// <summary>
		/// Returns a list server group names to be skipped.
		/// </summary>
		public IEnumerable<string> GetSkipServerGroup(string host)
		{
			// Host names are compared case-sensitively here, whereas Validate ignores case when
			// checking Hosts for duplicates.
			return SkipServerGroups.Where(item => item.Host == host).Select(secondItem => secondItem.ServerGroup);
		}
		#endregion
	}
}
