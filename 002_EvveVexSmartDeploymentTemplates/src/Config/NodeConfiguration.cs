/*
 * Adds an optional connection record for a node, stored as a nested object under the property name
 * and checked through StorableConnectionData's static Validate. Store skips the entry while the
 * connection is null, so restoring that storage into a fresh instance leaves the property null.
 * Restore lets the base claim names first.
 */
using System.Collections.Generic;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Convenience class that supports node related settings.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class NodeConfiguration<T>
        : CloneableConfiguration<T>, INodeConfiguration
        where T : Engine.Model.Config.ConfigurationBase, new()
    {
        /// <inheritdoc />
        public StorableConnectionData NodeConnection { get; set; }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // Base keys are tried first; only the NodeConnection key is handled here.
            if (base.Restore(name, value))
            {
                return true;
            }

            if (name == nameof(NodeConnection))
            {
                NodeConnection = RestoreObject<StorableConnectionData>(value);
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

            // A null connection writes no entry at all, rather than an empty object.
            if (NodeConnection != null)
            {
                StoreObject(
                    storage,
                    nameof(NodeConnection),
                    NodeConnection);
            }
        }

        /// <inheritdoc />
        public virtual IEnumerable<ValidationResult> Validate()
        {
            // The "Node" prefix renames results, so a blank host is reported as "NodeHost" and a
            // blank user name as "NodeUserName". A null connection yields only "NodeHost".
            return StorableConnectionData.Validate(
                NodeConnection,
                "Node");
        }
    }

    /// <inheritdoc cref="INodeConfiguration" />
    public class NodeConfiguration
        : NodeConfiguration<NodeConfiguration>
    {}
}
