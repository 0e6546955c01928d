/*
 * Holds the settings of a node in the vCenterPlugin namespace and round-trips them through a text
 * store. Store appends the base settings and then this class's values as named entries. Restore is
 * called for each stored name and value pair and handles the names that the base class does not.
 * Validation passes on the base results unchanged.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using System;
using System.Collections.Generic;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.vCenterPlugin
{
    public class VCPBaseConfiguration<T> : DeploymentNodeConfiguration<T>
        where T : ConfigurationBase, new()
    {

        private static string _defaultInstallerPath;

        public VCPBaseConfiguration()
        {
            Eula = Resources.AppsEULA;
            // InstallerPath starts as an empty string rather than null.
            InstallerPath = string.Empty;
        }

        public System.Version InstallerVersion { get; set; }

        public bool RebootRequired;

        public bool IsInstallerLocked { get; set; }

        public System.Version RequiredVCPVersion { get; } = new System.Version(3, 0);

        public System.Version RequiredStorageArrayVersion { get; } = new System.Version(15, 0, 1500, 0);

        public String ServerGroupAlias { set; get; }

        public String[] ServerGroupHostNames { set; get; }

        public string RestSupportProductCode = "7D893440-5480-4017-ACAF-EB73593D001E";

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(ServerGroupAlias), this.ServerGroupAlias);
            StoreStringArray(storage, nameof(ServerGroupHostNames), this.ServerGroupHostNames);
            // A null version writes no entry, so a later Restore leaves InstallerVersion at
            // whatever it already holds.
            if (InstallerVersion != null)
                StoreString(storage, nameof(InstallerVersion), InstallerVersion.ToString());
            StoreValue(storage, nameof(IsInstallerLocked), IsInstallerLocked);
        }

        public override bool Restore(string name, string value)
        {
            // Base names are tried first, so a name the base class handles never reaches the
            // switch below.
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(ServerGroupAlias):
                    ServerGroupAlias = RestoreString(value);
                    break;
                case nameof(ServerGroupHostNames):
                    ServerGroupHostNames = RestoreStringArray(value);
                    break;
                case nameof(IsInstallerLocked):
                    IsInstallerLocked = RestoreValue<bool>(value);
                    break;
                case nameof(InstallerVersion):
                    String ver = RestoreString(value);
                    System.Version version;
                    // Text that does not parse, such as "abc", is ignored: the entry still counts
                    // as handled and the previous version stays.
                    if (System.Version.TryParse(ver, out  version))
                        InstallerVersion = version;
                    break;
                default:
                    // Unknown names return false so the caller can tell that they were not
                    // consumed.
                    return false;
            }

            return true;
        }

        public override IEnumerable<ValidationResult> Validate()
        {
            // No checks of this class's own properties are made; only the base results are
            // yielded.
            foreach (var result in base.Validate())
            {
                yield return result;
            }
        }
    }
}
