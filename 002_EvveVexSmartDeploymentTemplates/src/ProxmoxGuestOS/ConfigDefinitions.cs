/*
 * Holds the persisted configuration model for a Proxmox host and the items that live on it, plus
 * network definitions and bindings of networks to bridges. Every class serializes itself as
 * name/value pairs. Store writes the base class's fields first and then its own. Restore offers
 * each incoming pair to the base class first, handles it only if the base returned false, and
 * returns false for names no level knows. Elements on a host refer to their host and bridge by
 * string ids, not object references. Several classes implement IWithValidation and yield
 * ValidationResults lazily instead of throwing.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.Integrations.Common.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    /// <summary>
    /// Root of the inventory hierarchy, holding the identity fields and the Operation enum shared
    /// by all items. Derived overrides call base.Restore and base.Store first, so these keys are
    /// handled once and written at the front of the stored text.
    /// </summary>
    public abstract class InventoryItemConfiguration : StorableObject
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string InventoryId { get; set; }
        public ConfigurationOperation Operation { get; set; }
        
        /// <summary>
        /// Returns true when this level or StorableObject consumed the pair. Returning false lets
        /// the derived override try its own names, and a name no level knows ends as false rather
        /// than an exception.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(Id):
                    Id = RestoreString(value);
                    break;
                case nameof(Name):
                    Name = RestoreString(value);
                    break;
                case nameof(InventoryId):
                    InventoryId = RestoreString(value);
                    break;
                case nameof(Operation):
                    // Enums are read back through RestoreEnum, matching the StoreValue call in
                    // Store.
                    Operation = RestoreEnum<ConfigurationOperation>(value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Key names come from nameof, so renaming a property changes its stored key, and data
        /// stored under the old name would no longer match any case in Restore.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(Id), Id);
            StoreString(storage, nameof(Name), Name);
            StoreString(storage, nameof(InventoryId), InventoryId);
            StoreValue(storage, nameof(Operation), Operation);
        }
    }

    /// <summary>
    /// Adds the host's computer name and its validation on top of the inventory identity fields.
    /// </summary>
    public abstract class HypervisorConfiguration : InventoryItemConfiguration, EvveVex.SmartDeployment.Engine.Common.Validation.IWithValidation
    {
        public string ComputerName { get; set; }

        /// <summary>
        /// Follows the same chain as the base class: base names first, then ComputerName, else
        /// false.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            if (name == nameof(ComputerName))
            {
                ComputerName = RestoreString(value);
            }
            else
            {
                return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(ComputerName), ComputerName);
        }

        /// <summary>
        /// Yields at most one result. A name passes only when it has 1 to 15 characters, each a
        /// letter, digit or hyphen: pve-node-01 (11 characters) passes, host_01 fails on the
        /// underscore, and any 16-character name fails on length. The null check comes first, so
        /// Length and Any never see null. Char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        public IEnumerable<ValidationResult> Validate()
        {
            if (string.IsNullOrEmpty(ComputerName) || ComputerName.Length > 15 || ComputerName.Any(c => !Char.IsLetterOrDigit(c) && !c.Equals('-')))
            {
                // The rejected name is formatted into the message and may itself be null or empty
                // here.
                var message = string.Format(
                                GuestOsResources.InvalidStorageServerName,
                                ComputerName);
                yield return new ValidationResult(nameof(ComputerName), message);
            }
        }
    }

    /// <summary>
    /// Base for anything that lives on a hypervisor. HypervisorId links the element to its host by
    /// string only, so resolving the link is left to whoever holds both objects.
    /// </summary>
    public abstract class HypervisorElementConfiguration : InventoryItemConfiguration
    {
        public string HypervisorId { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            if (name == nameof(HypervisorId))
            {
                HypervisorId = RestoreString(value);
            }
            else
            {
                return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(HypervisorId), HypervisorId);
        }
    }

    /// <summary>
    /// Host record. Connection and Status round-trip through Store and Restore, while the two
    /// target storage properties are not handled by either and exist only in memory.
    /// </summary>
    public class ProxmoxHostConfiguration : HypervisorConfiguration
    {
        public StorableConnectionData Connection { get; set; }
        public ProxmoxNodeStatus Status { get; set; }

        public VMDiskStorageDrive TargetVMStorageDevice { get; set; }
        public ISODiskStorageDrive TargetISOStorageDevice { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(Connection):
                    // Connection is a nested StorableObject restored through RestoreInnerObject.
                    // If the key never arrives, it stays null.
                    Connection = RestoreInnerObject<StorableConnectionData>(value);
                    break;

                case nameof(Status):
                    Status = RestoreEnum<ProxmoxNodeStatus>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }



        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            // A null connection is skipped rather than written, which matches Restore leaving
            // Connection null when its key is absent.
            if (Connection != null)
                StoreInnerObject(storage, nameof(Connection), Connection);
            // Status is always written, so a restored host gets the stored enum value instead of
            // the default.
            StoreValue(storage, nameof(Status), Status);
        }
    }

    /// <summary>
    /// Bridge on a hypervisor with its addressing and state flags. Address, Netmask and Gateway are
    /// plain strings, unlike the IPAddress-typed fields elsewhere, so they are never parsed and any
    /// text round-trips unchanged.
    /// </summary>
    public class NetworkBridgeConfiguration : HypervisorElementConfiguration,
        EvveVex.SmartDeployment.Engine.Common.Validation.IWithValidation
    {
        public bool IsManagement { get; set; }

        public string Address { get; set; }

        public string Netmask { get; set; }

        public string Gateway { get; set; }

        public bool IsReadOnly { get; set; }
        public bool IsActive { get; set; }
        public bool VlanAware { get; set; }
        /// <summary>
        /// BridgePorts is kept as one string; no splitting into individual ports happens in this
        /// class.
        /// </summary>
        public string BridgePorts { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(IsManagement):
                    IsManagement = RestoreValue<bool>(value);
                    break;
                case nameof(Address):
                    Address = RestoreString(value);
                    break;
                case nameof(Netmask):
                    Netmask = RestoreString(value);
                    break;
                case nameof(Gateway):
                    Gateway = RestoreString(value);
                    break;
                case nameof(IsReadOnly):
                    IsReadOnly = RestoreValue<bool>(value);
                    break;
                case nameof(IsActive):
                    IsActive = RestoreValue<bool>(value);
                    break;
                case nameof(VlanAware):
                    VlanAware = RestoreValue<bool>(value);
                    break;
                case nameof(BridgePorts):
                    BridgePorts = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Every field is written unconditionally, strings included, unlike the null-guarded
        /// IPAddress fields in other classes.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);

            StoreValue(storage, nameof(IsManagement), IsManagement);
            StoreString(storage, nameof(Address), Address);
            StoreString(storage, nameof(Netmask), Netmask);
            StoreString(storage, nameof(Gateway), Gateway);
            StoreValue(storage, nameof(IsReadOnly), IsReadOnly);
            StoreValue(storage, nameof(IsActive), IsActive);
            StoreValue(storage, nameof(VlanAware), VlanAware);
            StoreString(storage, nameof(BridgePorts), BridgePorts);
        }

        /// <summary>
        /// Only the bridge Name is checked; null, empty and whitespace-only names all fail. The
        /// result is keyed to NetworkConfiguration's shared tag rather than a property name, so it
        /// is reported against the network settings as a whole.
        /// </summary>
        public IEnumerable<ValidationResult> Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                var message = string.Format(
                                GuestOsResources.NetConfigInvalidvSwitchName,
                                Name);

                yield return new ValidationResult(NetworkConfiguration.__NetworkSettingsTag, message);
            }
        }


    }

    /// <summary>
    /// Adapter on a hypervisor, attached to a bridge through NetworkBridgeId, with device and
    /// system identifiers kept as strings.
    /// </summary>
    public abstract class AdapterConfiguration : HypervisorElementConfiguration
    {
        public string NetworkBridgeId { get; set; }



        public string DeviceId { get; set; }

        public string MacAddress { get; set; }

        public string SystemName { get; set; }


        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(NetworkBridgeId):
                    NetworkBridgeId = RestoreString(value);
                    break;
                case nameof(DeviceId):
                    DeviceId = RestoreString(value);
                    break;
                case nameof(SystemName):
                    SystemName = RestoreString(value);
                    break;
                case nameof(MacAddress):
                    // MacAddress is read back here for every adapter, but this class's Store does
                    // not write it; the derived Store methods write it themselves.
                    MacAddress = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(NetworkBridgeId), NetworkBridgeId);
            StoreString(storage, nameof(DeviceId), DeviceId);
            StoreString(storage, nameof(SystemName), SystemName);
        }
    }

    /// <summary>
    /// Physical adapter, adding bound, preconfigured and active flags to the shared adapter fields.
    /// </summary>
    public class PhysicalAdapterConfiguration : AdapterConfiguration
    {
        public bool IsBound { get; set; }
        public bool IsPreconfigured { get; set; }
        public bool IsActive { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(IsBound):
                    IsBound = RestoreValue<bool>(value);
                    break;
                case nameof(IsPreconfigured):
                    IsPreconfigured = RestoreValue<bool>(value);
                    break;
                case nameof(IsActive):
                    IsActive = RestoreValue<bool>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }


        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            // MacAddress is written here because AdapterConfiguration.Store leaves it out; the
            // matching Restore case is in AdapterConfiguration.
            StoreString(storage, nameof(MacAddress), MacAddress);
            StoreValue(storage, nameof(IsBound), IsBound);
            StoreValue(storage, nameof(IsPreconfigured), IsPreconfigured);
            StoreValue(storage, nameof(IsActive), IsActive);
        }
    }

    /// <summary>
    /// Port defined directly on a hypervisor, with its addresses held as parsed IPAddress objects
    /// and an index, VLAN id and expert-mode flag.
    /// </summary>
    public class CustomPortConfiguration : HypervisorElementConfiguration
    {
        public string NetworkName { get; set; }
        public int GroupIndex { get; set; }
        public string VirtualPortId { get; set; }
        public IPAddress IpAddress { get; set; }
        public int VlanId { get; set; }
        public bool UseExpertMode { get; set; }

        public IPAddress InitiatorIP { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(NetworkName):
                    NetworkName = RestoreString(value);
                    break;
                case nameof(GroupIndex):
                    GroupIndex = RestoreValue<int>(value);
                    break;
                case nameof(VirtualPortId):
                    VirtualPortId = RestoreString(value);
                    break;
                case nameof(IpAddress):
                    // IPAddress.Parse throws FormatException on text that isn't an address. The
                    // exception propagates out of Restore instead of leaving the field null.
                    IpAddress = IPAddress.Parse(RestoreString(value));
                    break;
                case nameof(VlanId):
                    VlanId = RestoreValue<int>(value);
                    break;
                case nameof(UseExpertMode):
                    UseExpertMode = RestoreValue<bool>(value);
                    break;
                case nameof(InitiatorIP):
                    InitiatorIP = IPAddress.Parse(RestoreString(value));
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
            StoreValue(storage, nameof(GroupIndex), GroupIndex);
            StoreString(storage, nameof(VirtualPortId), VirtualPortId);
            // Null addresses are omitted rather than written, so Restore never has to parse text
            // for them. An omitted key leaves the property null after restore.
            if (IpAddress != null)
                StoreString(storage, nameof(IpAddress), IpAddress.ToString());
            StoreValue(storage, nameof(VlanId), VlanId);
            StoreValue(storage, nameof(UseExpertMode), UseExpertMode);
            if (InitiatorIP != null)
                StoreString(storage, nameof(InitiatorIP), InitiatorIP.ToString());
        }
    }

    /// <summary>
    /// Virtual machine on a hypervisor, identified by the numeric VMId in addition to the inherited
    /// string Id.
    /// </summary>
    public class VirtualMachineConfiguration : HypervisorElementConfiguration
    {
        public long VMId { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            if (name == nameof(VMId))
            {
                // VMId is restored as a long, matching the StoreValue call that writes it.
                VMId = RestoreValue<long>(value);
            }
            else
            {
                return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreValue(storage, nameof(VMId), VMId);
        }
    }

    /// <summary>
    /// Disk on a hypervisor. Size is a plain long with no unit attached anywhere in this class.
    /// </summary>
    public class DiskConfiguration : HypervisorElementConfiguration
    {
        public bool GptPartitioned { get; set; }
        public long Size { get; set; }
        public string Id_Link { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(GptPartitioned):
                    GptPartitioned = RestoreValue<bool>(value);
                    break;
                case nameof(Size):
                    Size = RestoreValue<long>(value);
                    break;
                case nameof(Id_Link):
                    Id_Link = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreValue(storage, nameof(GptPartitioned), GptPartitioned);
            StoreValue(storage, nameof(Size), Size);
            StoreString(storage, nameof(Id_Link), Id_Link);
        }
    }

    /// <summary>
    /// Storage capacity snapshot. The three sizes are stored and restored independently, and
    /// nothing here keeps them consistent with each other.
    /// </summary>
    public class StorageConfiguration : HypervisorElementConfiguration
    {
        public long TotalSize { get; set; }
        public long AvailableSize { get; set; }
        public long UsedSize { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(TotalSize):
                    TotalSize = RestoreValue<long>(value);
                    break;
                case nameof(AvailableSize):
                    AvailableSize = RestoreValue<long>(value);
                    break;
                case nameof(UsedSize):
                    UsedSize = RestoreValue<long>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreValue(storage, nameof(TotalSize), TotalSize);
            StoreValue(storage, nameof(AvailableSize), AvailableSize);
            StoreValue(storage, nameof(UsedSize), UsedSize);
        }
    }

    /// <summary>
    /// Common base of the virtual machine port and host port types, adding network name, address,
    /// VLAN, connection id and bandwidth weight to the adapter fields.
    /// </summary>
    public abstract class VirtualPortConfiguration : AdapterConfiguration
    {
        public string NetworkName { get; set; }
        public IPAddress IpAddress { get; set; }
        public int VlanId { get; set; }
        public string ConnectionId { get; set; }
        public long BandwidthWeight { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(NetworkName):
                    NetworkName = RestoreString(value);
                    break;
                case nameof(IpAddress):
                    // Same parsing rule as the other address fields: text that isn't an address
                    // throws FormatException out of Restore.
                    IpAddress = IPAddress.Parse(RestoreString(value));
                    break;
                case nameof(VlanId):
                    VlanId = RestoreValue<int>(value);
                    break;
                case nameof(MacAddress):
                    MacAddress = RestoreString(value);
                    break;
                case nameof(ConnectionId):
                    ConnectionId = RestoreString(value);
                    break;
                case nameof(BandwidthWeight):
                    BandwidthWeight = RestoreValue<long>(value);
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
            // IpAddress is written only when set. MacAddress is written here because
            // AdapterConfiguration.Store omits it.
            if (IpAddress != null)
                StoreString(storage, nameof(IpAddress), IpAddress.ToString());
            StoreValue(storage, nameof(VlanId), VlanId);
            StoreString(storage, nameof(MacAddress), MacAddress);
            StoreString(storage, nameof(ConnectionId), ConnectionId);
            StoreValue(storage, nameof(BandwidthWeight), BandwidthWeight);
        }
    }

    /// <summary>
    /// Port belonging to a virtual machine. GroupIndex is stored as an int, NetDeviceIndex as a
    /// string.
    /// </summary>
    public class VirtualMachinePortConfiguration : VirtualPortConfiguration
    {
        public int GroupIndex { get; set; }
        public string NetDeviceIndex { get; set; }
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(GroupIndex):
                    GroupIndex = RestoreValue<int>(value);
                    break;
                case nameof(NetDeviceIndex):
                    NetDeviceIndex = RestoreString(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreValue(storage, nameof(GroupIndex), GroupIndex);
            StoreString(storage, nameof(NetDeviceIndex), NetDeviceIndex);
        }

    }

    /// <summary>
    /// Host-side port with no fields beyond VirtualPortConfiguration; only the type distinguishes
    /// it from a virtual machine port.
    /// </summary>
    public class HostPortConfiguration : VirtualPortConfiguration
    {

    }

    /// <summary>
    /// Network definition: base address, prefix length, gateway, DNS servers, type and ports per
    /// network, validated by name and type.
    /// </summary>
    public class NetworkConfiguration : StorableObject,IWithValidation
    {
        /// <summary>
        /// Validation key shared with NetworkBridgeConfiguration, so both report their results
        /// against the same network settings entry.
        /// </summary>
        public const string __NetworkSettingsTag = "NetworkSettingsTag";

        /// <summary>
        /// 32 is the largest prefix length an IPv4 mask can have.
        /// </summary>
        public const int MaxCidrValue = 32;

        public NetworkConfiguration()
        {
            // This default of 1 survives Restore whenever the stored data has no PortsPerNetwork
            // key.
            this.PortsPerNetwork = 1;
        }

        public string Name { get; set; }
        public IPAddress Network { get; set; }
        public byte Cidr { get; set; }
        /// <summary>
        /// Computed from Cidr on every read and never stored. Only Cidr round-trips, so setting
        /// Cidr is the only way to change Netmask.
        /// </summary>
        public IPAddress Netmask
        {
            get { return IPNetwork.ToNetmask(Cidr); }
        }
        public IPAddress DefaultGateway { get; set; }
        public IPAddress[] DnsServers { get; set; }
        public NetworkType NetworkType { get; set; }
        public int PortsPerNetwork { get; set; }

        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(Name):
                    Name = RestoreString(value);
                    break;
                case nameof(Network):
                    Network = IPAddress.Parse(RestoreString(value));
                    break;
                case nameof(Cidr):
                    Cidr = RestoreValue<byte>(value);
                    break;
                case nameof(DefaultGateway):
                    DefaultGateway = IPAddress.Parse(RestoreString(value));
                    break;
                case nameof(DnsServers):
                    DnsServers = RestoreString(value).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(item => IPAddress.Parse(item.Trim())).ToArray();
                    break;
                case nameof(NetworkType):
                    this.NetworkType = RestoreEnum<NetworkType>(value);
                    break;
                case nameof(PortsPerNetwork):
                    PortsPerNetwork = RestoreValue<int>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(Name), Name);
            // Each nullable address is written only when present. On Restore, a missing key
            // therefore means null, not a parse of empty text.
            if (Network != null)
                StoreString(storage, nameof(Network), Network.ToString());
            StoreValue(storage, nameof(Cidr), Cidr);
            if (DefaultGateway != null)
                StoreString(storage, nameof(DefaultGateway), DefaultGateway.ToString());
            if (DnsServers != null)
                StoreString(storage, nameof(DnsServers), string.Join(", ", DnsServers.Select(dns => dns.ToString())));
            StoreValue(storage, nameof(NetworkType), NetworkType);
            StoreValue(storage, nameof(PortsPerNetwork), PortsPerNetwork);
        }
        #region IWithValidation
        /// <summary>
        /// Both checks run independently, so a single call can yield two results.
        /// </summary>
        public IEnumerable<ValidationResult> Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                var message = string.Format(
                                GuestOsResources.NetConfigInvalidNetworkName,
                                Name);

                yield return new ValidationResult(__NetworkSettingsTag, message);
            }

            // Any NetworkType other than Management, Mirror or Target is rejected. The message is
            // formatted with the network's Name, not the offending type.
            if (this.NetworkType != NetworkType.Management && this.NetworkType != NetworkType.Mirror && this.NetworkType != NetworkType.Target)
            {
                var message = string.Format(
                                        GuestOsResources.NetConfigInvalidType,
                                        Name);

                yield return new ValidationResult(__NetworkSettingsTag, message);
            }
        }
        #endregion
    }

    /// <summary>
    /// Ties a network, by NetworkName, to a bridge on one hypervisor through string ids. Nothing in
    /// this class checks that the referenced host or bridge exists.
    /// </summary>
    public class NetworkBinding : StorableObject
    {
        public string NetworkName { get; set; }
        public string HypervisorId { get; set; }
        public string NetworkBridgeId { get; set; }
        public override bool Restore(string name, string value)
        {
            if (base.Restore(name, value))
                return true;

            switch (name)
            {
                case nameof(NetworkName):
                    NetworkName = RestoreString(value);
                    break;
                case nameof(HypervisorId):
                    HypervisorId = RestoreString(value);
                    break;
                case nameof(NetworkBridgeId):
                    NetworkBridgeId = RestoreString(value);
                    break;
                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the three link fields after the StorableObject fields, in the same order Restore
        /// recognises them.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreString(storage, nameof(NetworkName), NetworkName);
            StoreString(storage, nameof(HypervisorId), HypervisorId);
            StoreString(storage, nameof(NetworkBridgeId), NetworkBridgeId);
        }
    }
}
