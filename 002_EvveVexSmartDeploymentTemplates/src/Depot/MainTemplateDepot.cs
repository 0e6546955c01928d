/*
 * Builds the fixed catalogue of deployment templates with their localized titles and descriptions,
 * and on each ResetAvailability call decides which templates are enabled and how they are weighted
 * on the local machine. ResetAvailability first calls CollectData. CollectData runs parallel tasks
 * that check update availability, read the Windows version and product type through WMI, and
 * detect two installed components, then stores the results in private fields. ResetAvailability
 * then applies a series of SetEnabled and SetWeight calls whose order matters, because a later
 * call overwrites an earlier one for the same template. All flags live on the static Metadata
 * entries, so every instance sees the same state.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM;
using EvveVex.SmartDeployment.Templates.Cluster.TwoShares;
using EvveVex.SmartDeployment.Templates.Cluster.VM;
using EvveVex.SmartDeployment.Templates.Console;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.HostIntegration;
using EvveVex.SmartDeployment.Templates.Selection;
using EvveVex.SmartDeployment.Templates.SMP;
using EvveVex.SmartDeployment.Templates.SSV.HAPair;
using EvveVex.SmartDeployment.Templates.SSV.HAPairAdd;
using EvveVex.SmartDeployment.Templates.SSV.Install;
using EvveVex.SmartDeployment.Templates.SSV.ServerSide;
using EvveVex.SmartDeployment.Templates.SSV.ServerSideAdd;
using EvveVex.SmartDeployment.Templates.SSV.VDiskAdd;
using EvveVex.SmartDeployment.Templates.Update;
using EvveVex.SmartDeployment.Templates.VasaProvider;

namespace EvveVex.SmartDeployment.Templates.Depot
{
    public sealed class MainTemplateDepot : TemplateDepot
    {
        /// <summary>
        /// Static, so the Enabled and Weight values that ResetAvailability writes are held on
        /// entries shared by every MainTemplateDepot instance and by anyone who reads Templates.
        /// </summary>
        private static readonly TemplateMetadata[] Metadata =
        {
            new TemplateMetadata
            {
                // Type is the key that SetEnabled and SetWeight match on; Title and Description
                // are the texts shown for the entry.
                Type = typeof(InstallTemplate),
                Title = Resources.SelfGuidedInstallationTemplateTitle,
                Description = Resources.SelfGuidedInstallationTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(HAPairTemplate),
                Title = Resources.HAPairTemplateTitle,
                Description = Resources.HAPairTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(HAPairAddTemplate),
                Title = Resources.HAPairAddTemplateTitle,
                Description = Resources.HAPairAddTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(BaseOsShareTemplate),
                Title = Resources.NASSANClusteredStorageTemplateTitle,
                Description = Resources.NASSANClusteredStorageTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(BaseOsShareNodeTemplate),
                Title = Resources.NASSANClusteredStorageNodeTemplateTitle,
                Description = Resources.NASSANClusteredStorageNodeTemplateDescription
            },

            new TemplateMetadata
            {
                Type = typeof(BaseOsVMTemplate), 
                Title = Resources.ClusteredVMStorageTemplateTitle,
                Description = Resources.ClusteredVMStorageTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(BaseOsVmNodeTemplate),
                Title = Resources.ClusteredVMStorageNodeTemplateTitle,
                Description = Resources.ClusteredVMStorageNodeTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VdiTemplate),
                Title = Resources.VdiTemplateTitle, 
                Description = Resources.VdiTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(ServerSideTemplate), 
                Title = Resources.VirtualSANNodeTemplateTitle,
                Description = Resources.VirtualSANNodeTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(ServerSideAddTemplate),
                Title = Resources.VirtualSANNodeAddedTemplateTitle,
                Description = Resources.VirtualSANNodeAddedTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(TwoSharesTemplate),
                Title = Resources.NewShareTemplateTitle,
                Description = Resources.NewShareTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VmTemplate),
                Title = Resources.NewVMTemplateTitle,
                Description = Resources.NewVMTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VDiskAddTemplate),
                Title = Resources.NewVDiskTemplateTitle,
                Description = Resources.NewVDiskTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(UpdateTemplate),
                Title = Resources.UpdateTemplateTitle,
                Description = Resources.UpdateTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(ConsoleTemplate),
                Title = Resources.ConsoleTemplateTitle,
                Description = Resources.ConsoleTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(HostIntegrationTemplate),
                Title = Resources.HostIntegrationTemplateTitle,
                Description = Resources.HostIntegrationTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(SmpProviderTemplate),
                Title = Resources.SmpProviderTemplateTitle,
                Description = Resources.SmpProviderTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(SmpStorageArrayTemplate),
                Title = Resources.SmpStorageArrayTemplateTitle,
                Description = Resources.SmpStorageArrayTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(SmpProviderUpdateTemplate),
                Title = Resources.SmpProviderUpdateTemplateTitle,
                Description = Resources.SmpProviderUpdateTemplateDescription
            },

            new TemplateMetadata
            {
                Type = typeof(VasaProviderTemplate),
                Title = Resources.VasaProviderTemplateTitle,
                Description = Resources.VasaProviderTemplateDescription
            },

            new TemplateMetadata
            {
                Type = typeof(VasaProviderNodeTemplate),
                Title = Resources.VasaProviderNodeTemplateTitle,
                Description = Resources.VasaProviderNodeTemplateDescription
            },

            new TemplateMetadata
            {
                Type = typeof(VasaProviderUpdateTemplate),
                Title = Resources.VasaProviderUpdateTemplateTitle,
                Description = Resources.VasaProviderUpdateTemplateDescription
            }
        };

        /// <summary>
        /// Built afresh on every read, so it carries no Enabled or Weight state and
        /// ResetAvailability never touches it.
        /// </summary>
        public override TemplateMetadata SelectionTemplate
        {
            get
            {
                return new TemplateMetadata
                {
                    Type = typeof (SelectionTemplate)
                };
            }
        }

        /// <summary>
        /// Returns the static array itself rather than a copy, so element changes made here or by a
        /// caller are visible everywhere.
        /// </summary>
        public override TemplateMetadata[] Templates => Metadata;

        /// <summary>
        /// These fields are filled by CollectData and read only by ResetAvailability, so they hold
        /// defaults until CollectData has run.
        /// </summary>
        private UpdateAvailability _updateAvailability;
        /// <summary>
        /// Falls back to version 0.0 when the WMI query faults, which fails every version check in
        /// ResetAvailability.
        /// </summary>
        private Version _systemVersion;
        private bool _isServer;
        private bool _wikInstalled;
        private bool _smpInstalled;

        /// <summary>
        /// Each of the 22 entries appears in at least one group below, so Enabled is reassigned on
        /// every call and does not depend on earlier flags. Weights are only ever set, never
        /// cleared, so a weight assigned in an earlier call stays on the shared entry.
        /// </summary>
        public override void ResetAvailability()
        {
            // These 11 templates are enabled unconditionally, and none of the later steps disables
            // them.
            var HIandSMPTypes = new[]
            {
                typeof (HostIntegrationTemplate),
                typeof(SmpProviderTemplate),
                typeof(SmpStorageArrayTemplate),
                typeof(SmpProviderUpdateTemplate),
                typeof(ConsoleTemplate),
                typeof(HAPairTemplate),
                typeof(HAPairAddTemplate),
                typeof(UpdateTemplate),
                typeof(VasaProviderTemplate),
                typeof(VasaProviderNodeTemplate),
                typeof(VasaProviderUpdateTemplate)
            };
            
            SetEnabled(HIandSMPTypes, true);

            // These templates also need a server at V2012R2 or later. The check after the switch
            // disables them otherwise, overriding whatever the switch set.
            var nasTypes = new[]
            {
                typeof(BaseOsShareTemplate),
                typeof(BaseOsShareNodeTemplate),
                typeof(BaseOsVMTemplate),
                typeof(BaseOsVmNodeTemplate),
                typeof(VdiTemplate),
                typeof(VmTemplate),
                typeof(TwoSharesTemplate)
            };

            // InstallTemplate alone, which requires a server at V2008R2 or later.
            var gridTypes = new[]
            {
                typeof(InstallTemplate)
            };

            var nodeTypes = new[]
            {
                typeof(ServerSideTemplate),
                typeof (ServerSideAddTemplate),
            };

            // Enabled only for NotAvailable and for the default branch; Available and NotSupported
            // disable them.
            var distributedTypes = new[]
            {
                typeof(InstallTemplate),
                typeof(BaseOsShareTemplate),
                typeof(BaseOsShareNodeTemplate),
                typeof(BaseOsVMTemplate),
                typeof(BaseOsVmNodeTemplate),
                typeof(VdiTemplate),
            };

            // Enabled in every case except NotAvailable.
            var convergedTypes = new[]
            {
                typeof(VmTemplate),
                typeof(VDiskAddTemplate),
                typeof(TwoSharesTemplate),
            };

            // Must run before the switch, because the switch and the checks after it read the
            // fields that CollectData sets.
            CollectData();
            switch (_updateAvailability)
            {
                // Available and NotSupported differ only in that Available also raises
                // UpdateTemplate to weight 100; both lower HostIntegration and Console to -100.
                case UpdateAvailability.Available:
                    SetEnabled(distributedTypes, false);
                    SetEnabled(convergedTypes, true);
                    SetWeight(new[]{ typeof(UpdateTemplate) }, 100);
                    SetWeight(new[]{ typeof(HostIntegrationTemplate) }, -100);
                    SetWeight(new[]{ typeof(ConsoleTemplate) }, -100);
                    break;

                case UpdateAvailability.NotAvailable:
                    SetEnabled(distributedTypes, true);
                    SetEnabled(convergedTypes, false);
                    break;

                case UpdateAvailability.NotSupported: 
                    SetEnabled(distributedTypes, false);
                    SetEnabled(convergedTypes, true);
                    SetWeight(new[] { typeof(HostIntegrationTemplate) }, -100);
                    SetWeight(new[] { typeof(ConsoleTemplate) }, -100);
                    break;

                // Reached by any other value, including Unknown, which CollectData sets when the
                // update check faults; in that case both groups stay enabled.
                default : 
                    SetEnabled(distributedTypes, true);
                    SetEnabled(convergedTypes, true);
                    break;
            }
            
            // Runs after the switch so it can turn off templates the switch enabled. Example: on a
            // server below V2012R2 with NotAvailable, the switch enables the BaseOs templates and
            // this line disables them again, while InstallTemplate stays on if the version is at
            // least V2008R2. TwoSharesTemplate and VmTemplate sit in both nasTypes and
            // convergedTypes, so either step can disable them.
            if (_systemVersion < WindowsVersions.V2012R2 || !_isServer)
                SetEnabled(nasTypes, false);

            if (_systemVersion < WindowsVersions.V2008R2 || !_isServer)
                SetEnabled(gridTypes, false);

            // The node templates are enabled exactly when the version is at least V2012R2; unlike
            // the two checks above, this one does not exclude workstations.
            SetEnabled(_systemVersion < WindowsVersions.V2012R2 ? nodeTypes : nodeTypes, _systemVersion >= WindowsVersions.V2012R2);

            // Comes after the switch, so a detected component raises HostIntegration to 100 and
            // overrides the -100 set for Available or NotSupported.
            if (_wikInstalled)
                SetWeight(new[] { typeof(HostIntegrationTemplate) }, 100);

            // Raises both SMP entries together, with no lowering step anywhere to undo it on a
            // later call.
            if (_smpInstalled)
            {
                SetWeight(new[] {typeof(SmpProviderUpdateTemplate)}, 100);
                SetWeight(new[] {typeof(SmpStorageArrayTemplate)}, 100);
            }
                
        }

        /// <summary>
        /// Matches entries by exact Type through Contains. Types absent from Metadata are ignored,
        /// and an empty array changes nothing.
        /// </summary>
        private void SetEnabled(Type[] types, bool enabled)
        {
            foreach (var metadata in Templates
                .Where(templateInfo => types.Contains(templateInfo.Type)))
                metadata.Enabled = enabled;
        }

        /// <summary>
        /// Uses the same matching as SetEnabled and overwrites Weight rather than adding to it.
        /// </summary>
        private void SetWeight(Type[] types, int weight)
        {
            foreach (var metadata in Templates
                .Where(templateInfo => types.Contains(templateInfo.Type)))
                metadata.Weight = weight;
        }

        /// <summary>
        /// Starts four checks as thread-pool tasks so the slow ones overlap, waits for all of them,
        /// then reads each result or a fallback value.
        /// </summary>
        private void CollectData()
        {
            var updateTask = Task.Run(() => UpdateTemplate.GetUpdateAvailability());

            var baseOsTask = Task.Run(() =>
            {
                // WMI path to the single Win32_OperatingSystem instance. A ProductType of 1 means
                // a workstation, so any other value counts as a server.
                var os = new ManagementObject(@"Win32_OperatingSystem=@");
                return new
                {
                    Version = new Version((string)os["Version"]),
                    IsServer = (uint)os["ProductType"] != 1,
                };
            });

            var wikTask = Task.Run(() => HostIntegrationTemplate.Detect());
            var smpTask = Task.Run(() => SmpProviderUpdateTemplate.Detect());
            
            try
            {
                // WaitAll waits for every task to finish even when one fails, then throws a single
                // AggregateException. Catching it lets the fallback assignments below run instead
                // of aborting the reset.
                Task.WaitAll(updateTask, baseOsTask, wikTask, smpTask);
            }
            catch (AggregateException ex)
            {
                Log.Write($"Unable to collect template availability data:\n {ex}");
            }

            // Result is read only from tasks that did not fault, since reading a faulted task's
            // Result would throw. The fallbacks are Unknown, version 0.0 and false; a failed OS
            // query therefore disables the NAS, Install and node templates.
            _updateAvailability = updateTask.IsFaulted ? UpdateAvailability.Unknown : updateTask.Result;
            _systemVersion = baseOsTask.IsFaulted ? new Version() : baseOsTask.Result.Version;
            _isServer = baseOsTask.IsFaulted ? false : baseOsTask.Result.IsServer;
            _wikInstalled = wikTask.IsFaulted ? false : wikTask.Result;
            _smpInstalled = smpTask.IsFaulted ? false : smpTask.Result;
        }
    }
}
