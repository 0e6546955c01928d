/*
 * Extends the EULA settings with an installer package path, persisting it after the EULA entries
 * and checking that the file exists. Each override defers to the EULA layer first, so a single
 * Restore, Store or Validate call covers both levels. The non-generic class closes the
 * self-referencing type parameter over itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Convenience class that supports installation related settings.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class InstallerConfiguration<T>
        : EulaConfiguration<T>, IInstallerConfiguration
        where T : Engine.Model.Config.ConfigurationBase, new()
    {
        /// <inheritdoc />
        public string InstallerPath { get; set; }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // EULA keys are consumed by the base first, so only other names reach the path check.
            if (base.Restore(name, value))
            {
                return true;
            }

            if (name == nameof(InstallerPath))
            {
                InstallerPath = RestoreString(value);
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            StoreString(
                storage,
                nameof(InstallerPath),
                InstallerPath);
        }

        /// <inheritdoc />
        public override IEnumerable<ValidationResult> Validate()
        {
            // EULA results come out first, in their own order.
            foreach (var result in base.Validate())
            {
                yield return result;
            }

            // File.Exists returns false for a null, empty or missing path, so an unset
            // InstallerPath yields the invalid-path error. The file system is queried each time
            // the results are enumerated.
            if (File.Exists(InstallerPath) == false)
            {
                yield return new ValidationResult(
                    nameof(InstallerPath),
                    Resources.InvalidPathMessage);
            }
        }
    }

    /// <inheritdoc cref="IInstallerConfiguration" />
    public class InstallerConfiguration
        : InstallerConfiguration<InstallerConfiguration>
    {}
}
