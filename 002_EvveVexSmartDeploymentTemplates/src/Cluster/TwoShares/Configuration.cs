/*
 * Combines an NFS-type share configuration and an SMB scale-out share configuration into one
 * section, with two flags that choose which of them take part. Restore offers each name to the two
 * nested configurations first and only then checks the flags, while Store writes the nested
 * settings before the two flags. Validate and GetSummary act only on the selected parts. When both
 * are selected, validation also requires their disk names and their file server names to differ,
 * ignoring case. Default resets only the nested configurations and leaves the flags as they are.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Cluster.BaseOs;
using EvveVex.SmartDeployment.Templates.Cluster.Share;
using System.Collections.Generic;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.Cluster.TwoShares
{
    /// <summary>
    /// Configuration of the Cluster highly available storage shares
    /// </summary>
    public class Configuration : CloneableConfiguration<Configuration>, IWithValidation
    {
        /// <summary>
        /// Share settings
        /// </summary>
        public Share.Configuration ShareConfiguration = new Share.Configuration()
        {
            ShareType = HAShareType.NFS,
            postfix = "_NFS"
        };

        /// <summary>
        /// Scaleout Share setings
        /// </summary>
        public ScaleoutShare.Configuration ScaleoutShareConfiguration = new ScaleoutShare.Configuration()
        {
            postfix = "_SMB"
        };

        // Flag indicating that this configuration section is selected
        public bool ShareSelected = false;

        // Flag indicating that this configuration section is selected
        public bool ScaleoutShareSelected = true;

        #region StorableContainer

        /// <see cref="StorableContainer.Restore"/>.
        public override bool Restore(string name, string value)
        {
            // A name accepted by the nested share configuration ends the search here, so the
            // scale-out configuration and the flag names never see it.
            if (ShareConfiguration.Restore(name, value))
                return true;

            if (ScaleoutShareConfiguration.Restore(name, value))
                return true;

            // Only the two flag names are handled here. Any other name returns false, reporting
            // that this container did not consume it.
            switch (name)
            {
                case "ShareSelected":
                    ShareSelected = RestoreValue<bool>(value);
                    break;

                case "ScaleoutShareSelected":
                    ScaleoutShareSelected = RestoreValue<bool>(value);
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <see cref="StorableContainer.Default"/>
        public override void Default()
        {
            ((StorableContainer)ShareConfiguration).Default();
            ((StorableContainer)ScaleoutShareConfiguration).Default();
        }

        /// <see cref="StorableContainer.Store"/>.
        public override void Store(StringBuilder storage)
        {
            ((StorableItem)ShareConfiguration).Store(storage);
            ((StorableItem)ScaleoutShareConfiguration).Store(storage);
            // These keys must match the case labels in Restore exactly, or a stored flag will not
            // be read back.
            StoreValue(storage, "ShareSelected", ShareSelected);
            StoreValue(storage, "ScaleoutShareSelected", ScaleoutShareSelected);
        }

        #endregion StorableContainer

        #region IWithValidation

        /// <see cref="IWithValidation.Validate"/>
        public virtual IEnumerable<ValidationResult> Validate()
        {
            // Results are produced lazily by yield, so none of these checks runs until the caller
            // enumerates the sequence.
            if (ShareSelected)
            {
                foreach (var result in ShareConfiguration.Validate())
                    yield return result;
            }
            if (ScaleoutShareSelected)
            {
                foreach (var result in ScaleoutShareConfiguration.Validate())
                    yield return result;
            }

            // Cross-checks run only when both sections are selected. With only one selected, equal
            // names are never reported.
            if (ShareSelected && ScaleoutShareSelected)
            {
                // The comparison uses InvariantCultureIgnoreCase, so "Data" and "DATA" count as
                // the same name. Two results are yielded, one per field key, so both inputs are
                // flagged.
                if (string.Equals(ShareConfiguration.StorageDiskName, ScaleoutShareConfiguration.StorageDiskName, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    yield return new ValidationResult("StorageDiskName_SMB", BaseOsResources.DiskNamesMustBeDifferent);
                    yield return new ValidationResult("StorageDiskName_NFS", BaseOsResources.DiskNamesMustBeDifferent);
                }

                // This compares the NFS share's FileServerName with the SMB side's
                // ScaleoutFileServerName. Unlike the disk check, the two keys carry no suffix.
                if (string.Equals(ShareConfiguration.FileServerName, ScaleoutShareConfiguration.ScaleoutFileServerName, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    yield return new ValidationResult("FileServerName", BaseOsResources.FileServerNamesMustBeDifferent);
                    yield return new ValidationResult("ScaleoutFileServerName", BaseOsResources.FileServerNamesMustBeDifferent);
                }
            }

        }


        #endregion IWithValidation

        #region IWithSummary

        /// <see cref="Engine.Common.IWithSummary.GetSummary"/>.
        public override ConfigurationReport GetSummary(string summaryName)
        {
            // Each selected section adds four items: name, size, dedup state and server name. With
            // both selected the report has eight items, SMB first, and with neither it is empty.
            // summaryName is not used.
            ConfigurationReport report = new ConfigurationReport();
            if (ScaleoutShareSelected)
            {
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.SMB_SHARE_NAME,
                    Description = ScaleoutShareConfiguration.StorageDiskName
                });
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.SMB_SHARE_SIZE,
                    Description = ScaleoutShareConfiguration.StorageDiskSize
                });
                // The dedup state is shown as the fixed English text "Enabled" or "Disabled", not
                // as a resource string.
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.SMB_SHARE_DEDUP,
                    Description = ScaleoutShareConfiguration.EnableDedupe ? "Enabled" : "Disabled"
                });
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.SERVER_NAME_FOR_SMB,
                    Description = ScaleoutShareConfiguration.ScaleoutFileServerName
                });
            }
            if (ShareSelected)
            {
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.NFS_SHARE_NAME,
                    Description = ShareConfiguration.StorageDiskName
                });
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.NFS_SHARE_SIZE,
                    Description = ShareConfiguration.StorageDiskSize
                });
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.NFS_SHARE_DEDUP,
                    Description = ShareConfiguration.EnableDedupe ? "Enabled" : "Disabled"
                });
                report.Items.Add(new ConfigurationReportItem()
                {
                    Name = ConfigurationBase.SERVER_NAME_FOR_NFS,
                    Description = ShareConfiguration.FileServerName
                });
            }
            return report;
        }

        #endregion IWithSummary
    }
}
