/*
 * Defines the shape of the guest OS XML template file as plain classes for XmlSerializer, with
 * XmlConfigurationTemplate as the root holding the hypervisor, network, VM and virtual disk
 * settings. Properties marked XmlAttribute become attributes and the rest become child elements,
 * with arrays written as wrapped lists. Nullable flags are exposed through string proxy properties
 * while the nullable bools themselves are ignored, so a null value leaves the attribute out of the
 * file. Within this namespace, NetworkConfiguration and IPAddress name these XML classes, not the
 * guest network class or the System.Net type of the same names.
 */
using System.Xml;
using System.Xml.Serialization;

namespace EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate
{
	public class HostConfiguration
	{
		[XmlAttribute]
		public string HostName { get; set; }
		[XmlAttribute]
		public string VmName { get; set; }
		[XmlAttribute]
		public string Connection { get; set; }
	}

	/// <summary>
	/// Same host fields plus the datastore to use.
	/// </summary>
	public class StoreConfiguration : HostConfiguration
	{
		[XmlAttribute]
		public string DatastoreName { get; set; }
	}

	public class Server
	{
		[XmlAttribute]
		public string HostName { get; set; }
		[XmlAttribute]
		public bool InstallvCenterPlugin { get; set; }
	}

	public class StorageDevice
	{
		[XmlAttribute]
		public string DisplayName { get; set; }
		[XmlAttribute]
		public string DevicePath { get; set; }
		/// <summary>
		/// Capacity is kept as text while ActualCapacity is numeric; each is written as its own
		/// attribute.
		/// </summary>
		[XmlAttribute]
		public string Capacity { get; set; }
		[XmlAttribute]
		public double ActualCapacity { get; set; }
		[XmlAttribute]
		public int Tier { get; set; }
		[XmlAttribute]
		public bool IsSelected { get; set; }
	}

	public class PoolInfo
	{
		[XmlAttribute]
		public string HostName { get; set; }
		[XmlAttribute]
		public string SAU { get; set; }
		[XmlAttribute]
		public int MaxTier { get; set; }
		public StorageDevice[] StorageDeviceList { get; set; }
	}

	public class ServerConfiguration
	{
		public Server[] MiscConfiguration { get; set; }
		public PoolInfo[] ExpertPoolConfig { get; set; }
	}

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

	public class VirtualSwitchBaseConfiguration
	{
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Host { get; set; }
		public PhysicalAdapter[] PhysicalAdapters { get; set; }
	}

	public class VirtualSwitchConfiguration : VirtualSwitchBaseConfiguration
	{
		[XmlAttribute]
		public bool UseExisting { get; set; }
	}

	public class PhysicalAdapter
	{
		[XmlAttribute]
		public string Name { get; set; }
	}

	public class NetworkBaseConfiguration
	{
		public NetworkBindingConfiguration[] Networks { get; set; }
	}

	/// <summary>
	/// Adds virtual switch definitions to the shared list of network bindings.
	/// </summary>
	public class NetworkConfiguration : NetworkBaseConfiguration
	{
		public VirtualSwitchConfiguration[] VirtualSwitches { get; set; }
    }
	/// <summary>
	/// Per-host settings for a network binding; IP, VlanId and InitiatorIP stay text, so no format
	/// or range is checked while reading.
	/// </summary>
	public class NetworkHostBinding
    {
		[XmlAttribute]
		public string IP { get; set; }

		[XmlAttribute]
		public string Host { get; set; }

		[XmlIgnore]
		public bool? ExpertMode { get; set; }

		/// <summary>
		/// Writes "true" or "false" in lower case; reading uses bool.TryParse, so unparsable text
		/// such as "yes" or "1" becomes null instead of failing the load.
		/// </summary>
		[XmlAttribute("ExpertMode")]
		public string Expertmode
		{
			get => ExpertMode == null ? null : ExpertMode.Value.ToString().ToLower();
			set
			{
				bool result;
				ExpertMode = bool.TryParse(value, out result) ? result : (bool?) null;
			}
		}

		[XmlAttribute]
		public string VlanId { get; set; }

		[XmlAttribute]
		public string InitiatorIP { get; set; }

		[XmlAttribute]
		public string VirtualSwitch { get; set; }
	}

	public class IPAddress
	{
		[XmlAttribute]
		public string IP { get; set; }
	}


	public class NetworkBindingConfiguration
	{
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Type { get; set; }
		[XmlIgnore]
		public bool? DHCP { get; set; }
		/// <summary>
		/// Unlike ExpertMode, parsing goes through XmlConvert.ToBoolean, which accepts "true",
		/// "false", "1" and "0" but throws on anything else, aborting deserialization.
		/// </summary>
		[XmlAttribute("DHCP")]
		public string DHCPString
		{
			get => DHCP == null ? null : XmlConvert.ToString(DHCP.Value);
			set => DHCP = value == null ? (bool?) null : XmlConvert.ToBoolean(value);
		}
		[XmlAttribute]
		public string IPRange { get; set; }
		[XmlAttribute]
		public string CIDR { get; set; }
		public IPAddress[] DNS { get; set; }
		[XmlAttribute]
		public string Gateway { get; set; }
		public NetworkHostBinding[] HostBindings { get; set; }
	}

	public class VirtualDisk
	{
		[XmlAttribute]
		public bool Create { get; set; }
		[XmlAttribute]
		public bool Format { get; set; }
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string SizeGB { get; set; }
	}

    /// <summary>
    /// Version is kept as text, and the root element name comes from the concrete type that is
    /// serialized.
    /// </summary>
    public class XmlConfigurationTemplate
    {
	    [XmlAttribute]
	    public string Version { get; set; }

        public HostConfiguration[] Hypervisors { get; set; }
		
		[XmlAttribute]
		public HypervGuestOsConfigurationDataSourceType DataSourceType { get; set; }


		[XmlAttribute]
        public HypervGuestOsConfigurationScenario Scenario { get; set; }
        public NetworkConfiguration Network { get; set; }
        public VmConfiguration VM { get; set; }
        public string ClusterAddress { get; set; }
		public string InitialConnectionHost { get; set; }
		public VirtualDisk VirtualDisk { get; set; }
    }
}
