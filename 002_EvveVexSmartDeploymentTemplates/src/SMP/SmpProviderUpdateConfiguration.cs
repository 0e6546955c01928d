/*
 * Holds the settings for updating a list of SMP providers from one installer package: the
 * installer path, which defaults to the result of a package search, and the provider connections.
 * Restore and Store round-trip the list under the "Providers" key after the base settings.
 * Validate requires the list to be non-empty, unique by host and made of valid connections.
 * GetSummary reports the installer and the provider captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.SMP
{
    public class SmpProviderUpdateConfiguration : InstallerConfiguration<SmpProviderUpdateConfiguration>
    {
        private static string _defaultInstallerPath;

        public List<StorableSmpProviderData> Providers { get; set; }

        public SmpProviderUpdateConfiguration()
        {
            Providers = new List<StorableSmpProviderData>();
            InstallerPath = DefaultInstallerPath;
        }

        /// <summary>
        /// Caches the first search result in the static field. A null result is not cached, so the
        /// search runs again on the next read.
        /// </summary>
        public static string DefaultInstallerPath => _defaultInstallerPath ??
            (_defaultInstallerPath = FileHelper.FindFile(SmpProviderInfo.MsiPackageFolderName, SmpProviderInfo.MsiPackageSearchPattern));

        /// <summary>
        /// Base keys are tried first. A false result tells the caller that the name belongs to
        /// neither this class nor its base.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case "Providers":
                    Providers = StorableItem.RestoreObjectArray<StorableSmpProviderData>(value).ToList();
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(System.Text.StringBuilder storage)
        {
            base.Store(storage);

            // A null list writes no "Providers" entry, so a restored copy keeps whatever list it
            // already has, such as the constructor's empty one.
            if (Providers != null)
                StorableItem.StoreObjectArray(storage, "Providers", Providers.ToArray());
        }

        public override IEnumerable<EvveVex.SmartDeployment.Engine.Common.Validation.ValidationResult> Validate()
        {
            foreach (ValidationResult result in base.Validate())
                yield return result;

            if (Providers == null || Providers.Count == 0)
                yield return new ValidationResult("Providers", Resources.InvalidHostsMessage);
            else
            {
                // Hosts are compared ignoring case. For example, "HostA" and "hosta" give one
                // distinct value against a count of two, which raises ProvidersUnique with the
                // same message as an empty list.
                if (Providers.Select(p => p.Host).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Providers.Count)
                    yield return new ValidationResult("ProvidersUnique", Resources.InvalidHostsMessage);

                foreach (var provider in Providers)
                    foreach (ValidationResult result in StorableConnectionData.Validate(provider, "Providers", false))
                        yield return result;
            }
        }

        public override ConfigurationReport GetSummary(string summaryName)
            => new ConfigurationReport
            {
                Items =
                    {
                        new ConfigurationReportItem {Name = ConfigurationBase.SMP_INSTALLER, Description = InstallerPath},
                        new ConfigurationReportItem {Name = ConfigurationBase.SMP_HOST_NAMES, Description = string.Join(", ", Providers.Select(item => item.Caption))}
                    }
            };
    }
}
