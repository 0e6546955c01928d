/*
 * Holds the settings for a console installation: the product type, the target hosts and an
 * optional EULA file. It builds on the shared installer settings, so Restore, Store and Validate
 * each let the base class act first and then handle their own keys. Restore and Store must agree
 * on key names, and the EULA text follows whatever path is restored. GetSummary and PureUpdate
 * read the same host list that Restore replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.Console
{
    public class ConsoleConfiguration : InstallerConfiguration<ConsoleConfiguration>, IProductSpecificConfiguration
    {
        private string _eulaFilePath;

        #region Constructor

        public static readonly Version MinSupportedBuild = new Version(15,0,702,0);
        public static readonly Version MinInstallerBuild = new Version(15, 0, 702, 0);
        public string ProductType { get; set; }

        public List<StorableConsoleHostData> ConsoleHosts { get; set; }
        /// <summary>
        /// Setting the path reads the whole file into Eula at once, so restoring this key also
        /// reloads the text; a path that does not exist leaves Eula as it was.
        /// </summary>
        public string EulaFilePath
        {
            get { return _eulaFilePath; }
            set
            {
                _eulaFilePath = value;
                if (System.IO.File.Exists(_eulaFilePath))
                    Eula = System.IO.File.ReadAllText(_eulaFilePath);
            }
        }

        /// <summary>
        /// True only when every host has a detected build; an empty host list also gives true,
        /// since All over no items returns true.
        /// </summary>
        public bool PureUpdate => ConsoleHosts.All(h => h.DetectedBuild != null);

        /// <summary>
        /// Starts with an empty host list so Store, Validate and PureUpdate have a list to read
        /// before any restore.
        /// </summary>
        public ConsoleConfiguration()
        {
            ConsoleHosts = new List<StorableConsoleHostData>();
            InstallerPath = SSVHelper.DefaultPath;
        }

        #endregion

        #region IStorable Methods

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(ConsoleConfiguration.ProductType):
                    ProductType = RestoreString(value);
                    break;
                // The key is "Hosts", not the property name, and must match the key Store writes.
                case "Hosts":
                    ConsoleHosts = RestoreObjectArray<StorableConsoleHostData>(value).ToList();
                    break;
                case nameof(EulaFilePath):
                    EulaFilePath = RestoreString(value);
                    break;
                default:
                    return false;
            }
            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(ConsoleConfiguration.ProductType), ProductType);
            if (ConsoleHosts != null)
                StoreObjectArray(storage, "Hosts", ConsoleHosts.ToArray());
            StoreString(storage, nameof(EulaFilePath), EulaFilePath);
        }

        #endregion

        #region IWithValidation Methods

        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (ValidationResult result in base.Validate())
                yield return result;

            if (ConsoleHosts == null || ConsoleHosts.Count == 0)
            {
                yield return new ValidationResult("Hosts", Resources.InvalidHostsMessage);
            }
            else
            {
                // With hosts present, each host is checked in list order and all of its errors are
                // passed on under the "Hosts" tag.
                foreach (StorableConsoleHostData data in ConsoleHosts)
                        foreach (ValidationResult result in StorableConnectionData.Validate(data, "Hosts", false))
                        yield return result;
            }
                
        }
        /// <summary>
        /// Host captions are joined with a comma and a space, so captions A and B show as "A, B".
        /// </summary>
        public override ConfigurationReport GetSummary(string summaryName)
        {
            return new ConfigurationReport()
            {
                Items =
                {
                    new ConfigurationReportItem() {Name = ConfigurationBase.EVVEVEX_INSTALLER, Description = InstallerPath},
                    new ConfigurationReportItem() {Name = ConfigurationBase.CONSOLE_HOSTS, Description = String.Join(", ", ConsoleHosts.Select(item => item.Caption))},
                }
            };
        }
        #endregion
    }
}
