/*
 * Pairs the base OS configuration with a cluster virtual-machine configuration and keeps both in
 * step. Restore, Store, Default and Validate each handle the base part first and the VM part
 * second. GetSummary produces either the base summary or, for the "BaseOsVM" name, a report of
 * cluster and VM settings.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VM
{
    using System.Collections.Generic;
    using System.Text;
    using EvveVex.SmartDeployment.Engine.Common;
    using EvveVex.SmartDeployment.Engine.Common.Validation;
    using EvveVex.SmartDeployment.Engine.Model;
    using EvveVex.SmartDeployment.Engine.Model.Config;
    using EvveVex.SmartDeployment.Templates.Cluster.VM;

    public class Configuration : Templates.BaseOs.Configuration
    {
        // in addition to the base config, maintain a virtualmachine config
        public Cluster.VM.Configuration VMConfiguration = new Cluster.VM.Configuration();

        public override bool Restore(string name, string value)
        {
            // A pair is offered to the VM configuration only when the base does not claim it, and
            // the method returns true in every case, whatever either part did with the pair.
            if (!base.Restore(name, value))
            {
                VMConfiguration.Restore(name, value);
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            VMConfiguration.Store(storage);
        }

        public override void Default()
        {
            base.Default();
            VMConfiguration.Default();
        }

        public override IEnumerable<ValidationResult> Validate()
        {
            // Base results are yielded before VM results, and because this is an iterator nothing
            // is checked until a caller enumerates it.
            foreach (ValidationResult item in base.Validate())
            {
                yield return item;
            }

            foreach (ValidationResult item in VMConfiguration.Validate())
            {
                yield return item;
            }
        }

        public override ConfigurationReport GetSummary(string summaryName)
        {
            // A null, empty or whitespace name returns the base summary unchanged.
            if (string.IsNullOrWhiteSpace(summaryName))
            {
                return base.GetSummary(summaryName);
            }

            var summary = new ConfigurationReport();

            // Equals here is case-sensitive, so only the exact "BaseOsVM" fills the report, and
            // any other non-blank name gets an empty report.
            if (summaryName.Equals("BaseOsVM"))
            {
                summary.Items.Add(new ConfigurationReportItem
                {
                    Name = ConfigurationBase.CLUSTER_NAME,
                    Description = ClusterName
                });

                // The virtual machine name row shows StorageDiskName.
                summary.Items.Add(new ConfigurationReportItem
                {
                    Name = ConfigurationBase.VIRTUAL_MACHINE_NAME,
                    Description = VMConfiguration.StorageDiskName
                });

                summary.Items.Add(new ConfigurationReportItem
                {
                    Name = ConfigurationBase.VIRTUAL_MACHINE_STORAGE_SIZE,
                    Description = VMConfiguration.StorageDiskSize
                });

                // Any SubType other than Generation1 is shown as "Generation 2".
                summary.Items.Add(new ConfigurationReportItem
                {
                    Name = ConfigurationBase.VIRTUAL_MACHINE_GENERATION,
                    Description = VMConfiguration.SubType == VirtualMachineSubType.Generation1 ? "Generation 1" : "Generation 2"
                });

                summary.Items.Add(new ConfigurationReportItem
                {
                    Name = ConfigurationBase.DATA_DEDUP,
                    Description = VMConfiguration.EnableDedupe ? "Enabled" : "Disabled"
                });

                summary.Items.Add(new ConfigurationReportItem
                {
                    Name = ConfigurationBase.SERVER_NAME_FOR_SMB,
                    Description = VMConfiguration.ScaleoutFileServerName
                });
            }

            return summary;
        }
    }
}
