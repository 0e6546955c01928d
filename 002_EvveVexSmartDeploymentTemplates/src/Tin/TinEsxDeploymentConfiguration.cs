using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Config;

namespace EvveVex.SmartDeployment.Templates.Tin
{
    /// <summary>
    /// Represents a configuration that is used for deploying TIN on ESX.
    /// </summary>
    public class TinEsxDeploymentConfiguration : TinDeploymentConfiguration<TinEsxDeploymentConfiguration>
    {
        #region Fields
        
        /// <summary>
        /// The minimum PowerCLI version.
        /// </summary>
        public readonly Version MinPowerCliVersion = new Version(6, 5, 0);

        /// <summary>
        /// The PowerCLI installer upgrade code.
        /// </summary>
        public readonly Guid PowerCliUpgradeCode = new Guid("5981ACF1-07A1-4238-A308-E9736191FB39");

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the PowerCLI is installed flag.
        /// </summary>
        public bool IsPowerCliInstalled { get; set; }

        /// <summary>
        /// Gets and sets the PowerCLI installer path.
        /// </summary>
        public string PowerCliInstallerPath { get; set; }

        /// <summary>
        /// Gets or sets the detected PowerCLI version.
        /// </summary>
        public Version DetectedPowerCliVersion { get; set; }

        #endregion

        #region Connection Properties

        /// <summary>
        /// Gets and sets the ESX connection options.
        /// </summary>
        public StorableConnectionData EsxConnection { get; set; }

        /// <inheritdoc />
        public override ITinInventoryItem SelectedInventoryItem { get; set; }

        /// <inheritdoc />
        public override ITinInventoryItem[] InventoryItems { get; set; }

        #endregion

        #region Storage

        /// <summary>
        /// Stores the TIN ESX Deployment instance.
        /// </summary>
        /// <param name="storage">The string builder were the data will be stored.</param>
        public override void Store(System.Text.StringBuilder storage)
        {
            // Base values are written first, matching Restore, which lets the base class claim a
            // name before this class sees it.
            base.Store(storage);

            StorableItem.StoreValue(storage, nameof(IsPowerCliInstalled), this.IsPowerCliInstalled);
            StorableItem.StoreString(storage, nameof(PowerCliInstallerPath), this.PowerCliInstallerPath);

            // A null version writes no entry, so after a restore the version stays null instead of
            // failing to parse.
            if (DetectedPowerCliVersion != null)
                StorableItem.StoreString(storage, nameof(DetectedPowerCliVersion), this.DetectedPowerCliVersion.ToString());

            // The connection is stored under its tag and is only written when it is set.
            if (EsxConnection != null)
                StorableItem.StoreObject(storage, EsxConnectionTag, EsxConnection);

            // The selected item is stored under the name "TinEsxDatastore" and cast to that type,
            // so any other ITinInventoryItem implementation throws here.
            if (SelectedInventoryItem != null)
                StorableItem.StoreObject(storage, nameof(TinEsxDatastore), (TinEsxDatastore)SelectedInventoryItem);

            // Cast throws if any item in the array is not a TinEsxDatastore.
            if (InventoryItems != null)
                StorableItem.StoreObjectArray(storage, nameof(InventoryItems), InventoryItems.Cast<TinEsxDatastore>().ToArray());
        }

        /// <summary>
        /// Restores the TIN Esx Deployment instance.
        /// </summary>
        /// <param name="name">The Name of the property that will be set.</param>
        /// <param name="value">The Value of the property that will be set.</param>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(IsPowerCliInstalled):
                    IsPowerCliInstalled = StorableItem.RestoreValue<bool>(value);
                    break;
                case nameof(PowerCliInstallerPath):
                    PowerCliInstallerPath = StorableItem.RestoreString(value);
                    break;
                case nameof(DetectedPowerCliVersion):
                    // The stored text must be a valid version string, because the Version
                    // constructor throws on anything else.
                    DetectedPowerCliVersion = new Version(StorableItem.RestoreString(value));
                    break;
                case EsxConnectionTag:
                    EsxConnection = StorableItem.RestoreObject<StorableConnectionData>(value);
                    break;
                // The case label must stay equal to the key written in Store, which is the type
                // name and not the property name.
                case nameof(TinEsxDatastore):
                    SelectedInventoryItem = StorableItem.RestoreObject<TinEsxDatastore>(value);
                    break;
                case nameof(InventoryItems):
                    InventoryItems = StorableItem.RestoreObjectArray<TinEsxDatastore>(value);
                    break;
                // Unknown names return false so the caller can pass them on elsewhere or ignore
                // them.
                default:
                    return false;
            }

            return true;
        }

        #endregion

        #region Validation

        /// <inheritdoc />
        public override IEnumerable<ValidationResult> Validate()
        {
            // Base results come first, so a missing datastore is reported before any connection
            // errors.
            foreach (var result in base.Validate())
                yield return result;

            // The connection is validated even when it is null, under the EsxConnection tag, with
            // the flag set to true.
            foreach (var result in StorableConnectionData.Validate(EsxConnection, EsxConnectionTag, true))
                yield return result;
        }
        #endregion
        #region Tags


        /// <summary>
        /// Represents the ESX connection tag.
        /// </summary>
        public const string EsxConnectionTag = "EsxConnection";

        /// <summary>
        /// Represents the ESX host tag.
        /// </summary>
        public const string EsxConnectionHostTag = "EsxConnectionHost";

        /// <summary>
        /// Represents the ESX username tag.
        /// </summary>
        public const string EsxConnectionUserNameTag = "EsxConnectionUserName";
        #endregion
    }
}
