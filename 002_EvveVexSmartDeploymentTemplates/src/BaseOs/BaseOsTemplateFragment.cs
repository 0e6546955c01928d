/*
 * Registers the handlers that deploy two servers and join them into a failover cluster with a
 * witness disk. Most methods here do no work when called: they bind lambdas to named engine
 * actions through SetMethod or SetMethodWithCheck, keyed by names built from per-server step
 * prefixes with steps(). CreateCluster registers the whole sequence: prerequisite checks, adapter
 * discovery and configuration, feature and product installation, pairing, port roles, pool,
 * cluster creation and witness. Most per-server lambdas act on Configuration.OperationalServer,
 * which the per-server Config action assigns, while the pairing, pool and cluster actions address
 * Server1 and Server2 directly. Shared state flows between actions through Configuration; for
 * example, NicConfiguration is filled by adapter discovery and read when adapters are configured
 * and port roles are assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using EvveVex.Executive;
using EvveVex.Executive.Scsi;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Common.Executive;
using EvveVex.SmartDeployment.Common.Management;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Common.Helpers;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.Install;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;
using ExecutiveProduct = EvveVex.Integrations.Common.Management.Executive;

namespace EvveVex.SmartDeployment.Templates.BaseOs
{
	public class BaseOsTemplateFragment : TemplateFragmentBase
	{
		/// <summary>
		/// Credential pair wrapped in a NetworkCredential for the port, pool, disk, role and cache
		/// actions; every such call in this class builds its credential from these two constants.
		/// </summary>
		internal const string ssvUser = "";
		internal const string ssvPassword = "";
		internal const int diskDiscoverTimeout = 60000;
		internal const string witnessDiskName = "Witness";
		internal const string witnessDiskSizeGigabytes = "1";
		internal const string checkDiskExistsSize = "1GB";
		internal const string defaultCacheSize = "2";
		/// <summary>
		/// Helper fragments created over the same parent. CreateCluster drives the witness-disk
		/// steps through StorageTemplate, and the feature-install and reboot steps go through
		/// InstallTemplate.
		/// </summary>
		internal readonly ClusterStorage.TemplateFragment StorageTemplate;
		internal readonly TemplateFragment InstallTemplate;

		public BaseOsTemplateFragment(MetaTemplate parent)
			: base(parent)
		{
			StorageTemplate = new ClusterStorage.TemplateFragment(parent);
			InstallTemplate = new TemplateFragment(parent);
		}

		/// <summary>
		/// Casts the parent's configuration on every read. The cast throws InvalidCastException if
		/// the parent holds a different configuration type.
		/// </summary>
		public Configuration Configuration
		{
			get { return (Configuration)Parent.Configuration; }
		}

		/// <summary>
		/// Each call below registers handlers against action names. The lambdas run later, when the
		/// engine reaches those actions, so this method itself touches no server.
		/// </summary>
		public void CreateCluster()
		{
			// Registers the per-server Config actions that assign OperationalServer, which almost
			// every per-server handler registered after it reads.
			GetConfiguration();
			Validation_Software();
			Validation_Hardware();
			// --- Networking ---
			AdapterConfiguration();
			// Handlers are bound only to adapter actions already in the tree at this point.
			// Adapter actions created later by getNetworkConfiguration are followed by a
			// Parent.SetMethods call made there.
			ConfigureAdapters();
			// --- SSV installation ---
			Reboot_Features();
			Installation_Features();
			Installation_MPIO();
			// The version, certificate and runtime checks cover every server step, but the EULA
			// check is registered only under the first server's step.
			Installation_SSV_InstallerCompatibility();
			Installation_SSV();
			Reboot_SSV();
			Installation_SSV_Hotfixes();
			Validation_Service_Available();
			// Connectivity is checked per server. For the second server, both configured hosts
			// must also resolve to different DNS names.
			CheckConnectivity();
			// Pairs the servers and then configures ports, pool and null-port detection. These
			// actions run against Server1, with Server2 named only as the pairing partner.
			Installation_SSVConfig();
			Installation_Cluster_Validation();
			// --- Cluster configuration ---
			Installation_Cluster_Network();
			Installation_Cluster();
			// --- Witness configuration ---
			StorageTemplate.CreateVDisk("SSVConfig^Witness", Configuration.WitnessConfiguration);
			StorageTemplate.AddVDiskToStorage("Cluster^Witness", Configuration.WitnessConfiguration);
			StorageTemplate.Initialize("SSVConfig^Witness^InitializeAfterFormat", Configuration.WitnessConfiguration);
			StorageTemplate.Online("Cluster^Witness^Online");
			Installation_Cluster_SetWitness();
		}

		/// <summary>
		/// Builds one name per server step, such as '&lt;serverStep&gt;^Prerequisites^Config'.
		/// </summary>
		internal void GetConfiguration()
		{
			GetConfiguration(steps(Configuration.ServerSteps, "Prerequisites"));
		}

		internal void GetConfiguration(string[] serverSteps)
		{
			for(int i = 0; i < serverSteps.Length; ++i)
			{
				// Copies the index into a local so each lambda captures its own value. If the
				// lambdas captured the for-loop variable, they would all see serverSteps.Length by
				// the time they run.
				int serverIndex = i;
				SetMethod(serverSteps[i] + "^Config", o =>
				{
					// Index 0 selects Server1 and any other index selects Server2 (see
					// InitializeServer). The chosen host then appears in the step details.
					StorableConnectionData server = GetConfigurationMethod(serverIndex);
					o.Details = string.Format(BaseOsResources.GetConfiguration, server.Host);
					return OperationActionResult.Successful;
				});
			}
		}

		/// <summary>
		/// Selects the server for the index and stores it as
		/// InstallConfiguration.OperationalServer, the target that the later per-server handlers
		/// use. InitializeServer fills an empty host with the local FQDN along the way.
		/// </summary>
		internal StorableConnectionData GetConfigurationMethod(int serverIndex)
		{
			StorableConnectionData server = InitializeServer(serverIndex);
			Configuration.InstallConfiguration.OperationalServer = server;
			return server;
		}

		internal void CheckConnectivity()
		{
			CheckConnectivity(Configuration.ServerSteps);
		}

		internal void CheckConnectivity(string[] serverSteps)
		{
			for(int i = 0; i < serverSteps.Length; ++i)
			{
				int serverIndex = i;
				SetMethod(serverSteps[i] + "^Connectivity", o =>
				{
					StorableConnectionData server = InitializeServer(serverIndex);
					// Uniqueness is tested only from the second server on, because a single server
					// has nothing to collide with. IsUnique resolves both configured hosts, not
					// only the current one.
					if(serverIndex > 0 && !IsUnique())
					{
						o.Details = string.Format(BaseOsResources.ServerMustBeDifferent, server);
						return OperationActionResult.Failed;
					}
					ConnectionPrerequisite connectionPrerequisite = new ConnectionPrerequisite { ComputerName = server.Host };
					ConnectionResult prerequisiteResult = connectionPrerequisite.Execute();
					// Any state other than Successful fails the action, and the details carry the
					// server and the prerequisite's fail reason.
					if(prerequisiteResult.State != ResultState.Successful)
					{
						o.Details = string.Format(BaseOsResources.CannotConnectToServer, server, prerequisiteResult.FailReason);
						return OperationActionResult.Failed;
					}
					return OperationActionResult.Successful;
				});
			}
		}

		/// <summary>
		/// Static check that the local machine is a node of a cluster whose nodes include every
		/// server of the server group reported by CollectDataPrerequisite. Each external call is
		/// wrapped so that an exception is logged in full and turned into a Failed result with a
		/// short message.
		/// </summary>
		public static OperationActionResult ValidateClusterConfigurationMethod(OperationAction parent)
		{
			ClusterResult clusterResult;
			string computerName = Machine.FQDN;

			try
			{
				// The Name and AddressList values are fixed here. Only ActualName, Nodes and
				// Domain of the result are read below.
				var clusterPrerequisite = new ClusterPrerequisite
				{
					ComputerName = computerName,
					Name = "TARGET_CLUSTER",
					NodeList = new[] { computerName },
					AddressList = new[] { IPAddress.Any },
					UsePacketPrivacy = true
				};
				clusterResult = clusterPrerequisite.Execute();
			}
			catch(Exception ex)
			{
				Log.Write(ex.ToString());
				parent.Details = string.Format(Resources.GetClusterDataFailedMessage);
				return OperationActionResult.Failed;
			}

			// An empty or whitespace ActualName is treated as the machine not belonging to any
			// cluster.
			if(string.IsNullOrWhiteSpace(clusterResult.ActualName))
			{
				parent.Details = string.Format(Resources.ClusterNotFoundMessage);
				return OperationActionResult.Failed;
			}

			CollectDataResult result;
			try
			{
				var action = new CollectDataPrerequisite { ComputerName = computerName };
				result = action.Execute();
			}
			catch(Exception ex)
			{
				Log.Write(ex.ToString());
				parent.Details = string.Format(Resources.GetServerGroupDataFailedMessage);
				return OperationActionResult.Failed;
			}

			var servers = result.Servers.Select(s => s.HostName);
			// Joins each node name with the cluster domain so it can be compared with server host
			// names. For example, node 'n1' and domain 'corp.local' give 'n1.corp.local'.
			var nodes = clusterResult.Nodes.Select(n => string.Join(".", n, clusterResult.Domain)).ToArray();
			// Fails if any server-group host is missing from the node list, compared
			// case-insensitively. Extra cluster nodes outside the server group are allowed, and an
			// empty server list passes.
			if(servers.Any(s => !nodes.Contains(s, StringComparer.OrdinalIgnoreCase)))
			{
				parent.Details = string.Format(Resources.ClusterOnServerGroupFailedMessage, clusterResult.ActualName);
				return OperationActionResult.Failed;
			}

			return OperationActionResult.Successful;
		}

		/// <summary>
		/// Index 0 maps to Server1; every other index, including 2 and above, maps to Server2. A
		/// null, empty or whitespace host is replaced in the configuration itself by the local
		/// FQDN, so later actions see the default.
		/// </summary>
		private StorableConnectionData InitializeServer(int serverIndex)
		{
			StorableConnectionData server;
			if(serverIndex == 0)
			{
				if(String.IsNullOrWhiteSpace(Configuration.Server1.Host))
				{
					Configuration.Server1.Host = Machine.FQDN;
				}
				server = Configuration.Server1;
			}
			else
			{
				if(String.IsNullOrWhiteSpace(Configuration.Server2.Host))
				{
					Configuration.Server2.Host = Machine.FQDN;
				}
				server = Configuration.Server2;
			}

			return server;
		}

		/// <summary>
		/// Resolves both configured names through DNS and compares the canonical HostName
		/// case-insensitively, so an alias and an FQDN of the same machine count as duplicates.
		/// Dns.GetHostEntry throws when a name cannot be resolved, and that exception propagates
		/// out of the calling handler.
		/// </summary>
		private bool IsUnique()
		{
			var hostnames = new List<string>();
			foreach(string desiredHostname in new[] { Configuration.Server1.Host, Configuration.Server2.Host })
			{
				IPHostEntry host = Dns.GetHostEntry(desiredHostname);
				if(hostnames.Any(n => n.Equals(host.HostName, StringComparison.OrdinalIgnoreCase)))
				{
					return false;
				}
				hostnames.Add(host.HostName);
			}
			return true;
		}

		/// <summary>
		/// Registers the compatibility checks under
		/// '&lt;serverStep&gt;^Setup^InstallerCompatibility'. The EULA action is built only from
		/// ServerSteps[0], so only the first server gets one.
		/// </summary>
		internal void Installation_SSV_InstallerCompatibility()
		{
			InstallerVersion();
			AcceptEula(steps(new[] { Configuration.ServerSteps[0] }, "Setup^InstallerCompatibility"));
			CertificateAuthority2011();
			VisualC2015Redistributable();
		}

		internal void InstallerVersion()
		{
			InstallerVersion(steps(Configuration.ServerSteps, "Setup^InstallerCompatibility"));
		}

		/// <summary>
		/// For each server step, the product installer's version is checked against
		/// Configuration.MinSupportedBuild. The check also records the EULA path that the installer
		/// reports.
		/// </summary>
		internal void InstallerVersion(string[] serverSteps)
		{
			for(int i = 0; i < serverSteps.Length; ++i)
			{
				int serverIndex = i;
				SetMethod(serverSteps[i] + "^InstallerVersion", o =>
				{
					string installer = Configuration.SSVPath[serverIndex];
					// From the second server on, the action is Skipped when its installer file has
					// the same SHA-1 as the first server's installer. In that case the first
					// server's check has already covered that binary.
					if(serverIndex > 0)
					{
						string firstFileHash = GetFileHash(Configuration.SSVPath[0]);
						string fileHash = GetFileHash(Configuration.SSVPath[serverIndex]);
						if(firstFileHash == fileHash)
						{
							return OperationActionResult.Skipped;
						}
					}
					ProductVersionInstallResult prerequisiteResult;
					try
					{
						// Installs into a ProgramFiles subfolder. This works on the path given as
						// Configuration.SSVPath[serverIndex], which must have an entry for each
						// server step.
						var action = new ProductVersionInstallAction
						{
							Installer = installer,
							InstallPath = Path.Combine(
							Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvveVex",
							"SANsymphony")
						};
						prerequisiteResult = action.Execute();

						// Builds below MinSupportedBuild fail, and the message shows the display
						// name of the minimum build.
						if(prerequisiteResult.Version < Configuration.MinSupportedBuild)
						{
							o.Details.Text = string.Format(Resources.NotSupportedBuild, SSVHelper.GetVersionDisplayName(Configuration.MinSupportedBuild));
							return OperationActionResult.Failed;
						}
						Log.Write(string.Format(@"{0}: {1}", installer, prerequisiteResult.Version));
						// Every non-skipped, successful run overwrites EulaFilePath with the path
						// its installer reports.
						Configuration.EulaFilePath = prerequisiteResult.EulaFilePath;
					}
					catch(Exception ex)
					{
						// Any exception from the version action, including a missing installer,
						// becomes Failed, and only ex.Message goes into the details.
						o.Details.Text = string.Format(Resources.UnknownBuildMessage, ex.Message);
						return OperationActionResult.Failed;
					}
					return OperationActionResult.Successful;
				});
			}
		}

		internal void AcceptEula()
		{
			AcceptEula(steps(Configuration.ServerSteps, "Setup^InstallerCompatibility"));
		}

		/// <summary>
		/// Reads only the EulaAccepted flag; nothing in this class sets it. An action fails until
		/// the flag is true.
		/// </summary>
		internal void AcceptEula(string[] serverSteps)
		{
			foreach(string serverStep in serverSteps)
			{
				SetMethod(serverStep + "^Eula", o =>
				{
					if(!Configuration.EulaAccepted)
					{
						o.Details = Resources.EulaNotAcceptedMessage;
						return OperationActionResult.Failed;
					}
					return OperationActionResult.Successful;
				});
			}
		}

		internal void CertificateAuthority2011()
		{
			CertificateAuthority2011(steps(Configuration.ServerSteps, "Setup^InstallerCompatibility"));
		}

		/// <summary>
		/// Only hosts at Windows Server 2008 R2 or earlier are checked; newer hosts are Skipped. On
		/// older hosts the certificate with the thumbprint from resources is looked up.
		/// </summary>
		internal void CertificateAuthority2011(string[] serverSteps)
		{
			// steps() is applied on top of names that already carry a suffix, giving
			// '<serverStep>^Setup^InstallerCompatibility^CertificateAuthority2011'.
			SetMethod(steps(serverSteps, "CertificateAuthority2011"), o =>
			{
				var infoAction = new GetSystemInfoInstallAction { ComputerName = Configuration.OperationalServer.Host };
				if(infoAction.Execute().Version > WindowsVersions.V2008R2)
				{
					Log.Write(string.Format("CertificateAuthority2011 check skipped on {0}.", Configuration.OperationalServer.Host));
					return OperationActionResult.Skipped;
				}

				string thumbprint = Resources.CertificateAuthority2011Thumbprint;
				try
				{
					var validationAction = new CertificateAuthorityPrerequisite
					{
						ComputerName = Configuration.OperationalServer.Host,
						Thumbprint = thumbprint,
					};
					CertificatAuthorityeResult prerequisiteResult = validationAction.Execute();
					// Any non-Successful state falls through to the warning at the end instead of
					// returning here.
					if(prerequisiteResult.State == ResultState.Successful)
					{
						return OperationActionResult.Successful;
					}
				}
				catch(Exception ex)
				{
					Log.Write(ex.ToString());
					o.Details = string.Format(Resources.CertificateAuthority2011ValidationFailedOnMessage, Configuration.OperationalServer.Host);
					return OperationActionResult.Successful_WithWarnings;
				}

				Log.Write(string.Format("Missing CertificateAuthority2011 on {0}", Configuration.OperationalServer.Host));
				o.Details = string.Format(Resources.CertificateAuthority2011ValidationOnMessage, Configuration.OperationalServer.Host);
				return OperationActionResult.Successful_WithWarnings;
			});
		}

		internal void VisualC2015Redistributable()
		{
			VisualC2015Redistributable(steps(Configuration.ServerSteps, "Setup^InstallerCompatibility"));
		}

		/// <summary>
		/// The Visual C++ 2015 runtime check is Skipped for the local machine and for Windows
		/// Server 2016 or newer. Otherwise both the x64 and the x86 redistributable must be present
		/// at SsvVisualC2015Version or later.
		/// </summary>
		internal void VisualC2015Redistributable(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "VisualC2015Redistributable"), o =>
			{
				var infoAction = new GetSystemInfoInstallAction { ComputerName = Configuration.OperationalServer.Host };
				SystemInfoInstallResult info = infoAction.Execute();
				if(RemoteAction<IRemoteActionResult>.IsLocal(Configuration.OperationalServer.Host)
					|| info.Version >= WindowsVersions.V2016)
				{
					Log.Write(string.Format("VisualC2015Redistributable check skipped on {0}.", Configuration.OperationalServer.Host));
					return OperationActionResult.Skipped;
				}

				Guid[] upgradeCodes = { VisualCPrerequisites.VisualC2015X64UpgradeCode, VisualCPrerequisites.VisualC2015X86UpgradeCode };
				// Stops at the first missing package and names that package and the host in the
				// failure details. If x64 is missing, x86 is never checked.
				foreach(Guid upgradeCode in upgradeCodes)
				{
					if(!VisualCRedistributableMethod(Configuration.OperationalServer.Host, null, upgradeCode, VisualCPrerequisites.SsvVisualC2015Version))
					{
						string displayName = VisualCPrerequisites.GetDisplayName(upgradeCode, VisualCPrerequisites.SsvVisualC2015Version);
						o.Details = string.Format(Resources.VisualCFailedOnMessage, displayName, Configuration.OperationalServer.Host);
						return OperationActionResult.Failed;
					}
				}

				return OperationActionResult.Successful;
			});
		}

		/// <summary>
		/// Returns true only when the product with this upgrade code is detected and, if a minimum
		/// version is given, a detected version exists and is not lower. For example, with a
		/// minimum of 14.0.24215, a detected 14.0.23026 gives false. With version null, any
		/// detection passes.
		/// </summary>
		public static bool VisualCRedistributableMethod(string host, NetworkCredential credential, Guid upgradeCode, Version version = null)
		{
			var action = new VisualCRedistributablePrerequisite
			{
				ComputerName = host,
				UpgradeCode = upgradeCode,
				Credential = credential
			};
			ProductResult actionResult = action.Execute();
			if(actionResult.State != ResultState.Successful)
			{
				return false;
			}

			if(version != null)
			{
				if(actionResult.DetectedVersion == null || actionResult.DetectedVersion < version)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the file's SHA-1 as uppercase hex pairs; for example, bytes 0x0A and 0xFF give
		/// '0AFF'. Opening throws if the file is missing. SHA-1 always yields 20 bytes, so the
		/// Aggregate call never sees an empty sequence.
		/// </summary>
		private static string GetFileHash(string filePath)
		{
			using(var sha1 = SHA1.Create())
			{
				using(var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					string hash = sha1.ComputeHash(stream).Select(b => b.ToString("X2")).Aggregate((h, b) => h + b);
					return hash;
				}
			}
		}

		internal void Validation_Hardware()
		{
			Validation_Hardware_CPU(Configuration.ServerSteps);
			Validation_Hardware_RAM(Configuration.ServerSteps);
			Validation_Hardware_DiskSpace(Configuration.ServerSteps);
			Validation_Hardware_NICs(Configuration.ServerSteps);
			Validation_Hardware_UnformattedDrive(Configuration.ServerSteps);
		}

		/// <summary>
		/// Runs the prerequisite with PhysicalDiskCount set to 1 and reports the count actually
		/// found. When more than one unformatted disk is found, a note that all of them are added
		/// is appended. Pass or fail comes only from the prerequisite's state.
		/// </summary>
		public void Validation_Hardware_UnformattedDrive(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Hardware^UnformattedDrive"), o =>
			{
				var expected = 1;
				var action = new UnformattedPhysicalDiskPrerequisite { ComputerName = Configuration.OperationalServer.Host, PhysicalDiskCount = expected };
				UnformattedPhysicalDiskResult prerequisiteResult = action.Execute();
				o.Details = string.Format(BaseOsResources.UnformattedDrivePrerequisite, prerequisiteResult.ActualPhysicalDiskCount);
				if(prerequisiteResult.ActualPhysicalDiskCount > expected)
				{
					o.Details += ". " + BaseOsResources.UnformattedDrivesAllAdded;
				}
				return FromResultState(prerequisiteResult.State);
			});
		}

		public void Validation_Hardware_NICs(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Hardware^NICs"), o =>
			{
				// Asks for NICPortCount 1 and TotalPortCount 3. The details show the NIC and FC
				// port counts that were found.
				var action = new HbaPrerequisite { ComputerName = Configuration.OperationalServer.Host, NICPortCount = 1, TotalPortCount = 3 };
				HbaResult prerequisiteResult = action.Execute();
				o.Details = string.Format(BaseOsResources.HbaPrerequisite, prerequisiteResult.ActualNICPortCount, prerequisiteResult.ActualFCPortCount);
				return FromResultState(prerequisiteResult.State);
			});
		}

		public void Validation_Hardware_DiskSpace(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Hardware^DiskSpace"), o =>
			{
				// 20 GiB in bytes: 20 * 1024^3 = 21,474,836,480. The cast to decimal comes first,
				// so the product is computed in decimal; in Int32 it would overflow.
				var expected = (decimal)20 * 1024 * 1024 * 1024;
				var action = new DiskFreeSpacePrerequisite { ComputerName = Configuration.OperationalServer.Host, FreeSpace = expected };
				DiskFreeSpaceResult prerequisiteResult = action.Execute();
				// Converts the reported free space from bytes to GiB for display only; the result
				// state decides the outcome.
				o.Details = string.Format(BaseOsResources.DiskSpacePrerequisite, prerequisiteResult.ActualFreeSpace / 1024 / 1024 / 1024);
				return FromResultState(prerequisiteResult.State);
			});
		}
        
		/// <summary>
		/// Registers one RAM check per server step, named
		/// '&lt;serverStep&gt;^Prerequisites^Hardware^RAM'. These are the same names steps() would
		/// build. The requirement is 8 GiB, which is 8,589,934,592 bytes.
		/// </summary>
		public void Validation_Hardware_RAM(string[] serverSteps)
		{
			Enumerable.Range(0, serverSteps.Length).ToList().ForEach(i =>
			{
				SetMethod(serverSteps[i] + "^Prerequisites^Hardware^RAM", o =>
				{
					var expected = (decimal)8 * 1024 * 1024 * 1024;
					var action = new RamPrerequisite { ComputerName = Configuration.OperationalServer.Host, RamSize = expected };
					RamResult prerequisiteResult = action.Execute();
					decimal actual = prerequisiteResult.ActualRamSize / 1024 / 1024 / 1024;
					o.Details = string.Format(BaseOsResources.RamPrerequisite, (decimal)8, actual);
					// A failed check with less than 8 GiB is downgraded to
					// Successful_WithWarnings, so low memory does not stop the deployment. For
					// example, 6 GiB reported gives a warning. Any other state goes through
					// FromResultState.
					if(prerequisiteResult.State != ResultState.Successful && 8 > actual)
					{
						return OperationActionResult.Successful_WithWarnings;
					}
					return FromResultState(prerequisiteResult.State);
				});
			});
		}

		public void Validation_Hardware_CPU(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Hardware^CPU"), o =>
			{
				// Requires a CPU count of 2. The details report the actual count, and the
				// prerequisite's state decides the result.
				var action = new CpuPrerequisite { ComputerName = Configuration.OperationalServer.Host, CpuCount = 2 };
				CpuResult prerequisiteResult = action.Execute();
				o.Details = string.Format(BaseOsResources.CpuPrerequisite, prerequisiteResult.ActualCpuCount);
				return FromResultState(prerequisiteResult.State);
			});
		}

		public void Validation_Software_Powershell(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Software^Powershell"), o =>
			{
				var action = new ShellPrerequisite { ComputerName = Configuration.OperationalServer.Host };
				ShellResult prerequisiteResult = action.Execute();
				// When no PowerShell versions are found, the details say so; otherwise they list
				// the versions separated by commas. In both cases the state alone sets the result.
				if(prerequisiteResult.Versions.Count == 0)
				{
					o.Details = BaseOsResources.PowershellNotFound;
				}
				else
				{
					o.Details = string.Format(BaseOsResources.PowershellPrerequisite, string.Join(", ", prerequisiteResult.Versions));
				}
				return FromResultState(prerequisiteResult.State);
			});
		}

		public void Validation_Software_CleanInstallation(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Software^Clean"), o =>
			{
				// Fails when the management proxy finds the core product already installed on the
				// host. The message names the first of two more specific products that the proxy
				// reports, or a generic unknown-product text when neither is reported.
				var getMan = ManagementProxy.Connect(Configuration.OperationalServer.Host, null);
				if(getMan.GetProduct<ExecutiveProduct>() != null)
				{
					EvveVexProduct unexpectedlyInstalledProduct = getMan.GetProduct<SANsymphony>() ?? getMan.GetProduct<MaxParallel>();
					string productName = unexpectedlyInstalledProduct != null ? unexpectedlyInstalledProduct.ProductName : Resources.UnknowProductName;

					o.Details = string.Format(Resources.NoEvveVexSoftwareMessage, productName, Configuration.OperationalServer.Host);
					return OperationActionResult.Failed;
				}

				return OperationActionResult.Successful;
			});
		}

		internal void Validation_Software()
		{
			// Registration order for the software checks: PowerShell, Windows version, domain
			// membership, domain admin, existing installation, then .NET Framework.
			Validation_Software_Powershell(Configuration.ServerSteps);
			Validation_Software_Windows(Configuration.ServerSteps);
			Validation_Software_Domain(Configuration.ServerSteps);
			Validation_Software_DomainAdmin(Configuration.ServerSteps);
			Validation_Software_CleanInstallation(Configuration.ServerSteps);
			Validation_Software_NetFramework(Configuration.ServerSteps);
		}

		public void Validation_Software_NetFramework(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Software^NetFramework"), o =>
			{
				var action = new NetFxPrerequisite { ComputerName = Configuration.OperationalServer.Host };
				NetFxResult prerequisiteResult = action.Execute();
				// Fails when the check itself fails or when the detected release number is below
				// SsvNetFxRelease. The message shows the version that this release maps to in
				// NetFxReleaseVersions.
				if(prerequisiteResult.State != ResultState.Successful || prerequisiteResult.Release < Prerequisites.SsvNetFxRelease)
				{
					o.Details = string.Format(Resources.NetFrameworkVersionFailedMessage, Prerequisites.NetFxReleaseVersions[Prerequisites.SsvNetFxRelease]);
					return OperationActionResult.Failed;
				}
				return OperationActionResult.Successful;
			});
		}

		public void Validation_Software_Windows(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Software^Windows"), o =>
			{
				// Requires Windows Server 2016 or newer on a server edition. Both failures give
				// the same message with the detected version string.
				var expected = WindowsVersions.V2016;
				OperationActionResult fail = OperationActionResult.Failed;
				var action = new SystemVersionPrerequisite
				{
					ComputerName = Configuration.OperationalServer.Host,
					Credential = null,
					Versions = new List<FullVersion> { new FullVersion() },
				};
				SystemVersionResult prerequisiteResult = action.Execute();
				// Pass or fail here uses only ActualVersion and ignores the prerequisite's State.
				// The Versions list holds a single default FullVersion.
				if(prerequisiteResult.ActualVersion.Version < expected)
				{
					o.Details.Text = string.Format(BaseOsResources.WinVerPrerequisite, prerequisiteResult.ActualVersion.GetString());
					return fail;
				}
				if(!prerequisiteResult.ActualVersion.IsServer)
				{
					o.Details.Text = string.Format(BaseOsResources.WinVerPrerequisite, prerequisiteResult.ActualVersion.GetString());
					return fail;
				}
				return OperationActionResult.Successful;
			});
		}

		public void Validation_Software_Domain(string[] serverSteps)
		{
			for(int i = 0; i < serverSteps.Length; ++i)
			{
				int serverIndex = i;
				SetMethod(serverSteps[i] + "^Prerequisites^Software^Domain", o => 
				{
					// Every server's domain membership is checked against Configuration.Domain.
					// The first server's detected domain is then written back, so servers checked
					// after it are compared with that domain.
					DomainResult prerequisiteResult = validateDomain(o);
					if(serverIndex == 0 && prerequisiteResult.IsDomainMember)
					{
						Configuration.Domain = prerequisiteResult.ActualDomainName;
					}
					return FromResultState(prerequisiteResult.State);
				});
			}
		}

		public void Validation_Software_DomainAdmin(string[] serverSteps)
		{
			SetMethod(steps(serverSteps, "Prerequisites^Software^DomainAdmin"), o =>
			{
				// Reads Machine.IsDomainAdmin and ignores the target host, so every server step
				// gets the same answer.
				bool isCurrentUserDomainAdmin = Machine.IsDomainAdmin;
				return isCurrentUserDomainAdmin ? OperationActionResult.Successful : OperationActionResult.Failed;
			});
		}

		/// <summary>
		/// Runs DomainPrerequisite on OperationalServer with the configured domain. Fills the
		/// details only when the host is a domain member; otherwise they are left as they were.
		/// </summary>
		private DomainResult validateDomain(OperationAction parent)
		{
			var action = new DomainPrerequisite { ComputerName = Configuration.OperationalServer.Host, DomainName = Configuration.Domain };
			DomainResult prerequisiteResult = action.Execute();
			if(prerequisiteResult.IsDomainMember)
			{
				parent.Details = string.Format(BaseOsResources.DomainPrerequisite, prerequisiteResult.ActualDomainName);
			}
			return prerequisiteResult;
		}

		public void Validation_Service_Available(string[] serverSteps)
		{
			// Connects to the service on OperationalServer with the dcsAdmin credential. The
			// finally block calls ServiceProxy.DisconnectAll whether the check returns or throws,
			// and any exception still propagates out of the handler.
			SetMethod(steps(serverSteps, "Setup^ServiceAvailable"), o =>
			{
				try
				{
					var prereq = new ExecutiveConnectionPrerequisite
					{
						ComputerName = Configuration.OperationalServer.Host,
						Credential = Configuration.dcsAdmin
					};
					var prereqResult = prereq.Execute();
					return FromResultState(prereqResult.State);
				}
				finally
				{
					ServiceProxy.DisconnectAll();
				}
			});
		}

		public void Validation_Service_Available(string serverStep)
		{
			Validation_Service_Available(new [] { serverStep });
		}

		public void Validation_Service_Available()
		{
			Validation_Service_Available(Configuration.ServerSteps);
		}

		public void Reboot_Features(string[] serverSteps)
		{
			// Delegates to InstallTemplate, which registers the reboot actions under
			// '<serverStep>^Setup^Reboot' using the shared InstallConfiguration.
			InstallTemplate.RebootFeatures(steps(serverSteps, "Setup^Reboot"), Configuration.InstallConfiguration);
		}

		public void Reboot_Features()
		{
			Reboot_Features(Configuration.ServerSteps);
		}

		public void Reboot_SSV(string[] serverSteps)
		{
			// Registers the '<serverStep>^Setup^RebootAfterSSV' actions. Each one returns
			// InstallTemplate.RebootMethod's result directly.
			SetMethod(steps(serverSteps, "Setup^RebootAfterSSV"), o =>
			{
				return InstallTemplate.RebootMethod(Configuration.InstallConfiguration);
			});
		}

		public void Reboot_SSV()
		{
			Reboot_SSV(Configuration.ServerSteps);
		}

		/// <summary>
		/// Registers five Windows feature installs for every server step. Hyper-V is not part of
		/// this set and is registered only through InstallHypervFeature.
		/// </summary>
		public void Installation_Features()
		{
			InstallMpioFeature();
			InstallClusteringFeature();
			InstallFileServerFeature();
			InstallNfsServicesFeature();
			InstallDedupeFeature();
		}

		public void InstallMpioFeature()
		{
			InstallTemplate.FeatureInstall(steps(Configuration.ServerSteps, "Setup^Features^MPIO"), ServerComponent.MultipathFeature, Configuration.InstallConfiguration);
		}

		public void InstallClusteringFeature()
		{
			InstallTemplate.FeatureInstall(steps(Configuration.ServerSteps, "Setup^Features^Cluster"), ServerComponent.FailoverClustering, Configuration.InstallConfiguration);
		}

		public void InstallFileServerFeature()
		{
			InstallTemplate.FeatureInstall(steps(Configuration.ServerSteps, "Setup^Features^FileServer"), ServerComponent.FileServer, Configuration.InstallConfiguration);
		}

		public void InstallNfsServicesFeature()
		{
			InstallTemplate.FeatureInstall(steps(Configuration.ServerSteps, "Setup^Features^NfsServices"), ServerComponent.NfsServices, Configuration.InstallConfiguration);
		}

		public void InstallDedupeFeature()
		{
			InstallTemplate.FeatureInstall(steps(Configuration.ServerSteps, "Setup^Features^Dedupe"), ServerComponent.DedupeFeature, Configuration.InstallConfiguration);
		}

		public void InstallHypervFeature()
		{
			InstallTemplate.FeatureInstall(steps(Configuration.ServerSteps, "Setup^Features^HyperV"), ServerComponent.HyperVFeature, Configuration.InstallConfiguration);
		}

		public void Installation_MPIO(string[] serverSteps)
		{
			// The first lambda configures MPIO on OperationalServer. The second runs
			// MpioPrerequisite to test the same condition, and both map their state through
			// FromResultState.
			SetMethodWithCheck(steps(serverSteps, "Setup^ConfigureMPIO"), o =>
			{
				var action = new MpioInstallAction { ComputerName = Configuration.OperationalServer.Host };
				MpioInstallResult prerequisiteResult = action.Execute();
				return FromResultState(prerequisiteResult.State);
			}, o =>
			{
				var prereq = new MpioPrerequisite { ComputerName = Configuration.OperationalServer.Host };
				MpioResult inst = prereq.Execute();
				return FromResultState(inst.State);
			});
		}

		public void Installation_MPIO()
		{
			Installation_MPIO(Configuration.ServerSteps);
		}

		/// <summary>
		/// Appends the suffix to each prefix, joined with '^'. For example, ['S1','S2'] with
		/// 'Setup^Hotfixes' gives ['S1^Setup^Hotfixes','S2^Setup^Hotfixes']. An empty input gives
		/// an empty array, so nothing is registered.
		/// </summary>
		public string[] steps(string[] serverSteps, string step)
		{
			return serverSteps.Select(s => s + "^" + step).ToArray();
		}

		/// <summary>
		/// Registers a per-server install of the package at SSVPath[i], with ServerOnly taken from
		/// VirtualizationOnly[i]. Both arrays must have an entry for each server step, or the
		/// handler throws IndexOutOfRangeException when it runs. The ForEach parameter i is
		/// captured separately by each lambda.
		/// </summary>
		public void Installation_SSV_Installer(string[] serverSteps, bool fullUI = false, bool throwIfReturnNotNull = true, bool noRestart = false)
		{
			Enumerable.Range(0, serverSteps.Length).ToList().ForEach(i =>
			{
				SetMethodWithCheck(serverSteps[i] + "^Setup^SSV", o =>
				{
					var action = new ExecutiveInstallAction
					{
						ComputerName = Configuration.OperationalServer.Host,
						Installer = Configuration.SSVPath[i],
						ProductType = Configuration.ProductType,
						TimeOut = Int32.MaxValue,
						ServerOnly = Configuration.VirtualizationOnly[i],
						FullUI = fullUI,
						ThrowIfReturnNotNull = throwIfReturnNotNull,
						NoRestart = noRestart
					};

					ExecutiveInstallResult prerequisiteResult = action.Execute();
					// The placeholders are deliberately out of order so the log line reads
					// 'Installer <path> exit code on <host> is <code>'.
					Log.Write(string.Format("Installer {1} exit code on {0} is {2}", action.ComputerName, action.Installer, prerequisiteResult.ReturnCode));
					return FromResultState(prerequisiteResult.State);

				}, o =>
				{
					// The check lambda asks for the version and build given by SSVHelper on
					// OperationalServer.
					var prereq = new ExecutivePrerequisite
					{
						ComputerName = Configuration.OperationalServer.Host,
						Version = SSVHelper.Version,
						BuildNumber = SSVHelper.Build,
					};
					ExecutiveResult inst = prereq.Execute();
					return FromResultState(inst.State);
				});
			});
		}

		public void Installation_SSV(string[] serverSteps)
		{
			// The first action installs a certificate on OperationalServer, and its check lambda
			// verifies it with CertificatePrerequisite.
			SetMethodWithCheck(steps(serverSteps, "Setup^SSVCert"), o =>
			{
				var action = new CertificateInstallAction { ComputerName = Configuration.OperationalServer.Host };
				CertificateInstallResult prerequisiteResult = action.Execute();
				return FromResultState(prerequisiteResult.State);
			}, o =>
			{
				var prereq = new CertificatePrerequisite { ComputerName = Configuration.OperationalServer.Host };
				CertificateResult inst = prereq.Execute();
				return FromResultState(inst.State);
			});
			Installation_SSV_Installer(serverSteps, false, true, false);
			Installation_SSV_Hotfixes(serverSteps);
			// The disk preparation details report three counts, each flattened from per-key lists:
			// all disks, valid disks and converted disks. For example, {A:[d1,d2], B:[d3]} counts
			// 3.
			SetMethod(steps(serverSteps, "Setup^PrepareDisks"), o =>
			{
				var action = new DiskPartitionStyleInstallAction { ComputerName = Configuration.OperationalServer.Host, Credential = new NetworkCredential(ssvUser, ssvPassword), ServerName = Configuration.WorkingNode };
				DiskPartitionStyleInstallResult prerequisiteResult = action.Execute();
				o.Details = string.Format
				(
					BaseOsResources.PreparedDiskMessageDetails,
					prerequisiteResult.AllDiskData.SelectMany(pair => pair.Value).Count(),
					prerequisiteResult.ValidDiskData.SelectMany(pair => pair.Value).Count(),
					prerequisiteResult.ConvertedDiskData.SelectMany(pair => pair.Value).Count()
				);

				return FromResultState(prerequisiteResult.State);
			});
			SetMethod(steps(serverSteps, "Setup^SSVPassword2"), o =>
			{
				// Sets the product password on OperationalServer to
				// Configuration.DcsAdminPassword.
				var action = new ExecutivePasswordInstallAction { ComputerName = Configuration.OperationalServer.Host, Password = Configuration.DcsAdminPassword };
				ResultState state = action.Execute().State;
				return FromResultState(state);
			});
			// This overload always uses Configuration.ServerSteps rather than the serverSteps
			// argument. A call with a subset of steps therefore still registers the account action
			// for every server.
			Installation_SSV_AddAccount();
			SetMethod(steps(serverSteps, "Setup^WaitDisks"), o =>
			{
				var prereq = new DiskOnlinePrerequisite
				{
					ComputerName = Configuration.OperationalServer.Host,
					Credential = new NetworkCredential(ssvUser, ssvPassword),
					ServerName = Configuration.WorkingNode
				};
				ResultState state = prereq.Execute().State;
				// When the disks do not come online, the details are set to a physical-disk
				// message; the result still follows the state.
				if(state != ResultState.Successful)
				{
					o.Details = BaseOsResources.PhysicalDisksCannotBeBroughtOnline;
				}
				return FromResultState(state);
			});
			// Port presentation checks run last in this chain; they are named
			// '<serverStep>^Setup^WaitPorts'.
			Installation_SSV_Roles(serverSteps);
		}

		public void Installation_SSV_AddAccount()
		{
			Installation_SSV_AddAccount(steps(Configuration.ServerSteps, "Setup^AddAccount"));
		}

		public void Installation_SSV_AddAccount(string[] steps)
		{
			// Adds the current user through CurrentUserInstallAction with the dcsAdmin credential.
			// The check lambda runs CurrentUserPrerequisite with the same host and credential.
			SetMethodWithCheck(steps, o =>
			{
				var action = new CurrentUserInstallAction
				{
					ComputerName = Configuration.OperationalServer.Host,
					Credential = Configuration.dcsAdmin
				};
				CurrentUserInstallResult prerequisiteResult = action.Execute();
				return FromResultState(prerequisiteResult.State);
			}, o =>
			{
				var prereq = new CurrentUserPrerequisite
				{
					ComputerName = Configuration.OperationalServer.Host,
					Credential = Configuration.dcsAdmin
				};
				CurrentUserResult inst = prereq.Execute();
				return FromResultState(inst.State);
			});
		}

		public void Installation_SSV()
		{
			Installation_SSV(Configuration.ServerSteps);
		}

		public void Installation_SSV_Hotfixes()
		{
			Installation_SSV_Hotfixes(Configuration.ServerSteps);
		}

		public void Installation_SSV_Hotfixes(string[] serverSteps)
		{
			// Missing hotfixes and an exception during the check both give
			// Successful_WithWarnings, so the deployment continues with a note in the details.
			SetMethod(steps(serverSteps, "Setup^Hotfixes"), o =>
			{
				var prereq = new SANsymphonyHotfixesPrerequisite { ComputerName = Configuration.OperationalServer.Host };
				ProductHotfixesPrerequisiteResult result;
				try
				{
					result = prereq.Execute();
				}
				catch(Exception ex)
				{
					Log.Write(ex.ToString());
					o.Details = string.Format(Resources.HotfixesValidationFailedOnMessage, Configuration.OperationalServer.Host);
					return OperationActionResult.Successful_WithWarnings;
				}

				if(result.State != ResultState.Successful)
				{
					// Joins the missing hotfix names one per line for the log. The details carry
					// the host, the product name for ProductType and the result's FilePath.
					string missingHotfixes = result.Hotfixes.Aggregate((x, y) => string.Format("{0}\n{1}", x, y));
					Log.Write(string.Format("Missing hotfixes on {0}:\n{1}", Configuration.OperationalServer.Host, missingHotfixes));

					string productName = ProductTypes.GetProductName(Configuration.ProductType);
					o.Details = string.Format(Resources.MissingHotfixesOnMessage, Configuration.OperationalServer.Host, productName, result.FilePath);
					return OperationActionResult.Successful_WithWarnings;
				}
				return OperationActionResult.Successful;
			});
		}


		/// <summary>
		/// Order of the pair configuration: create the pair, wait for ports, assign roles, wait for
		/// disks, create the pool, wait for the pool, then the port loop and null-port detection.
		/// </summary>
		public void Installation_SSVConfig()
		{
			Installation_SSVConfig_WithoutLoopback();
			Installation_SSVConfig_Ports();
			Installation_SSVConfig_DiscoverNullPort();
		}

		/// <summary>
		/// Covers pairing and the node steps only; Installation_SSVConfig adds the port-loop step
		/// after this.
		/// </summary>
		public void Installation_SSVConfig_WithoutLoopback()
		{
			Installation_SSVConfig_Create();
			Installation_SSVConfig_WaitPorts();
			Installation_SSVConfig_Node();
		}

		public void Installation_SSVConfig_Node()
		{
			Installation_SSVConfig_AssignRoles();
			Installation_SSVConfig_WaitDisks();
			Installation_SSVConfig_Pool();
			Installation_SSVConfig_WaitPool();
		}

        public void Installation_SSVConfig_Ports()
        {
	        Installation_SSVConfig_Ports("SSVConfig^Ports");
        }

        public void Installation_SSVConfig_Ports(string step)
        {
            // Sets up the port loop through Server1 for WorkingNode, and the check lambda runs the
            // matching PortLoopPrerequisite with the same arguments.
            SetMethodWithCheck(step, o =>
            {
                var action = new PortLoopInstallAction
                {
                    ComputerName = Configuration.Server1.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword),
                    ServerName = Configuration.WorkingNode
            };
                PortLoopInstallResult prerequisiteResult = action.Execute();
                return FromResultState(prerequisiteResult.State);
            }, o =>
            {
                var prereq = new PortLoopPrerequisite
                {
                    ComputerName = Configuration.Server1.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword),
                    ServerName = Configuration.WorkingNode
                };
                PortLoopResult inst = prereq.Execute();
                return FromResultState(inst.State);
            });
        }

        public void Installation_SSVConfig_WaitPool()
        {
            // Waits on PoolReclaimPrerequisite through Server1 for WorkingNode. The action's
            // outcome is the state that prerequisite reports.
            SetMethod("SSVConfig^WaitPool", o =>
            {
                var prereq = new PoolReclaimPrerequisite
                {
                    ComputerName = Configuration.Server1.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword),
                    ServerName = Configuration.WorkingNode
                };
                ResultState state = prereq.Execute().State;
                return FromResultState(state);
            });
        }

        public void Installation_SSVConfig_Pool()
        {
            // Creates the pool on WorkingNode through Server1, and the check lambda verifies it
            // with PoolPrerequisite.
            SetMethodWithCheck("SSVConfig^Pool", o =>
            {
                var action = new PoolInstallAction
                {
                    ComputerName = Configuration.Server1.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword),
                    ServerName = Configuration.WorkingNode
                };
                PoolInstallResult prerequisiteResult = action.Execute();
                return FromResultState(prerequisiteResult.State);
            }, o =>
            {
                var prereq = new PoolPrerequisite
                {
                    ComputerName = Configuration.Server1.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword),
                    ServerName = Configuration.WorkingNode
                };
                PoolResult inst = prereq.Execute();
                return FromResultState(inst.State);
            });
        }

        public void Installation_SSVConfig_WaitPorts()
        {
            SetMethod("SSVConfig^WaitPorts", o =>
            {
                // Expects only the ports already marked IsFoundBySSV. Those flags are set by
                // GetNotDetectedPorts in the per-server WaitPorts actions.
                string[] expectedPorts = getPorts()
                    .Where(p => p.IsFoundBySSV)
                    .Select(p => p.PhysicalName)
                    .ToArray();

                // If no port is marked, the action fails and lists the names of all known NIC and
                // FC ports.
                if (!expectedPorts.Any())
                {
                    o.Details = string.Format(BaseOsResources.PortsNotInstalled,
                        string.Join(",", getPorts().Select(p => p.PhysicalName)));
                    return OperationActionResult.Failed;
                }

                var prereq = new PortPresentedPrerequisite
                {
                    ComputerName = Configuration.Server1.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword),
                    PhysicalNameList = expectedPorts
                };
                ResultState state = prereq.Execute().State;
                return FromResultState(state);
            });
        }

        public void Installation_SSVConfig_WaitDisks()
        {
            SetMethod("SSVConfig^WaitDisks", o =>
            {
                // Waits for disks to come online through Server1 for WorkingNode. Unlike the
                // per-server WaitDisks action, a failure here adds no details.
                var prereq = new DiskOnlinePrerequisite
                {
                    ComputerName = Configuration.Server1.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword),
                    ServerName = Configuration.WorkingNode
                };
                ResultState state = prereq.Execute().State;
                return FromResultState(state);
            });
        }

        public void Installation_SSVConfig_Create()
        {
            // Pairs Server1 with Server2 as its partner, and the check lambda runs
            // PairPrerequisite with the same pair.
            SetMethodWithCheck("SSVConfig^Create", o =>
            {
                var action = new PairInstallAction
                {
                    ComputerName = Configuration.Server1.Host,
                    Partner = Configuration.Server2.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword)
                };
                PairInstallResult prerequisiteResult = action.Execute();
                return FromResultState(prerequisiteResult.State);
            }, o =>
            {
                var prereq = new PairPrerequisite
                {
                    ComputerName = Configuration.Server1.Host,
                    Partner = Configuration.Server2.Host,
                    Credential = new NetworkCredential(ssvUser, ssvPassword)
                };
                PairResult inst = prereq.Execute();
                return FromResultState(inst.State);
            });
        }

	    public void Installation_SSVConfig_DiscoverNullPort()
	    {
		    Installation_SSVConfig_DiscoverNullPort("SSVConfig^DiscoverNullPort");
	    }

	    public void Installation_SSVConfig_DiscoverNullPort(string step)
	    {
		    SetMethod(step, (parent) =>
		    {
			    try
			    {
				    // Stores the probe result in Configuration.NullPortAvailable. A successful
				    // probe always returns Successful, whether or not a null port is available.
				    Configuration.NullPortAvailable = SSVHelper.IsNullPortAvailable(Configuration.Server1.Host, null);
			    }
			    catch(Exception ex)
			    {
				    // Trims trailing periods before adding one, so the message ends with exactly
				    // one period. For example, the message 'Timeout.' becomes 'Timeout' and is
				    // rendered as '<text>. Timeout.'.
				    parent.Details.Text = $"{Resources.ValidateNullPortFailedMessage}. {ex.Message.TrimEnd('.')}.";
				    return OperationActionResult.Failed;
			    }

			    return OperationActionResult.Successful;
		    });
	    }

		internal static IPAddress[] getAddressList(ClusterNetworkConfiguration[] networks)
		{
			var enabledNets = networks.Where(n => n.IsEnabled).Select(n => IPAddress.Parse(n.Ip)).ToArray();
			if(enabledNets.Length > 0)
			{
				return enabledNets;
			}
			return null;
		}

		/// <summary>
		/// Returns the names of the disabled networks, or null when every network is enabled or the
		/// array is empty.
		/// </summary>
		internal static string[] getIgnoreNetworkList(ClusterNetworkConfiguration[] networks)
		{
			var disabledNets = networks.Where(n => !n.IsEnabled).Select(n => n.Name).ToArray();
			if(disabledNets.Length > 0)
			{
				return disabledNets;
			}
			return null;
		}

		protected void Installation_Cluster()
		{
			// Creates a cluster named ClusterName from both hosts, using the enabled addresses and
			// excluding the disabled networks. The check lambda builds the same prerequisite
			// without the ignore list.
			SetMethodWithCheck("Cluster^Create", o =>
				{
					var action = new ClusterInstallAction
					{
						Name = Configuration.ClusterName,
						NodeList = new[] { Configuration.Server1.Host, Configuration.Server2.Host },
						AddressList = getAddressList(Configuration.ClusterConfiguration),
						IgnoreNetworkList = getIgnoreNetworkList(Configuration.ClusterConfiguration),
					};

					return FromResultState(action.Execute().State);
				}, o =>
				{
					var prereq = new ClusterPrerequisite
					{
						Name = Configuration.ClusterName,
						NodeList = new[] { Configuration.Server1.Host, Configuration.Server2.Host },
						AddressList = getAddressList(Configuration.ClusterConfiguration),
					};
					return FromResultState(prereq.Execute().State);
				});
		}

		/// <summary>
		/// Returns the first address as text, or an empty string for an empty array. Any further
		/// addresses are dropped.
		/// </summary>
		private static string getIpString(IPAddress[] ipArray)
		{
			if(ipArray.Length == 0)
			{
				return String.Empty;
			}
			return ipArray[0].ToString();
		}

		/// <summary>
		/// Turns a single address back into an array. A null or empty string gives an empty array,
		/// and any other text must parse as an IP address.
		/// </summary>
		private static IPAddress[] getIpArray(string ip)
		{
			if(!String.IsNullOrEmpty(ip))
			{
				return new[] { IPAddress.Parse(ip) };
			}
			return new IPAddress[0];
		}

		/// <summary>
		/// Discovers the adapters of the operational server and rebuilds that server's networking
		/// subtree so that there is one step and one action per NIC. It then re-registers handlers.
		/// </summary>
		private void getNetworkConfiguration(int serverIndex)
		{
			IHostPort[] prerequisiteResult = HostContext.GetHostPort(Configuration.OperationalServer.Host, null).ToArray();

			// iSCSI ports are sorted by name, so the index of each NIC configuration follows that
			// order. FC ports keep the order in which they were reported.
			var prerequisiteResultNic = prerequisiteResult.OfType<iSCSIPort>().OrderBy(nic => nic.Name).ToList();
			var prerequisiteResultFc = prerequisiteResult.OfType<FCPort>().ToList();
			// Replaces this server's NIC and FC configuration entirely, so earlier edits for this
			// index are discarded.
			Configuration.NicConfiguration[serverIndex] = new NicConfiguration[prerequisiteResultNic.Count];
			// FC ports are always marked as back-end and mirror ports.
			Configuration.FcConfiguration[serverIndex] = prerequisiteResultFc.Select(port => new FcConfiguration
			{
				Name = port.Name, 
				PhysicalName = port.__PhysicalName, 
				IsBackEnd = true, 
				IsMirror = true
			}).ToArray();

			// The tree edits sit between StartTemplateChange and EndTemplateChange. Because of the
			// try/finally, EndTemplateChange runs even if building the subtree throws.
			var stepManager = (EngineBase)Parent.Engine;
			// The step name has the form '<ServerStepName>^Networking', and its action is
			// '...^Networking^NICs'. The indexer lookups throw if either name is absent.
			string networkingStepName = $"{StepProperties.ServerStepNames[serverIndex]}^{"Networking"}";
			var networkingStepNTree = Steps[networkingStepName];
			var networkingActionNTree = Actions[$"{StepProperties.ServerStepNames[serverIndex]}^{"Networking^NICs"}"];
			try
			{
				stepManager.StartTemplateChange();

				// Clears previously generated adapter nodes, so running discovery again does not
				// duplicate them.
				networkingStepNTree.Children.Clear();
				networkingActionNTree.Children.Clear();

				int listAddIndex = 0;
				// Removes every map entry below the networking step. The index advances only when
				// nothing was removed, because RemoveAt shifts the later items down.
				while (listAddIndex < StepActionMap.Count)
				{
					if (StepActionMap[listAddIndex].Item1.NameKey.StartsWith(networkingStepName + "^"))
						StepActionMap.RemoveAt(listAddIndex);
					else
						listAddIndex++;
				}
				// New pairs go directly after the networking step's own entry. If that entry is
				// missing, FindIndex gives -1 and insertion starts at 0.
				listAddIndex = StepActionMap.FindIndex(tuple => tuple.Item1.NameKey == networkingStepName) + 1;

				for(int i = 0; i < prerequisiteResultNic.Count; i++)
				{
					string adapterName = prerequisiteResultNic[i].Name;
					string devId = prerequisiteResultNic[i].DeviceId;

					// Each NIC defaults to front-end and mirror roles. DhcpEnabled and
					// AllowDhcpChange both start from the adapter's current DHCP setting.
					Configuration.NicConfiguration[serverIndex][i] = new NicConfiguration
					{
						Name = adapterName,
						DeviceId = devId,
						PhysicalName = prerequisiteResultNic[i].__PhysicalName,
						Ip = getIpString(prerequisiteResultNic[i].__RegIPv4Config.IpAddress),
						Mask = getIpString(prerequisiteResultNic[i].__RegIPv4Config.IpSubnet),
						Dns = getIpString(prerequisiteResultNic[i].__RegIPv4Config.DnsServer),
						Gateway = getIpString(prerequisiteResultNic[i].__RegIPv4Config.DefaultGateway),
						DhcpEnabled = prerequisiteResultNic[i].Config.DhcpEnabled,
						AllowDhcpChange = prerequisiteResultNic[i].Config.DhcpEnabled,
						IsFrontEnd = true,
						IsMirror = true
					};

					Configuration.NicConfiguration[serverIndex][i].Normalize();

					// The device id becomes the Name of both the step and the action, and it is
					// assigned again on the returned nodes. Adapter actions are then looked up by
					// this name.
					var step = networkingStepNTree.AddChild(new Step { Name = devId, Title = adapterName, TriggersAction = true });
					step.Name = devId;
					var action = networkingActionNTree.AddChild(new InstallationAction { Name = devId, 
						Title = string.Format(BaseOsResources.ConfigureAdapter, adapterName) });
					action.Name = devId;
					// The post-increment keeps the pairs in NIC order after the networking step.
					StepActionMap.Insert(listAddIndex++, new Tuple<NTree<Step>, NTree<Action>>(step, action));
				}

				// Called after all adapter nodes exist, so handler registration runs over the
				// rebuilt tree.
				Parent.SetMethods();
			}
			finally
			{
				stepManager.EndTemplateChange(networkingStepNTree, networkingActionNTree);
			}
		}

		internal void AdapterConfiguration(string[] serverSteps)
		{
			Enumerable.Range(0, serverSteps.Length).ToList().ForEach(i =>
			{
				// Registers '<serverStep>^Networking^Config' for each server step; the handler
				// runs adapter discovery for index i.
				SetMethod(string.Format("{0}^Networking^Config", serverSteps[i]), o =>
				{
					getNetworkConfiguration(i);
					return OperationActionResult.Successful;
				});
			});
		}

		internal void AdapterConfiguration()
		{
			AdapterConfiguration(Configuration.ServerSteps);
		}

		/// <summary>
		/// Builds an iSCSI port description from the edited NIC settings. The same settings are
		/// passed as both port configs, and blank fields become empty address arrays through
		/// getIpArray.
		/// </summary>
		private iSCSIPort getHostPortData(NicConfiguration adapter)
		{
			var hostPortData = new iSCSIPort(adapter.Name, string.Empty, adapter.DeviceId, 0, string.Empty,
				new iSCSIPortConfig(0,
					adapter.DhcpEnabled,
					getIpArray(adapter.Ip),
					getIpArray(adapter.Mask),
					getIpArray(adapter.Gateway),
					getIpArray(adapter.Dns)),
				new iSCSIPortConfig(0,
					adapter.DhcpEnabled,
					getIpArray(adapter.Ip),
					getIpArray(adapter.Mask),
					getIpArray(adapter.Gateway),
					getIpArray(adapter.Dns)));
			return hostPortData;
		}

		public void ConfigureAdapters()
		{
			// Binds handlers to every adapter action present in the tree at call time. On a DHCP
			// adapter the install returns Skipped and the check returns Successful, so only static
			// settings are pushed to the host.
			Actions.AllNodes.Where(AdapterStepProperties.IsAdapterAction).ToList().ForEach(action =>
			{
				SetMethodWithCheck(action.NameKey, o =>
				{
					var adapter = AdapterStepProperties.GetAdapter(Configuration.NicConfiguration, action);
					if(adapter.DhcpEnabled)
					{
						return OperationActionResult.Skipped;
					}
					var act = new NicInstallAction { ComputerName = Configuration.OperationalServer.Host, HostPort = getHostPortData(adapter) };
					NicInstallResult prerequisiteResult = act.Execute();
					return FromResultState(prerequisiteResult.State);
				}, o =>
				{
					var adapter = AdapterStepProperties.GetAdapter(Configuration.NicConfiguration, action);
					if(adapter.DhcpEnabled)
					{
						return OperationActionResult.Successful;
					}
					var prereq = new NicPrerequisite { ComputerName = Configuration.OperationalServer.Host, HostPort = getHostPortData(adapter) };
					NicResult inst = prereq.Execute();
					return FromResultState(inst.State);
				});
			});
		}

		/// <summary>
		/// Each network name becomes an enabled entry with no Ip set. A null input gives an empty
		/// array.
		/// </summary>
		internal static ClusterNetworkConfiguration[] getNetworkConfigurationArray(string[] networks)
		{
			if(networks != null)
			{
				return networks.Select(n => new ClusterNetworkConfiguration { Name = n, IsEnabled = true }).ToArray();
			}
			return new ClusterNetworkConfiguration[0];
		}

		protected void Installation_Cluster_Network()
		{
			SetMethod("Cluster^Network", o =>
			{
				// Asks for the networks shared by both hosts and replaces ClusterConfiguration
				// with one enabled entry per network.
				var proxy = new ClusterNetworkProxy();
				string[] prerequisiteResult = proxy.GetNetwork(new[] { Configuration.Server1.Host, Configuration.Server2.Host });
				Configuration.ClusterConfiguration = getNetworkConfigurationArray(prerequisiteResult);
				return OperationActionResult.Successful;
			});
		}

		/// <summary>
		/// Starts from PortRole.Unknown and ORs in one flag for each property that is set. For
		/// example, a discovered NIC (front-end and mirror) gets Unknown | FrontEnd | Mirror.
		/// </summary>
		private PortRole getRole(PortConfiguration port)
		{
			var role = PortRole.Unknown;
			if(port.IsFrontEnd)
			{
				role |= PortRole.FrontEnd;
			}
			if(port.IsMirror)
			{
				role |= PortRole.Mirror;
			}
			if(port.IsBackEnd)
			{
				role |= PortRole.BackEnd;
			}
			return role;
		}

		/// <summary>
		/// Flattens the NIC and FC configurations of all servers into a single list. NIC entries
		/// are cast to PortConfiguration so the two kinds can be concatenated.
		/// </summary>
		private List<PortConfiguration> getPorts()
		{
			return Configuration.NicConfiguration.AsEnumerable().SelectMany(nic => nic)
				.Cast<PortConfiguration>().Concat(Configuration.FcConfiguration.AsEnumerable().SelectMany(nic => nic)).ToList();
		}

		private PortConfiguration[] getPorts(int i)
		{
			// Returns the ports of one server from Configuration.AllPorts; the index must be
			// within its range.
			return Configuration.AllPorts[i].GetList().ToArray();
		}

		public void Installation_SSV_Roles(string[] serverSteps)
		{
			// Fails only when none of the server's expected ports is presented. A partial miss, or
			// presented ports that are absent from the configuration, gives
			// Successful_WithWarnings listing both sets. For example, with A and B expected and
			// only A seen, the result is a warning naming B; with neither seen, it is Failed.
			Enumerable.Range(0, serverSteps.Length).ToList().ForEach(i =>
			{
				SetMethod(serverSteps[i] + "^Setup^WaitPorts", o =>
				{
					PortConfiguration[] ports = getPorts(i);
					var prereq = new PortPresentedPrerequisite
					{
						ComputerName = Configuration.OperationalServer.Host,
						PhysicalNameList = ports.Select(port => port.PhysicalName).ToArray(),
						Credential = new NetworkCredential(ssvUser, ssvPassword)
					};
					PortPresentedResult inst = prereq.Execute();

					// As a side effect, also sets IsFoundBySSV on each port object passed in.
					string[] notDetectedPorts = GetNotDetectedPorts(ports, inst.ActualPorts);
					if(notDetectedPorts.Any())
					{
						string message = string.Format(BaseOsResources.PortsNotInstalled, string.Join(", ", notDetectedPorts));
						Log.Write(message);
						if(notDetectedPorts.Length == ports.Length)
						{
							o.Details = message;
							return OperationActionResult.Failed;
						}
					}

					string[] notConfiguredPorts = GetNotConfiguredPorts(ports, inst.ActualPorts);
					if(notConfiguredPorts.Any())
					{
						Log.Write(string.Format(BaseOsResources.PortsNotConfigured, string.Join(", ", notConfiguredPorts)));
					}
					if(notConfiguredPorts.Any() || notDetectedPorts.Any())
					{
						// Union removes names that appear in both lists, so each port is listed
						// only once.
						o.Details = string.Format(BaseOsResources.PortsMisconfiguration, string.Join(", ", notDetectedPorts.Union(notConfiguredPorts)));
						return OperationActionResult.Successful_WithWarnings;
					}

					return OperationActionResult.Successful;
				});
			});
		}

		public void Installation_SSVConfig_AssignRoles()
		{
			SetMethodWithCheck("SSVConfig^Roles", o =>
			{
				// Sets the role of each port marked IsFoundBySSV through Server1 and stops at the
				// first failure. PortRolesAssigned is set only when every call succeeds; with no
				// marked ports the loop is empty and the flag is still set.
				foreach(var port in getPorts().Where(port => port.IsFoundBySSV).ToList())
				{
					var action = new ServerPortRoleInstallAction
					{
						ComputerName = Configuration.Server1.Host,
						PhysicalName = port.PhysicalName,
						PortRole = getRole(port),
						Credential = new NetworkCredential(ssvUser, ssvPassword)
					};
					ServerPortRoleInstallResult prerequisiteResult = action.Execute();
					if(prerequisiteResult.State != ResultState.Successful)
					{
						return FromResultState(prerequisiteResult.State);
					}
				}

				Configuration.PortRolesAssigned = true;
				return OperationActionResult.Successful;
			}, o =>
			{
				// The check lambda mirrors the install: it verifies each marked port's role and
				// sets the same flag when all of them match.
				foreach(var port in getPorts().Where(port => port.IsFoundBySSV).ToList())
				{
					var prereq = new ServerPortRolePrerequisite
					{
						ComputerName = Configuration.Server1.Host,
						PhysicalName = port.PhysicalName,
						PortRole = getRole(port),
						Credential = new NetworkCredential(ssvUser, ssvPassword)
					};
					ServerPortRoleResult inst = prereq.Execute();
					if(inst.State != ResultState.Successful)
					{
						return FromResultState(inst.State);
					}
				}

				Configuration.PortRolesAssigned = true;
				return OperationActionResult.Successful;
			});
		}

		private string[] GetNotDetectedPorts(PortConfiguration[] ports, ServerScsiPortData[] actualPorts)
		{
			foreach(var port in ports)
			{
				// Matches PhysicalName case-insensitively, so 'PORT1' matches 'port1'. The
				// unmatched names are returned.
				port.IsFoundBySSV = actualPorts.Any(p => p.PhysicalName.Equals(port.PhysicalName, StringComparison.OrdinalIgnoreCase));
			}
			return ports.Where(p => !p.IsFoundBySSV).Select(p => p.PhysicalName).ToArray();
		}

		private string[] GetNotConfiguredPorts(PortConfiguration[] ports, ServerScsiPortData[] actualPorts)
		{
			// Considers only presented iSCSI and FC ports; other port kinds are ignored.
			ServerScsiPortData[] scsiPorts = actualPorts.Where(p => p is ServeriScsiPortData || p is ServerFcPortData).ToArray();

			Func<ServerScsiPortData, bool> find = port => ports.Any(p => p.PhysicalName.Equals(port.PhysicalName, StringComparison.OrdinalIgnoreCase));
			// Takes the host id from the first presented port that matches a configured port, then
			// reports that host's presented ports that are absent from the configuration. For
			// example, with configured port p1 and presented ports p1 and p9 on host H, the result
			// is p9.
			string serverId = scsiPorts.Where(find).Select(ap => ap.HostId).FirstOrDefault();
			// If no configured port is presented, the host is unknown and every presented SCSI
			// port is reported as not configured.
			if (string.IsNullOrWhiteSpace(serverId))
			{
				Log.Write("Port Roles Configuration -> Cannot detect EvveVex server.");
				return scsiPorts.Select(p => p.PhysicalName).ToArray();
			}

			return scsiPorts.Where(p => serverId.Equals(p.HostId) && !find(p)).Select(p => p.PhysicalName).ToArray();
		}

		protected void Installation_Cluster_SetWitness()
		{
			// Makes the disk with WitnessConfiguration.storageDiskClusterId the cluster witness,
			// and the check lambda runs ClusterWitnessDiskPrerequisite with the same id.
			SetMethodWithCheck("Cluster^Witness^SetWitness", o =>
			{
				var action = new ClusterWitnessDiskInstallAction
				{
					ClusterDiskId = Configuration.WitnessConfiguration.storageDiskClusterId
				};
				return FromResultState(action.Execute().State);
			}, o =>
			{
				var prereq = new ClusterWitnessDiskPrerequisite
				{
					ClusterDiskId = Configuration.WitnessConfiguration.storageDiskClusterId
				};
				return FromResultState(prereq.Execute().State);
			});
		}

		protected void Installation_Cluster_Validation()
		{
			SetMethod("Cluster^Validation", o =>
			{
				var clusterTestPrerequisite = new ClusterTestPrerequisite
				{
					NodeList = new[]{Configuration.Server1.Host, Configuration.Server2.Host}
				};

				// The cluster name is passed to the test only when there is exactly one server
				// step; otherwise only the node list is tested.
				if(Configuration.ServerSteps.Length == 1)
				{
					clusterTestPrerequisite.ClusterName = Configuration.ClusterName;
				}

				ClusterTestResult prerequisiteResult = clusterTestPrerequisite.Execute();

				// The report is copied locally. When the copy returns a path, the details become a
				// clickable link; otherwise they are left unchanged.
				string link = Report.CopyLocal(prerequisiteResult.ReportFile.FullName);
				if(link != null)
				{
					o.Details = new ActionDetails { Text = BaseOsResources.CopyPathToClipBoard, Link = link, Type = ActionDetailsType.ActionLink };
				}

				Log.Write(string.Format("Cluster validation results: ValidationResult - {0}, Result - {1}, ResultDescription - {2}, AggregateResult - {3}",
					prerequisiteResult.ValidationResult, prerequisiteResult.Result, prerequisiteResult.ResultDescription, prerequisiteResult.AggregateResult));

				// The action's result is derived from the cluster test result by
				// EngineActionConverter, after the full result fields have been logged.
				return EngineActionConverter.FromClusterTestResult(prerequisiteResult);
			});
		}

		public void ConfigureCache()
		{
			// Registers three actions for each server step: prepare reboot, set cache size, and
			// start. CacheSize[i] is a number of gigabytes turned into a DataSize text, so '2'
			// becomes '2GB'.
			Enumerable.Range(0, Configuration.ServerSteps.Length).ToList().ForEach(i =>
			{
				SetMethod(Configuration.ServerSteps[i] + "^Setup^PrepareReboot", o =>
				{
					var action = new ExecutiveShutdownDirtyInstallAction { ComputerName = Configuration.Server1.Host };
					ExecutiveShutdownDirtyInstallResult prerequisiteResult = action.Execute();
					return FromResultState(prerequisiteResult.State);
				});
				SetMethod(Configuration.ServerSteps[i] + "^Setup^CacheSize", o =>
				{
					var action = new ServerCacheInstallAction
					{
						ComputerName = Configuration.Server1.Host,
						Credential = new NetworkCredential(ssvUser, ssvPassword),
						ServerName = Configuration.WorkingNode,
						CacheSize = new DataSize(string.Format("{0}GB", Configuration.CacheSize[i]))
					};
					ServerCacheInstallResult prerequisiteResult = action.Execute();
					return FromResultState(prerequisiteResult.State);
				});
				SetMethod(Configuration.ServerSteps[i] + "^Setup^StartVirt", o =>
				{
					var action = new ServerStartInstallAction
					{
						ComputerName = Configuration.Server1.Host,
						ServerName = Configuration.WorkingNode
					};
					ServerStartInstallResult prerequisiteResult = action.Execute();
					return FromResultState(prerequisiteResult.State);
				});
			});
		}
	}
}
