/*
 * Holds the server to work against around a reboot, a no-wait flag and the time a reboot was
 * requested. The server and the time are persisted after the base entries. The constructor seeds
 * an empty connection object, so Store has an instance to write before any host is set. The
 * request time is nullable: Store writes it only when set, and Restore assigns it from a stored
 * DateTime.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Convenience class that supports reboot related settings.
    /// </summary>
    public class RebootConfiguration<T>
        : CloneableConfiguration<T>, IRebootConfiguration
        where T : Engine.Model.Config.ConfigurationBase, new()
    {
        /// <inheritdoc />
        public RebootConfiguration()
        {
            // Starts non-null because Store writes OperationalServer without a null check.
            OperationalServer = new StorableConnectionData();
        }

        /// <inheritdoc />
        public StorableConnectionData OperationalServer { get; set; }

        /// <inheritdoc />
        public bool NotWaitUntilBoot { get; set; }

        /// <inheritdoc />
        public virtual DateTime? RebootRequestTime { get; set; }
        
        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // Base keys are tried first, so only the two names below are handled here.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(OperationalServer):
                    OperationalServer = RestoreObject<StorableConnectionData>(value);
                    break;
                case nameof(RebootRequestTime):
                    // A stored entry always yields a non-null time. If no entry exists, the
                    // property keeps its prior value, which is null on a fresh instance.
                    RebootRequestTime = RestoreValue<DateTime>(value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            StoreObject(
                storage,
                nameof(OperationalServer),
                OperationalServer);

            // A null time writes no entry, so restoring into a fresh instance leaves it null.
            if (RebootRequestTime.HasValue)
            {
                StoreValue(
                    storage,
                    nameof(RebootRequestTime),
                    RebootRequestTime.Value);
            }
        }
    }

    /// <inheritdoc cref="RebootConfiguration{T}" />
    public class RebootConfiguration
        : RebootConfiguration<RebootConfiguration>
    {}
}
