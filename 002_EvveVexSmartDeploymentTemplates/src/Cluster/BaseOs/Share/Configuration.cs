/*
 * Share-cluster configuration that extends the base-OS settings with a nested two-shares
 * configuration. Restore, Store, Default and Validate each run the base part first and the nested
 * part second, so stored text and validation results list base entries before share entries.
 * GetSummary produces either the base summary or a named report that covers the cluster name and
 * each selected share kind.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Cluster.TwoShares;

namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share
{
	public class Configuration : Templates.BaseOs.Configuration
	{
		/// <summary>
		/// Created together with the object, so the nested configuration is present from
		/// construction. As a public field, it can still be replaced by callers.
		/// </summary>
		public Templates.Cluster.TwoShares.Configuration TwoSharesConfiguration = new Templates.Cluster.TwoShares.Configuration();

		/// <summary>
		/// A name the base does not claim is forwarded to the nested configuration. True is
		/// returned whatever that call reports, so no name ever counts as unknown here.
		/// </summary>
		public override bool Restore(string name, string value)
		{
            if (base.Restore(name, value))
            {
                return true;
            }

            TwoSharesConfiguration.Restore(name, value);
            return true;
        }

        /// <summary>
        /// Base values are written before nested ones into the same builder, matching the order
        /// Restore tries them.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            TwoSharesConfiguration.Store(storage);
        }

        public override void Default()
        {
            base.Default();

            TwoSharesConfiguration.Default();
        }

        /// <summary>
        /// Results are yielded lazily, so the nested configuration is not validated until the
        /// caller has enumerated every base result.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate()
		{
            foreach (var result in base.Validate())
            {
                yield return result;
            }

            foreach (var result in TwoSharesConfiguration.Validate())
            {
                yield return result;
            }
        }

        public override ConfigurationReport GetSummary(string summaryName)
        {
            // Null, empty or whitespace names fall back to the base summary. This is how an
            // empty-string request, such as the node configuration's, is answered.
            if (string.IsNullOrWhiteSpace(summaryName))
            {
                return base.GetSummary(summaryName);
            }

            var report = new ConfigurationReport();

            // Only the exact, case-sensitive name BaseOsShare fills the report. Any other
            // non-blank name returns an empty report.
            if (summaryName.Equals("BaseOsShare"))
            {
                report.Items.Add(new ConfigurationReportItem
                {
                    Name = CLUSTER_NAME,
                    Description = ClusterName
                });

                // The two share blocks are independent. With both flags set the report has nine
                // items (the cluster name plus four per share); with neither set it holds only the
                // cluster name.
                if (TwoSharesConfiguration.ScaleoutShareSelected)
                {
                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = SMB_SHARE_NAME,
                        Description = TwoSharesConfiguration.ScaleoutShareConfiguration.StorageDiskName
                    });

                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = SMB_SHARE_SIZE,
                        Description = TwoSharesConfiguration.ScaleoutShareConfiguration.StorageDiskSize
                    });

                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = SMB_SHARE_DEDUP,
                        Description = TwoSharesConfiguration.ScaleoutShareConfiguration.EnableDedupe
                        ? "Enabled"
                        : "Disabled"
                    });

                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = SERVER_NAME_FOR_SMB,
                        Description = TwoSharesConfiguration.ScaleoutShareConfiguration.ScaleoutFileServerName
                    });
                }

                // The NFS labels are paired with ShareConfiguration, while the SMB labels above
                // use ScaleoutShareConfiguration.
                if (TwoSharesConfiguration.ShareSelected)
                {
                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = NFS_SHARE_NAME,
                        Description = TwoSharesConfiguration.ShareConfiguration.StorageDiskName
                    });

                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = NFS_SHARE_SIZE,
                        Description = TwoSharesConfiguration.ShareConfiguration.StorageDiskSize
                    });

                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = NFS_SHARE_DEDUP,
                        Description = TwoSharesConfiguration.ShareConfiguration.EnableDedupe
                        ? "Enabled"
                        : "Disabled"
                    });

                    // Uses FileServerName, whereas the SMB block uses ScaleoutFileServerName.
                    report.Items.Add(new ConfigurationReportItem
                    {
                        Name = SERVER_NAME_FOR_NFS,
                        Description = TwoSharesConfiguration.ShareConfiguration.FileServerName
                    });
                }
            }

            return report;
        }
    }
}
