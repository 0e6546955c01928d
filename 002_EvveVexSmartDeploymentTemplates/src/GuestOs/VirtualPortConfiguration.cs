using System;
using System.Net;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract class VirtualPortConfiguration : AdapterConfiguration
    {
        #region Public Properties

        public string NetworkName { get; set; }
        public IPAddress IpAddress { get; set; }
        public string ConnectionId { get; set; }
        /// <summary>
        /// Stored as Int64 through StoreValue and read back through RestoreValue&lt;Int64&gt;.
        /// </summary>
        public Int64 BandwidthWeight { get; set; }

        #endregion

        #region IStorableObject

        public override bool Restore(String name, String value)
        {
            if (base.Restore(name, value)) return true;

            switch (name)
            {
                case nameof(NetworkName):
                    NetworkName = RestoreString(value);
                    break;

                case nameof(IpAddress):
                    // IPAddress.Parse throws FormatException on malformed text and
                    // ArgumentNullException on null. Store only writes this entry for a non-null
                    // address, so a null never reaches it from that path.
                    IpAddress = IPAddress.Parse(RestoreString(value));
                    break;

                case nameof(ConnectionId):
                    ConnectionId = RestoreString(value);
                    break;

                case nameof(BandwidthWeight):
                    BandwidthWeight = RestoreValue<Int64>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreString(storage, nameof(NetworkName), NetworkName);
            // Skipping the entry keeps a null address null after reload instead of passing nothing
            // to IPAddress.Parse.
            if (IpAddress != null)
            {
                StoreString(storage, nameof(IpAddress), IpAddress.ToString());
            }
            StoreString(storage, nameof(ConnectionId), ConnectionId);
            StoreValue(storage, nameof(BandwidthWeight), BandwidthWeight);
        }

        #endregion
    }
}
