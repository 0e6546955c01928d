/*
 * Extends the scale-out share configuration with a virtual machine id and a Hyper-V generation,
 * reusing StorageDiskName as the machine's name. Restore and Store defer to the base class first
 * and then handle VMId and SubType. Validate adds a NetBIOS name check on the disk name after the
 * base checks, and GetSummary builds a fixed five-item report.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Helpers;
using System.Collections.Generic;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.Cluster.VM
{
    /// <summary>
    /// Configuration of the Cluster HA VM
    /// </summary>
    public class Configuration : ScaleoutShare.Configuration
    {
        /// <summary>
        /// VMId starts as null. CreateVM in TemplateFragment fills it from the install result, and
        /// the HA step reads it. It is also persisted through Store and Restore.
        /// </summary>
        internal string VMId = null;

        public VirtualMachineSubType SubType
        {
            get;
            set;
        }

        public Configuration()
            : base()
        {
            // New configurations default to Generation1 until a stored SubType is restored.
            SubType = VirtualMachineSubType.Generation1;
        }

        #region StorableContainer

        /// <see cref="StorableContainer.Restore"/>.
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case "VMId":
                    VMId = RestoreString(value);
                    break;

                case "SubType":
                    // Enum.Parse accepts a member name or a numeric string and is case-sensitive
                    // here. An empty or unknown value throws instead of returning false.
                    SubType = (VirtualMachineSubType)System.Enum.Parse(typeof(VirtualMachineSubType), value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <see cref="StorableContainer.Store"/>.
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, "VMId", VMId);
            // VMId and SubType are written after the base settings, and their keys match the case
            // labels in Restore.
            StoreValue(storage, "SubType", SubType);
        }

        #endregion StorableContainer

        #region IWithValidation

        /// <see cref="IWithValidation.Validate"/>
        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (ValidationResult result in base.Validate())
                yield return result;
            // StorageDiskName also becomes the virtual machine's name in CreateVM, so it must pass
            // Validator.CheckNetbiosName. The check's message is reported under the
            // StorageDiskName key.
            if (!Validator.CheckNetbiosName(StorageDiskName, out string message))
                yield return new ValidationResult("StorageDiskName", message);
        }


        #endregion IWithValidation

        #region IWithSummary

        /// <see cref="Engine.Common.IWithSummary.GetSummary"/>.
        public override ConfigurationReport GetSummary(string summaryName)
        {
            return new ConfigurationReport()
            {
                Items = {
                    new ConfigurationReportItem()
                    {
                        // StorageDiskName is shown as the machine name. Any SubType other than
                        // Generation1 is shown as "Generation 2", and summaryName is not used.
                        Name = ConfigurationBase.VIRTUAL_MACHINE_NAME,
                        Description = StorageDiskName
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VIRTUAL_MACHINE_STORAGE_SIZE,
                        Description = StorageDiskSize
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.VIRTUAL_MACHINE_GENERATION,
                        Description = SubType == VirtualMachineSubType.Generation1 ? "Generation 1" : "Generation 2"
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.DATA_DEDUP,
                        Description = EnableDedupe ? "Enabled" : "Disabled"
                    },
                    new ConfigurationReportItem()
                    {
                        Name = ConfigurationBase.SERVER_NAME_FOR_SMB,
                        Description = ScaleoutFileServerName
                    },


                }
            };
        }

        #endregion IWithSummary
    }
}
