/*
 * Wraps a single string as one secure entry keyed "Value", so configurations can persist a secret
 * as a nested object through the secure store and restore helpers.
 */
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Implementation of <see cref="StorableObject" />.
    /// </summary>
    public class SecureStorableString : SecureStorableObject
    {
        /// <summary>
        /// Gets or sets the stored value.
        /// </summary>
        public string Value { get; set; }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            SecureStoreString(
                storage,
                nameof(Value),
                Value);
        }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // Any other key returns false and leaves Value unchanged.
            if (name == nameof(Value))
            {
                Value = SecureRestoreString(value);
            }
            else
            {
                return false;
            }

            return true;
        }
    }
}
