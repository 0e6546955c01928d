/*
 * Builds an action template that validates an SMP node and then registers a storage array with it.
 * The node steps first prove the host answers a system-info query and then check that the product
 * with the known upgrade code is installed. The fragment's array steps connect to the array host
 * and check its product type, minimum build and owner role, then register the array with the node.
 * Steps pass state through the configuration's connection Succeeded flags, so a later step returns
 * NotSelected when its connection step failed. Every array step also returns NotSelected when Skip
 * is set.
 */
using System;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.SMP;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.SMP
{
	public class SmpStorageArrayTemplate : ActionTemplate<SmpStorageArrayConfiguration>
	{
		public SmpStorageArrayTemplate()
		{
			StorageArrayFragment = new SmpStorageArrayTemplateFragment(this);
		}

		public SmpStorageArrayTemplateFragment StorageArrayFragment { get; private set; }

		public override string[] Meta
		{
			get
			{
				return ApplyFragments(new[]
				{
					Resources.SmpStorageArray
				});
			}
		}

		/// <summary>
		/// Node steps are keyed under "Node", while the array steps get a null key, so their names
		/// start at "StorageArray".
		/// </summary>
		public override void SetMethods()
		{
			ValidateNode(
				"Node",
				Configuration);

			StorageArrayFragment.AddArray(
				Configuration);
		}

		public void ValidateNode(ISmpStorageArrayConfiguration configuration)
		{
			ValidateNode(
				null,
				configuration);
		}

		/// <summary>
		/// The key is joined with "^" and trimmed, so a null key gives "Connection" and "Node"
		/// gives "Node^Connection".
		/// </summary>
		public void ValidateNode(string actionKey, ISmpStorageArrayConfiguration configuration)
		{
			SetMethod(
				$"{actionKey}^Connection".Trim('^'),
				delegate(OperationAction parent)
				{
					// The flag is reset before trying, so a repeated run that fails does not keep
					// an earlier success.
					configuration.NodeConnection.Succeeded = false;

					var getSystemInfoAction =
						new GetSystemInfoInstallAction
						{
							ComputerName = configuration.NodeConnection.Host,
							Credential = configuration.NodeConnection.Credential
						};

					// Only an exception counts as failure; the returned system info is not
					// inspected.
					try
					{
						getSystemInfoAction.Execute();

						configuration.NodeConnection.Succeeded = true;

						Log.Write(
							$"connected to host: {configuration.NodeConnection.Host}");
					}
					catch(Exception e)
					{
						Log.Write(e.Message);

						parent.Details.Text =
							$"{e.Message}";

					    return OperationActionResult.Cancelled;
					}

					return OperationActionResult.Finished;
				});

			SetMethod(
				$"{actionKey}^Detect".Trim('^'),
				delegate(OperationAction parent)
				{
					// Without a successful connection the detection step is skipped rather than
					// failed.
					if (!configuration.NodeConnection.Succeeded)
						return OperationActionResult.NotSelected;

					var productCheck =
						new ProductPrerequisite
						{
							ComputerName = configuration.NodeConnection.Host,
							Credential = configuration.NodeConnection.Credential,
							MsiPackageUpgradeCode = SmpProviderInfo.MsiPackageUpgradeCode
						};

					var detection =
						productCheck.Execute();

					if (detection.State != ResultState.Success)
					{
						parent.Details.Text =
							string.Format(
								SmpResources.RequireInstalledSoftwareFailed);

						return OperationActionResult.Cancelled;
					}

					Log.Write(
						$"DetectedVersion: {detection.DetectedVersion}");

					return OperationActionResult.Finished;
				});
		}
	}

	public class SmpStorageArrayTemplateFragment
		: TemplateFragmentBase
	{
		// ReSharper disable once NotNullMemberIsNotInitialized
		public SmpStorageArrayTemplateFragment(
			MetaTemplate parent)
			: base(parent)
		{
		}
		
		private static readonly Version
			MinExecutiveBuild = new Version(15, 0, 500, 0);

		public virtual void AddArray(
			ISmpStorageArrayConfiguration configuration)
		{
			AddArray(
				null,
				configuration);
		}

		/// <summary>
		/// With a null key the step names are "StorageArray^Connection", "StorageArray^Product" and
		/// so on; with "X" they become "X^StorageArray^Connection".
		/// </summary>
		public virtual void AddArray(
			string actionKey,
			ISmpStorageArrayConfiguration configuration)
		{
			SetMethod(
				$"{actionKey}^StorageArray^Connection".Trim('^'),
				delegate(OperationAction parent)
				{
					if (configuration.Skip)
						return OperationActionResult.NotSelected;

					// Reset first so that only a connection in this run lets the later array steps
					// proceed.
					configuration.StorageArrayConnection.Succeeded =
						false;

					var connectionPrerequisite =
						new ExecutiveConnectionPrerequisite
						{
							ComputerName = configuration.StorageArrayConnection.Host,
							Credential = configuration.StorageArrayConnection.Credential
						};

					try
					{
						connectionPrerequisite.Execute();

						configuration.StorageArrayConnection.Succeeded =
							true;

						Log.Write(
							$"connected: {configuration.StorageArrayConnection.Host}");
					}
					catch (Exception e)
					{
						Log.Write(e.Message);

						parent.Details.Text =
							$"{e.Message}";

						return OperationActionResult.Cancelled;
					}

					return OperationActionResult.Finished;
				});

			SetMethod(
				$"{actionKey}^StorageArray^Product".Trim('^'),
				delegate(OperationAction parent)
				{
					if (configuration.Skip)
						return OperationActionResult.NotSelected;

					if (!configuration.StorageArrayConnection.Succeeded)
						return OperationActionResult.NotSelected;

					var productCheck =
						new ExecutiveProductPrerequisite
						{
							ComputerName = configuration.StorageArrayConnection.Host,
							Credential = configuration.StorageArrayConnection.Credential,
							ProductTypes = new[]
							{
								"Standard",
								"VSAN"
							}
						};

					var detection =
						productCheck.Execute();

					if (detection.State != ResultState.Success)
					{
						// The message lists the two accepted product types, giving "Standard,
						// VSAN".
						parent.Details.Text =
							string.Format(
								Resources.ProductTypeFailedMessage,
								string.Format(
									"{0}, {1}",
									"Standard",
									"VSAN"));

						return
							OperationActionResult.Cancelled;
					}

					return
						OperationActionResult.Finished;
				});

			SetMethod(
				$"{actionKey}^StorageArray^Version".Trim('^'),
				delegate(OperationAction parent)
				{
					if (configuration.Skip)
						return OperationActionResult.NotSelected;

					if (!configuration.StorageArrayConnection.Succeeded)
						return OperationActionResult.NotSelected;

					if (SSVHelper.GetVersion(configuration.StorageArrayConnection.Host, configuration.StorageArrayConnection.Credential) < MinExecutiveBuild)
					{
						parent.Details.Text =
							string.Format(
								Resources.MinBuildFailedMessage,
								configuration.StorageArrayConnection.Host,
								MinExecutiveBuild);

						return OperationActionResult.Cancelled;
					}
					return OperationActionResult.Finished;
				});

			SetMethod(
				$"{actionKey}^StorageArray^UserRole".Trim('^'),
				delegate(OperationAction parent)
				{
					if (configuration.Skip)
						return OperationActionResult.NotSelected;

					if (!configuration.StorageArrayConnection.Succeeded)
						return OperationActionResult.NotSelected;

					var validation =
						new UserInRolePrerequisite
						{
							ComputerName = configuration.StorageArrayConnection.Host,
							Credential = configuration.StorageArrayConnection.Credential,
							UserRoleId = DcsUserRoleInfo.OwnersRoleId
						};

					var validationResult =
						validation.Execute();

					// Unlike the other checks, the role result state is mapped directly rather
					// than to Finished or Cancelled.
					return FromResultState(
						validationResult.State);
				});

			SetMethod(
				$"{actionKey}^StorageArray^Add".Trim('^'),
				delegate(OperationAction parent)
				{
					if (configuration.Skip)
						return OperationActionResult.NotSelected;

					if (!configuration.StorageArrayConnection.Succeeded)
						return OperationActionResult.NotSelected;
					
					// Registration pairs the array's host and credential with the node's, so it
					// relies on NodeConnection values from the node steps.
					var invokeRegistration =
						new RegisterSmpStorageArrayInstallAction
						{
							ExecutiveServer = configuration.StorageArrayConnection.Host,
							ExecutiveCredential = configuration.StorageArrayConnection.Credential,
                            SmpNode = configuration.NodeConnection.Host,
                            SmpCredential = configuration.NodeConnection.Credential
                        };

					try
					{
						invokeRegistration.Execute();
					}
					catch (Exception e)
					{
						// The inner exception's message is shown when present, while the log keeps
						// the full exception text.
						parent.Details.Text =
							$"{(e.InnerException == null ? e.Message : e.InnerException.Message)}";

						Log.Write(
							e.ToString());

						return OperationActionResult.Cancelled;
					}

					return OperationActionResult.Finished;
				});
		}
	}
}
