/*
 * Extends the base OS configuration with a VDI config volume whose settings are restored, stored
 * and validated alongside the base settings, with the base handled first each time.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI
{
    using System.Collections.Generic;
    using System.Text;
    using EvveVex.SmartDeployment.Engine.Common;
    using EvveVex.SmartDeployment.Engine.Common.Validation;
    using EvveVex.SmartDeployment.Templates.BaseOs;
    using EvveVex.SmartDeployment.Templates.Helpers;

    public interface IVdiConfiguration
    {
        // the vdi config volume
        VdiVolumeConfiguration ConfigVolumeConfiguration { get; }
    }

    public class VdiConfiguration : Templates.BaseOs.Configuration, IVdiConfiguration
    {
        public VdiConfiguration()
        {
            // A new configuration starts with a volume whose VolumeSize is the string "1"; Restore
            // can later overwrite it.
            ConfigVolumeConfiguration = new VdiVolumeConfiguration { VolumeSize = "1" };
        }

        public VdiVolumeConfiguration ConfigVolumeConfiguration { get; private set; }

        public override bool Restore(string name, string value)
        {
            // A name/value pair goes to the volume only when the base Restore returns false, so
            // the result is true if either part recognised the name.
            return base.Restore(name, value) ? true : ConfigVolumeConfiguration.Restore(name, value);
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            ConfigVolumeConfiguration.Store(storage);
        }

        public override IEnumerable<ValidationResult> Validate()
        {
            foreach (ValidationResult item in base.Validate())
            {
                yield return item;
            }

            foreach (ValidationResult item in ConfigVolumeConfiguration.Validate())
            {
                yield return item;
            }
        }
    }
}
