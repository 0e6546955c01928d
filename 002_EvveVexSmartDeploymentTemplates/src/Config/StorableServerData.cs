/*
 * A server record built from a ServerData object or restored from storage; it adds an id and a
 * product type to the inherited host data. The converting constructor copies the host name into
 * both Host and DnsName, and sets the detected build only when the product build text parses as a
 * version. Store and Restore handle the two new fields after the inherited entries, each keyed
 * through nameof.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Represents server data.
    /// </summary>
    public class StorableServerData : StorableHostData
    {
        /// <inheritdoc />
        public StorableServerData()
        {}

        /// <summary>
        /// Initializes <see cref="StorableServerData" /> with <see cref="ServerData" /> object.
        /// </summary>
        /// <param name="serverData"></param>
        public StorableServerData(
            ServerData serverData)
            : this()
        {
            // A null source throws before any field is copied.
            if (serverData == null)
            {
                throw new ArgumentNullException(nameof(serverData));
            }

            Id = serverData.Id;
            Host = serverData.HostName;
            DnsName = serverData.HostName;

            // "1.2.3" parses to version 1.2.3, while null, empty or malformed text such as "abc"
            // fails. DetectedBuild then stays null, and StorableHostData.Store omits that entry.
            if (Version.TryParse(
                serverData.ProductBuild,
                out var version))
            {
                DetectedBuild = version;
            }

            ProductType = serverData.ProductType;
        }

        /// <summary>
        /// Gets or sets server id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets server product type.
        /// </summary>
        public string ProductType { get; set; }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            base.Store(storage);

            StoreString(
                storage,
                nameof(Id),
                Id);

            StoreString(
                storage,
                nameof(ProductType),
                ProductType);
        }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            // Inherited keys, including host, credential and version entries, are claimed by the
            // base chain first.
            if (base.Restore(name, value))
            {
                return true;
            }

            switch (name)
            {
                case nameof(Id):
                    Id = RestoreString(value);
                    break;
                case nameof(ProductType):
                    ProductType = RestoreString(value);
                    break;
                default:
                    // An unknown name returns false with nothing changed.
                    return false;
            }

            return true;
        }
    }
}
