/*
 * Declares the plain data classes that XmlSerializer maps to and from the Proxmox configuration
 * XML. Properties marked XmlAttribute are read and written as attributes, while array properties
 * become child elements that hold one element per item. Classes nest in a tree: a network
 * configuration holds bindings and bridges, bindings hold host bindings and DNS addresses, and
 * pools hold storage devices. NetworkHostBinding is the only class with logic, where a string
 * attribute stands in for a nullable flag.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// Base for per-host entries. A derived class inherits these three attributes and adds its own.
    /// </summary>
    public class HostConfiguration
    {
        [XmlAttribute]
        public string HostName { get; set; }

        [XmlAttribute]
        public string VmName { get; set; }

        [XmlAttribute]
        public string Connection { get; set; }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// Extends a host entry with the names of the target storage devices for VM disks and ISO
    /// images.
    /// </summary>
    public class ProxmoxHostConfigurationXml : HostConfiguration
    {
        [XmlAttribute]
        public string TargetVMStorageDeviceName { get; set; }

        [XmlAttribute]
        public string TargetISOStorageDeviceName { get; set; }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// Capacity is kept as text, while ActualCapacity, MaxTier, Tier and IsSelected are value
    /// types, so the serializer always writes those four, with defaults of 0 or false.
    /// </summary>
    public class StorageDevice
    {
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Capacity
        {
            get;
            set;
        }

        [XmlAttribute]
        public double ActualCapacity
        {
            get;
            set;
        }

        [XmlAttribute]
        public int MaxTier
        {
            get;
            set;
        }

        [XmlAttribute]
        public int Tier
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool IsSelected
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Groups the storage devices of one host. StorageDeviceList is an element holding nested
    /// StorageDevice elements.
    /// </summary>
    public class PoolInfo
    {
        [XmlAttribute]
        public string HostName
        {
            get;
            set;
        }

        [XmlAttribute]
        public string SAU
        {
            get;
            set;
        }

        [XmlAttribute]
        public int MaxTier
        {
            get;
            set;
        }

        public StorageDevice[] StorageDeviceList
        {
            get;
            set;
        }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// Holds the VM sizing and locale settings. The numeric and bool attributes are always written,
    /// with 0 or false when unset.
    /// </summary>
    public class VmConfiguration
    {
        [XmlAttribute]
        public int CPU { get; set; }

        [XmlAttribute]
        public int RAM { get; set; }

        [XmlAttribute]
        public ulong DiskSizeGB { get; set; }

        [XmlAttribute]
        public string TimeZone { get; set; }

        [XmlAttribute]
        public string LanguagePackTag { get; set; }

        [XmlAttribute]
        public bool AutoCreatePool { get; set; }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// A bridge by name and host, with the physical adapters under it as child elements.
    /// </summary>
    public class NetworkBridgeBaseConfiguration
    {
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Host
        {
            get;
            set;
        }

        public PhysicalAdapter[] PhysicalAdapters
        {
            get;
            set;
        }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// Adds management, addressing and VLAN flags to a bridge. Address, Netmask and Gateway are
    /// plain strings that nothing here parses or checks.
    /// </summary>
    public class NetworkBridgeConfiguration : NetworkBridgeBaseConfiguration
    {
        [XmlAttribute]
        public bool IsManagement
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Address
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Netmask
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Gateway
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool VlanAware { get; set; }

        [XmlAttribute]
        public bool UseExisting { get; set; }
    }

    public class PhysicalAdapter
    {
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }
    }

    /// <summary>
    /// The Networks array becomes a child element, and NetworkConfiguration adds bridges beside it.
    /// </summary>
    public class NetworkBaseConfiguration
    {
        public NetworkBindingConfiguration[] Networks
        {
            get;
            set;
        }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    public class NetworkConfiguration : NetworkBaseConfiguration
    {
        public NetworkBridgeConfiguration[] NetworkBridges
        {
            get;
            set;
        }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// Binds a network to a host. IP, VlanId and InitiatorIP stay strings, so nothing here checks
    /// their format.
    /// </summary>
    public class NetworkHostBinding
    {
        [XmlAttribute]
        public string IP
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Host
        {
            get;
            set;
        }

        /// <summary>
        /// Code reads and sets the nullable flag here, and XmlSerializer skips it and goes through
        /// the Expertmode string instead.
        /// </summary>
        [XmlIgnore]
        public bool? ExpertMode { get; set; }

        /// <summary>
        /// Carries the XML attribute named "ExpertMode". When ExpertMode has no value, this returns
        /// null and the attribute is left out.
        /// </summary>
        [XmlAttribute("ExpertMode")]
        public string Expertmode
        {
            get
            {
                bool? expertMode = ExpertMode;
                if (!expertMode.HasValue)
                {
                    return null;
                }

                // bool.ToString gives "True" or "False", which is lowered to "true" or "false".
                return expertMode.GetValueOrDefault().ToString().ToLower();
            }
            set
            {
                // bool.TryParse ignores case, so "TRUE" parses. Text such as "1" or "yes" fails
                // and resets the flag to null, not false.
                if (bool.TryParse(value, out var result))
                {
                    ExpertMode = result;
                }
                else
                {
                    ExpertMode = null;
                }
            }
        }

        [XmlAttribute]
        public string VlanId { get; set; }

        [XmlAttribute]
        public string InitiatorIP { get; set; }

        [XmlAttribute]
        public string NetworkBridge { get; set; }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// A single-address wrapper whose name matches System.Net.IPAddress, so files that import both
    /// namespaces must write one of them out in full.
    /// </summary>
    public class IPAddress
    {
        [XmlAttribute]
        public string IP
        {
            get;
            set;
        }
    }
}

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate
{
    /// <summary>
    /// One named network: its type, range, CIDR and gateway are kept as text, and its DNS servers
    /// and host bindings are child elements.
    /// </summary>
    public class NetworkBindingConfiguration
    {
        [XmlAttribute]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Type
        {
            get;
            set;
        }

        [XmlAttribute]
        public string IPRange
        {
            get;
            set;
        }

        [XmlAttribute]
        public string CIDR
        {
            get;
            set;
        }

        public IPAddress[] DNS
        {
            get;
            set;
        }

        [XmlAttribute]
        public string Gateway
        {
            get;
            set;
        }

        public NetworkHostBinding[] HostBindings
        {
            get;
            set;
        }
    }
}
