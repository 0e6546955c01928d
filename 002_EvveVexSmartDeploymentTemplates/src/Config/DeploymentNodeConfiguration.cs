using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Convenience class that supports installer and node related settings.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DeploymentNodeConfiguration<T>
        : NodeConfiguration<T>, IDeploymentNodeConfiguration
        where T : Engine.Model.Config.ConfigurationBase, new()
    {
        /// <summary>
        /// Gets or sets used installation package path.
        /// </summary>
        public string InstallerPath
        {
            get => _installerConfiguration.InstallerPath;
            set => _installerConfiguration.InstallerPath = value;
        }

        /// <summary>
        /// Gets or sets text for the EULA dialog.
        /// </summary>
        public string Eula
        {
            get => _installerConfiguration.Eula;
            set => _installerConfiguration.Eula = value;
        }

        /// <summary>
        /// Gets or sets whether user accepted EULA (End User License Agreement).
        /// </summary>
        public bool EulaAccepted
        {
            get => _installerConfiguration.EulaAccepted;
            set => _installerConfiguration.EulaAccepted = value;
        }

        /// <summary>
        /// Gets or sets whether user can skip EULA acceptance.
        /// </summary>
        public bool CanSkipEula
        {
            get => _installerConfiguration.CanSkipEula;
            set => _installerConfiguration.CanSkipEula = value;
        }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // The node settings are tried before the installer settings, so a name both of them
            // accept is taken by the node part and never reaches the installer part.
            if (base.Restore(name, value))
            {
                return true;
            }

            if (_installerConfiguration.Restore(name, value))
            {
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            // The node values are written before the installer values; writing and reading the
            // same names keeps the two lists in step.
            _installerConfiguration.Store(storage);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationResult> Validate()
        {
            // The node results come first and the installer results (path, EULA text and
            // acceptance) follow, all in one sequence.
            foreach (var result in base.Validate())
            {
                yield return result;
            }

            foreach (var result in _installerConfiguration.Validate())
            {
                yield return result;
            }
        }

        /// <summary>
        /// The installer part is held inside this class rather than inherited, so each of its
        /// settings must be forwarded by hand through the properties above and the three overrides.
        /// </summary>
        private readonly InstallerConfiguration _installerConfiguration
            = new InstallerConfiguration();
    }
    
    /// <inheritdoc cref="IDeploymentNodeConfiguration" />
    public class DeploymentNodeConfiguration
        : DeploymentNodeConfiguration<DeploymentNodeConfiguration>
    {}
}
