/*
 * Combines a provider node configuration and a storage array configuration behind one object,
 * forwarding every interface property to whichever of the two owns it. Persistence goes through
 * the base class first and then through each part. Restore offers a name/value pair to base, node
 * and storage array in that order and stops at the first that accepts it, and Store writes in the
 * same order. Validation and the summary read the same parts, and the storage array's Skip flag
 * decides whether its connection is checked or reported at all.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpProviderConfiguration : CloneableConfiguration<SmpProviderConfiguration>, ISmpProviderNodeConfiguration, ISmpStorageArrayConfiguration
    {
        /// <summary>
        /// Shown in the summary only when SharedFolder is blank; the %PROGRAMFILES% placeholder is
        /// kept as text and not expanded here.
        /// </summary>
        public static readonly string SMP_DEFAULT_FOLDER = @"%PROGRAMFILES%\EvveVex\SC-VMM Integration Share";
        private readonly SmpProviderNodeConfiguration _providerNodeConfiguration;
        private readonly SmpStorageArrayConfiguration _storageArrayConfiguration;

        public SmpProviderConfiguration()
        {
            _providerNodeConfiguration = new SmpProviderNodeConfiguration();
            // The storage array part starts out skippable, so the user may leave it out; Skip
            // itself is not set here.
            _storageArrayConfiguration = new SmpStorageArrayConfiguration { CanSkip = true };
        }

        /// <summary>
        /// Returns true once any part claims the name. If two parts knew the same name, only the
        /// earliest in base, node, storage array order would receive the value.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            if (_providerNodeConfiguration.Restore(name, value))
                return true;

            if (_storageArrayConfiguration.Restore(name, value))
                return true;

            return false;
        }

        /// <summary>
        /// Write order matches Restore's lookup order; each part appends its own entries to the
        /// shared builder.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            _providerNodeConfiguration.Store(storage);
            _storageArrayConfiguration.Store(storage);
        }

        #region ISmpProviderNodeConfiguration

        public string InstallerPath
        {
            get { return _providerNodeConfiguration.InstallerPath; }
            set { _providerNodeConfiguration.InstallerPath = value; }
        }

        public string Eula
        {
            get { return _providerNodeConfiguration.Eula; }
            set { _providerNodeConfiguration.Eula = value; }
        }

        public bool EulaAccepted
        {
            get { return _providerNodeConfiguration.EulaAccepted; }
            set { _providerNodeConfiguration.EulaAccepted = value; }
        }

        public bool CanSkipEula
        {
            get { return _providerNodeConfiguration.CanSkipEula; }
            set { _providerNodeConfiguration.CanSkipEula = value; }
        }

        public string SharedFolder
        {
            get { return _providerNodeConfiguration.SharedFolder; }
            set { _providerNodeConfiguration.SharedFolder = value; }
        }

        public StorableConnectionData NodeConnection
        {
            get { return _providerNodeConfiguration.NodeConnection; }
            set { _providerNodeConfiguration.NodeConnection = value; }
        }

        #endregion


        #region ISmpStorageArrayConfiguration

        public StorableConnectionData StorageArrayConnection
        {
            get { return _storageArrayConfiguration.StorageArrayConnection; }
            set { _storageArrayConfiguration.StorageArrayConnection = value; }
        }

        public bool CanSkip
        {
            get { return _storageArrayConfiguration.CanSkip; }
            set { _storageArrayConfiguration.CanSkip = value; }
        }

        public bool Skip
        {
            get { return _storageArrayConfiguration.Skip; }
            set { _storageArrayConfiguration.Skip = value; }
        }

        #endregion


        /// <inheritdoc />
        public virtual IEnumerable<ValidationResult> Validate()
        {
            foreach (var result in _providerNodeConfiguration.Validate())
                yield return result;

            // When the storage array is skipped its connection is not validated at all, so an
            // empty or partial connection passes.
            if (!Skip)
            {
                foreach (var result in StorableConnectionData.Validate(StorageArrayConnection, "StorageArray", false))
                    yield return result;
            }
        }

        /// <inheritdoc/>
        public override ConfigurationReport GetSummary(string summaryName)
        {
            // summaryName is not used. The report always lists installer path, node host and
            // shared folder, and adds the storage array host under the server group name only when
            // Skip is false.
            var report = new ConfigurationReport();
            report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.SMP_INSTALLER, Description = InstallerPath });
            report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.SMP_HOST_NAME, Description = NodeConnection.Host });
            // Example: a SharedFolder of only spaces counts as blank, so the report shows
            // SMP_DEFAULT_FOLDER instead.
            report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.SMP_FOLDER, Description = string.IsNullOrWhiteSpace(SharedFolder) ? SMP_DEFAULT_FOLDER : SharedFolder });
            if (!Skip)
            {
                report.Items.Add(new ConfigurationReportItem { Name = ConfigurationBase.SERVERGROUP, Description = StorageArrayConnection.Host });
            }

            return report;
        }
    }
}
