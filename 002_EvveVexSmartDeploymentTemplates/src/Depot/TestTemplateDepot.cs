/*
 * Supplies a test catalogue that mirrors MainTemplateDepot entry for entry: the same 22 titles and
 * descriptions in the same order, each paired with a test template type instead of the production
 * one. Nothing is checked on the machine; ResetAvailability simply enables every entry and never
 * touches Weight. The test depot therefore lists every template regardless of operating system,
 * update state or installed components. Selection uses the same SelectionTemplate type as the main
 * depot.
 */
using System;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Templates.Selection;
using EvveVex.SmartDeployment.Templates.Test;

namespace EvveVex.SmartDeployment.Templates.Depot
{
    /// <summary>
    /// Overrides the same three members as MainTemplateDepot, so it can stand wherever a
    /// TemplateDepot is expected.
    /// </summary>
    public sealed class TestTemplateDepot : TemplateDepot
    {
        /// <summary>
        /// Static array shared by all instances. Because ResetAvailability only ever sets Enabled
        /// to true, no code here turns an entry back off.
        /// </summary>
        private static readonly TemplateMetadata[] Metadata =
        {
            new TemplateMetadata
            {
                // Each entry reuses the production resource strings, so the test list shows the
                // same texts as MainTemplateDepot at the same positions.
                Type = typeof(InstallTestTemplate),
                Title = Resources.SelfGuidedInstallationTemplateTitle,
                Description = Resources.SelfGuidedInstallationTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(HAPairTestTemplate),
                Title = Resources.HAPairTemplateTitle,
                Description = Resources.HAPairTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(HAPairAddTestTemplate),
                Title = Resources.HAPairAddTemplateTitle,
                Description = Resources.HAPairAddTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(BaseOsShareTestTemplate),
                Title = Resources.NASSANClusteredStorageTemplateTitle,
                Description = Resources.NASSANClusteredStorageTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(BaseOsShareNodeTestTemplate),
                Title = Resources.NASSANClusteredStorageNodeTemplateTitle,
                Description = Resources.NASSANClusteredStorageNodeTemplateDescription
            },

            new TemplateMetadata
            {
                Type = typeof(BaseOsVMTestTemplate), 
                Title = Resources.ClusteredVMStorageTemplateTitle,
                Description = Resources.ClusteredVMStorageTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(BaseOsVmNodeTestTemplate),
                Title = Resources.ClusteredVMStorageNodeTemplateTitle,
                Description = Resources.ClusteredVMStorageNodeTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VdiTestTemplate),
                Title = Resources.VdiTemplateTitle, 
                Description = Resources.VdiTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(ServerSideTestTemplate), 
                Title = Resources.VirtualSANNodeTemplateTitle,
                Description = Resources.VirtualSANNodeTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(ServerSideAddTestTemplate),
                Title = Resources.VirtualSANNodeAddedTemplateTitle,
                Description = Resources.VirtualSANNodeAddedTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(TwoSharesTestTemplate),
                Title = Resources.NewShareTemplateTitle,
                Description = Resources.NewShareTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VmTestTemplate),
                Title = Resources.NewVMTemplateTitle,
                Description = Resources.NewVMTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VDiskAddTestTemplate),
                Title = Resources.NewVDiskTemplateTitle,
                Description = Resources.NewVDiskTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(UpdateTestTemplate),
                Title = Resources.UpdateTemplateTitle,
                Description = Resources.UpdateTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(ConsoleTestTemplate),
                Title = Resources.ConsoleTemplateTitle,
                Description = Resources.ConsoleTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(HostIntegrationTestTemplate),
                Title = Resources.HostIntegrationTemplateTitle,
                Description = Resources.HostIntegrationTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(SmpProviderTestTemplate),
                Title = Resources.SmpProviderTemplateTitle,
                Description = Resources.SmpProviderTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(SmpStorageArrayTestTemplate),
                Title = Resources.SmpStorageArrayTemplateTitle,
                Description = Resources.SmpStorageArrayTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(SmpProviderUpdateTestTemplate),
                Title = Resources.SmpProviderUpdateTemplateTitle,
                Description = Resources.SmpProviderUpdateTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VasaProviderTestTemplate),
                Title = Resources.VasaProviderTemplateTitle,
                Description = Resources.VasaProviderTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VasaProviderNodeTestTemplate),
                Title = Resources.VasaProviderNodeTemplateTitle,
                Description = Resources.VasaProviderNodeTemplateDescription
            },
            
            new TemplateMetadata
            {
                Type = typeof(VasaProviderUpdateTestTemplate),
                Title = Resources.VasaProviderUpdateTemplateTitle,
                Description = Resources.VasaProviderUpdateTemplateDescription
            }
        };

        /// <summary>
        /// A fresh object holding only the type on every read, so any flag set on a returned
        /// instance is lost by the next read.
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
        /// Returns the static array itself, not a copy, so an Enabled change made through any
        /// holder is seen by every instance.
        /// </summary>
        public override TemplateMetadata[] Templates => Metadata;

        /// <summary>
        /// Needs no data collection and no particular call order, since the result is the same on
        /// every machine and on every call.
        /// </summary>
        public override void ResetAvailability()
        {
            // Array.ForEach visits all 22 entries. Weight is left as it was, so this depot ranks
            // no entry above another.
            Array.ForEach(Templates, t => t.Enabled = true);
        }
    }
}
