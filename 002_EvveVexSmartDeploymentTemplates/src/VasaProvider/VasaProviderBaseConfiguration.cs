/*
 * Holds the settings for deploying the VASA provider: port, installer version and path, the
 * account password, the vCenter connection and the server group the node belongs to. Values are
 * written by Store as named entries and read back one entry at a time by Restore, which matches on
 * the same nameof keys, so a property rename changes its saved key. Validate checks the port, the
 * password and the vCenter connection after the base checks. The account name, upgrade code and
 * required versions are fixed per instance and never saved.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;
using EvveVex.SmartDeployment.Templates.Settings;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
    public class VasaProviderBaseConfiguration<T> : DeploymentNodeConfiguration<T>, IVasaProviderConfiguration where
        T : ConfigurationBase, new()
    {
        /// <summary>
        /// Used by the constructor; Restore or InitializeSettings can replace it later.
        /// </summary>
        private const int DefaultPort = 8444;
        public ushort Port { get; set; }

        public virtual string DcsVasaPassword { get; set; }

        /// <summary>
        /// Builds a new credential on each call from the fixed account name and the current
        /// password.
        /// </summary>
        public NetworkCredential GetDcsVasaCredential() =>
            new NetworkCredential(DcsVasaUsername, DcsVasaPassword);

        public Version InstallerVersion { get; set; }

        public string ServerGroupAlias { get; set; }

        public string[] ServerGroupHostNames { get; set; }

        public Guid VasaProviderUpgradeCode { get; } = Guid.Parse("CC74308A-C90A-4DAB-A4FE-2A0DA6973238");

        public Version RequiredVasaProviderVersion { get; } = new Version(2, 0, 0);

        public Version RequiredVimVersion { get; } = new Version(6, 5);

        public string DcsVasaUsername { get; } = "DcsVASA";

        public string DcsVasaUsernameComment { get; } = "EvveVex VASA Storage Provider account";

        /// <summary>
        /// Reading DefaultInstallerPath here runs the installer file search the first time any
        /// instance is built.
        /// </summary>
        public VasaProviderBaseConfiguration()
        {
            Port = DefaultPort;
            Eula = Templates.Resources.AppsEULA;
            InstallerPath = DefaultInstallerPath;
        }

		private static string[] MsiPackageFolderName => new []{"", "EvveVex Vasa Provider", "VASA Provider"};
		private static string[] MsiPackageSearchPattern => new[] {"*EvveVex*Vasa*Provider*Package*Installer*.exe"};
		private static string _defaultInstallerPath;
		/// <summary>
		/// Static cache shared by every instance: once FindFile returns a non-null path it is
		/// reused, while a null result leaves the field empty, so the search runs again on the next
		/// access.
		/// </summary>
		public static string DefaultInstallerPath =>
			_defaultInstallerPath ?? (_defaultInstallerPath = FileHelper.FindFile(MsiPackageFolderName, MsiPackageSearchPattern));

        public StorableConnectionData VimConnection { get; set; }

        public override void Store(StringBuilder storage)
        {
            // Base entries come first, so Restore, which asks the base first, handles every name
            // the base wrote.
            base.Store(storage);
            StorableItem.StoreString(storage, nameof(Port), Port.ToString());
            // InstallerVersion is written only when set, so a restored object keeps null unless an
            // entry existed.
            if (InstallerVersion != null)
                StorableItem.StoreString(storage, nameof(InstallerVersion), InstallerVersion.ToString());
            // The password is wrapped in SecureStorableString instead of being written as a plain
            // string.
            StorableItem.StoreObject(storage, nameof(DcsVasaPassword), new SecureStorableString {Value = DcsVasaPassword});
            if (!(VimConnection is null))
                StorableItem.StoreObject(storage, nameof(VimConnection), VimConnection);
            StorableItem.StoreString(storage, nameof(ServerGroupAlias), ServerGroupAlias);
            StorableItem.StoreStringArray(storage, nameof(ServerGroupHostNames), ServerGroupHostNames);
        }

        /// <summary>
        /// Returns true when this class or its base recognized the name, and false otherwise.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(Port):
                    // An unparsable or out-of-range port, such as "70000", is ignored and the
                    // current port stays in place.
                    if (ushort.TryParse(StorableItem.RestoreString(value), out ushort port))
                        Port = port;
                    break;
                case nameof(InstallerVersion):
                    if (Version.TryParse(StorableItem.RestoreString(value), out Version installerVersion))
                        this.InstallerVersion = installerVersion;
                    break;
                case nameof(DcsVasaPassword):
                    DcsVasaPassword = StorableItem.RestoreObject<SecureStorableString>(value).Value;
                    break;
                case nameof(VimConnection):
                    VimConnection = StorableItem.RestoreObject<StorableConnectionData>(value);
                    break;
                case nameof(ServerGroupAlias):
                    ServerGroupAlias = StorableItem.RestoreString(value);
                    break;
                case nameof(ServerGroupHostNames):
                    ServerGroupHostNames = StorableItem.RestoreStringArray(value);
                    break;
                default:
                    return false;
            }
            return true;
        }

        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (ValidationResult r in base.Validate())
                yield return r;
            // A ushort can never exceed 0xFFFF, so in practice only a port of 0 produces this
            // result.
            if (Port < 1 || Port > 0xFFFF)
                yield return new ValidationResult(nameof(Port), Templates.Resources.InvalidPortMessage);
            if (string.IsNullOrWhiteSpace(DcsVasaPassword))
                yield return new ValidationResult(nameof(DcsVasaPassword), Templates.Resources.InvalidPasswordMessage);
            // Runs even after the blank check above, so an empty password can yield two results,
            // and this one is reported under the create tag rather than the property name.
            if (!Validator.CheckPassword(DcsVasaPassword, out string error))
                yield return new ValidationResult(DcsVasaPasswordCreateTag, error);
            // The connection is checked under the "Vim" prefix; the true argument is passed
            // through unchanged.
            foreach (ValidationResult r in StorableConnectionData.Validate(VimConnection, "Vim", true))
                yield return r;
        }

        public const string DcsVasaPasswordCreateTag = "DcsVasaPasswordCreate";

        /// <summary>
        /// The cast unboxes, so the stored value must be a boxed ushort: a boxed int throws
        /// InvalidCastException, and a missing key throws KeyNotFoundException.
        /// </summary>
        public void InitializeSettings(Dictionary<string, object> settings)
        {
            Port = (ushort) settings["VasaProviderPort"];
        }
    }
}
