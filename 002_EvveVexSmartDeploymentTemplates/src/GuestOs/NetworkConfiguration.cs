/*
 * Describes one guest network, with its VLAN, addressing, DNS, type and port count, plus a binding
 * that ties a network name to a hypervisor and a virtual switch. Both classes store their values
 * as name/value pairs and read them back through Restore, which returns false for any key it does
 * not know once the base class has declined it. Validate gathers every failing rule instead of
 * stopping at the first, and most address rules apply only when UseDhcp is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
	/// <summary>
	///     This defines a virtual network that will be bound to virtual switch ports
	/// </summary>
	public class NetworkConfiguration : StorableObject, IWithValidation
	{
        #region Contants
        /// <summary>
        /// Public tag under which every validation result of this class is reported; the other
        /// constants are storage keys, so changing one means older stored data for that field is no
        /// longer restored.
        /// </summary>
        public const string __NetworkSettingsTag = "NetworkSettingsTag";
        private const string __Name = "Name";
		private const string __VlanId = "VlanId";
		private const string __Network = "Network";
		private const string __Cidr = "Cidr";
		private const string __DefaultGateway = "DefaultGateway";
		private const string __DnsServers = "DnsServers";
		private const string __UseDhcp = "UseDhcp";
		private const string __NetworkType = "NetworkType";
		private const string __PortsPerNetwork = "PortsPerNetwork";

		public const int MaxCidrValue = 32;
		#endregion

		/// <summary>
		/// PortsPerNetwork defaults to 1; a stored value read by Restore replaces it.
		/// </summary>
		public NetworkConfiguration()
		{
			// Default here
			PortsPerNetwork = 1;
		}

		#region Public Properties
		public string Name { get; set; }
		public int VlanId { get; set; }
		public IPAddress Network { get; set; }
		public byte Cidr { get; set; }

		/// <summary>
		///     Gets the netmask associated with this Cidr
		/// </summary>
		public IPAddress Netmask => IPNetwork.ToNetmask(Cidr);

		public IPAddress DefaultGateway { get; set; }
		public IPAddress[] DnsServers { get; set; }
		public bool UseDhcp { get; set; }
		public NetworkType NetworkType { get; set; }
		public int PortsPerNetwork { get; set; }
		#endregion

		#region IStorable Interface Methods

		public override bool Restore(string name, string value)
		{
			if (base.Restore(name, value))
				return true;

			switch (name)
			{
				case __Name:
					Name = RestoreString(value);
					break;
				case __VlanId:
					VlanId = RestoreValue<int>(value);
					break;
				case __Network:
					// IPAddress.Parse throws on malformed text, so a bad stored address stops the
					// restore instead of leaving Network null.
					Network = IPAddress.Parse(RestoreString(value));
					break;
				case __Cidr:
					Cidr = RestoreValue<byte>(value);
					break;
				case __DefaultGateway:
					DefaultGateway = IPAddress.Parse(RestoreString(value));
					break;
				case __DnsServers:
					DnsServers = RestoreString(value).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(item => IPAddress.Parse(item.Trim())).ToArray();
					break;
				case __UseDhcp:
					UseDhcp = RestoreValue<bool>(value);
					break;
				case __NetworkType:
					NetworkType = RestoreEnum<NetworkType>(value);
					break;
				case __PortsPerNetwork:
					PortsPerNetwork = RestoreValue<int>(value);
					break;
				default:
					return false;
			}

			return true;
		}

		public override void Store(StringBuilder storage)
		{
			// Note: call base here
			base.Store(storage);

			StoreString(storage, __Name, Name);
			StoreValue(storage, __VlanId, VlanId);
			// Null addresses are left out entirely, so a later Restore keeps Network,
			// DefaultGateway and DnsServers at null.
			if (Network != null)
				StoreString(storage, __Network, Network.ToString());
			StoreValue(storage, __Cidr, Cidr);
			if (DefaultGateway != null)
				StoreString(storage, __DefaultGateway, DefaultGateway.ToString());
			if (DnsServers != null)
				StoreString(storage, __DnsServers, string.Join(", ", DnsServers.Select(dns => dns.ToString())));
			StoreValue(storage, __UseDhcp, UseDhcp);
			StoreValue(storage, __NetworkType, NetworkType);
			StoreValue(storage, __PortsPerNetwork, PortsPerNetwork);
		}

		#endregion

		#region IWithValidation Interface Methods

		/// <summary>
		/// Every check is independent, so one bad network can yield several results, each formatted
		/// with Name.
		/// </summary>
		public IEnumerable<ValidationResult> Validate()
		{
			// Validate
			if (string.IsNullOrWhiteSpace(Name))
			{
				string message = string.Format(GuestOsResources.NetConfigInvalidNetworkName, Name);
				yield return new ValidationResult(__NetworkSettingsTag, message);
			}
            // Only Management, Mirror and Target are accepted; any other NetworkType value is
            // reported.
            if (!(NetworkType == NetworkType.Management || NetworkType == NetworkType.Mirror || NetworkType == NetworkType.Target))
			{
				string message = string.Format(GuestOsResources.NetConfigInvalidType, Name);
				yield return new ValidationResult(__NetworkSettingsTag, message);
			}
			if (!UseDhcp && Network == null)
			{
				string message = string.Format(GuestOsResources.NetConfigInvalidNetwork, Name);
				yield return new ValidationResult(__NetworkSettingsTag, message);
			}
			// Cidr is a byte, so values 33 through 255 fail here; with DHCP any Cidr passes.
			if (!UseDhcp && Cidr > MaxCidrValue)
			{
				string message = string.Format(GuestOsResources.NetConfigInvalidCidr, Name);
				yield return new ValidationResult(__NetworkSettingsTag, message);
			}
			// Static Management networks need a first DNS entry; an array whose first item is null
			// counts as empty.
			if (!UseDhcp && NetworkType == NetworkType.Management)
			{
				if (DnsServers == null || DnsServers.Length == 0 || DnsServers[0] == null)
				{
					string message = string.Format(GuestOsResources.NetConfigInvalidDns, Name);
					yield return new ValidationResult(__NetworkSettingsTag, message);
				}
			}
			// With a null Network there is no range, so the gateway counts as out of range.
			if (!UseDhcp && NetworkType == NetworkType.Management)
			{
				// The gateway must fall inside Network with the Cidr prefix; this check, like the
				// DNS one, runs only for static Management networks.
				IPNetwork net = Network == null ? null : new IPNetwork(Network, Cidr);
				if (DefaultGateway == null || net == null || !net.Contains(DefaultGateway, true))
				{
					string message = string.Format(GuestOsResources.NetConfigInvalidGateway, Name);
					yield return new ValidationResult(__NetworkSettingsTag, message);
				}
			}
		}

		#endregion
	}

	/// <summary>
	/// Links a network, by name, to a hypervisor and a virtual switch by their ids. Its keys are
	/// the property names taken through nameof, so renaming a property changes its stored key.
	/// </summary>
	public class NetworkBinding : StorableObject
	{
		#region Public Properties

		public string NetworkName { get; set; }
		public string HypervisorId { get; set; }
		public string VirtualSwitchId { get; set; }

		#endregion


		#region IStorable Methods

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
				case nameof(VirtualSwitchId):
					VirtualSwitchId = RestoreString(value);
					break;
				default:
					return false;
			}

			return true;
		}

		public override void Store(StringBuilder storage)
		{
			// Note: call base here
			base.Store(storage);
			StoreString(storage, nameof(NetworkName), NetworkName);
			StoreString(storage, nameof(HypervisorId), HypervisorId);
			StoreString(storage, nameof(VirtualSwitchId), VirtualSwitchId);
		}

		#endregion
	}
}
