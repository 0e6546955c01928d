/*
 * Holds the settings of a scale-out share deployment on top of the cluster storage settings, and
 * lets them round-trip as named text values. Store writes the base settings first and then its
 * three fields under their own field names. Restore maps each name back, trying the base class
 * first so base names are handled there. Validate yields every base result before adding a
 * NetBIOS-name check on the scale-out file server name.
 */
using System.Collections.Generic;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.ClusterStorage;
using EvveVex.SmartDeployment.Templates.Helpers;

namespace EvveVex.SmartDeployment.Templates.Cluster.ScaleoutShare
{
    public class Configuration : ClusterStorage.Configuration
    {
        internal string sharePath;
        
        public bool ScaleoutFileServerExists;
        public string ScaleoutFileServerName;

        /// <summary>
        /// Returns true once a name is handled, and false for a name neither this class nor the
        /// base class knows.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(sharePath):
                    sharePath = StorableItem.RestoreString(value);
                    break;
                case nameof(ScaleoutFileServerExists):
                    ScaleoutFileServerExists = StorableItem.RestoreValue<bool>(value);
                    break;
                case nameof(ScaleoutFileServerName):
                    ScaleoutFileServerName = StorableItem.RestoreString(value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        public override void Default()
        {
            base.Default();
        }

        /// <summary>
        /// Keys come from the field names via nameof, so renaming a field changes its stored key,
        /// and text stored under the old key would no longer restore into it.
        /// </summary>
        public override void Store(System.Text.StringBuilder storage)
        {
            base.Store(storage);
            StorableItem.StoreString(storage, nameof(sharePath), sharePath);
            StorableItem.StoreValue(storage, nameof(ScaleoutFileServerExists), ScaleoutFileServerExists);
            StorableItem.StoreString(storage, nameof(ScaleoutFileServerName), ScaleoutFileServerName);
        }

        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (var r in base.Validate())
            {
                yield return r;
            }

            string error;
            if (!Validator.CheckNetbiosName(ScaleoutFileServerName, out error))
            {
                yield return new ValidationResult(nameof(ScaleoutFileServerName), error);
            }
        }
    }
}
