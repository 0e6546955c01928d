/*
 * Wires Hyper-V deployment workflow action keys to handlers, and supplies the helpers those
 * handlers rely on. Each handler resolves a deployment task from the parent operation and reads
 * connection data from the shared Configuration. It then fills in an install or query action,
 * executes it, and returns an OperationActionResult to the workflow. The helpers read a guest's
 * DHCP IPv4 address, turn port and network settings into an iSCSIPort, log inventory lists and
 * reject duplicate inventory keys, collect cluster adapter ids, and log pending-reboot responses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using EvveVex.Integrations;
using EvveVex.Integrations.Common.Management;
using EvveVex.Integrations.Common.Management.root.virtualization.v2;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.GuestOs;
using static EvveVex.SmartDeployment.Actions.HostContext;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.SMP;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs.XmlTemplate;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;
using IPAddress = System.Net.IPAddress;
using Operation = EvveVex.SmartDeployment.Engine.Model.Operation;

namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public abstract partial class HypervGuestOsTemplate<T> : GuestOsTemplate<T, HypervXmlConfigurationTemplate> where T : HypervGuestOsConfiguration<T>, new()
    {
        protected virtual void SetHostPreferredServer( string actionKey )
        {
            // The handler runs on the server group host but takes the storage server and client
            // ids from the client task resolved from the parent action. After Execute returns, it
            // reports FAIL_CONTINUE.
            SetMethod( actionKey, ( OperationAction parent, ActionResultArguments e ) => {
                DeploymentTask task = GetActionClientTask( parent );
                StorableConnectionData conn = Configuration.ServerGroupConnection;

                var action = new ClientPreferredServerInstallAction {
                    ComputerName = conn.Host,
                    Credential   = conn.Credential,
                    ServerId = task.StorageServerId,
                    ClientId = task.StorageClientId
                };
                action.Execute();

                return OperationActionResult.FAIL_CONTINUE;
            } );
        }

        protected virtual void SetServerHypervisor( string actionKey )
        {
            SetMethod( actionKey, ( OperationAction parent, ActionResultArguments e ) => {
                DeploymentTask task = GetActionClientTask( parent );
                StorableConnectionData conn = Configuration.ServerGroupConnection;

                // Targets the same server group host and uses the same task ids as the
                // preferred-server handler. It registers the hypervisor host rather than a
                // preferred server.
                var action = new HypervisorHostInstallAction {
                    ComputerName = conn.Host,
                    Credential = conn.Credential,
                    ServerId = task.StorageServerId,
                    ClientId = task.StorageClientId
                };
                action.Execute();

                return OperationActionResult.FAIL_CONTINUE;
            } );
        }

        protected virtual void SetAddSmpStorageArray( string actionKey )
        {
            SetMethod( actionKey, ( OperationAction parent, ActionResultArguments e ) => {
                // The task comes from the SMP node group, and the cast means that task must be a
                // HypervDeploymentTask or an InvalidCastException is thrown. The executive side is
                // the server group connection, while the SMP node side is the task's own host
                // connection.
                HypervDeploymentTask task = (HypervDeploymentTask)GetActionSmpNodeTask( parent );
                StorableConnectionData conn = Configuration.ServerGroupConnection;

                var action = new RegisterSmpStorageArrayInstallAction {
                    ExecutiveServer = conn.Host,
                    ExecutiveCredential = conn.Credential,
                    SmpNode = task.HostConnection.Host,
                    SmpCredential = task.HostConnection.Credential
                };
                action.Execute();

                return OperationActionResult.FAIL_CONTINUE;
            } );
        }

        protected virtual void SetCreateTemplate( string actionKey )
        {
            SetMethod( actionKey, ( OperationAction parent, ActionResultArguments e ) => {
                // When pools are not created automatically, the handler returns FAIL_SKIP before
                // any task lookup or remote call.
                if ( !Configuration.AutoCreatePool )
                {
                    return OperationActionResult.FAIL_SKIP;
                }

                // The server id comes from the SMP node task, not from the client task used by the
                // other handlers.
                DeploymentTask task = GetActionSmpNodeTask( parent );
                StorableConnectionData conn = Configuration.ServerGroupConnection;

                var action = new TemplateInstallAction {
                    ComputerName = conn.Host,
                    Credential   = conn.Credential,
                    ServerId     = task.StorageServerId
                };
                action.Execute();

                return OperationActionResult.FAIL_CONTINUE;
            } );
        }

        protected virtual void SetConnectToTargets( string actionKey )
        {
            // Passes a virtual method rather than a lambda, so a subclass can change the behaviour
            // by overriding ConnectToTargetsMethod without registering the key again.
            SetMethod( actionKey, ConnectToTargetsMethod );
        }


        protected virtual OperationActionResult ConnectToTargetsMethod( OperationAction parent, ActionResultArguments e )
        {
            // The iSCSI connection is made from the client task's own host, not from the server
            // group host.
            StorableConnectionData conn = ( (HypervDeploymentTask)GetActionClientTask( parent ) ).HostConnection;

            // Keeps only virtual machine ports whose named network has type Target. First throws
            // when a port names a network that is not configured. The query is lazy and runs when
            // the ToArray below materialises it.
            var targetPorts = Configuration.VirtualPorts
                .OfType<VirtualMachinePortConfiguration>()
                .Where( p => Configuration.Networks.First( n => n.Name.Equals( p.NetworkName ) ).NetworkType == NetworkType.Target );

            var action = new ConnectToIscsiTargetAction {
                ComputerName = conn.Host,
                Credential   = conn.Credential,
                IscsiTargets = targetPorts.Select( p => p.IpAddress.ToString() ).ToArray()
            };
            action.Execute();

            return OperationActionResult.FAIL_CONTINUE;
        }

        /// <summary>
        /// Returns the guest adapter's DHCP-assigned IPv4 address, or null when DHCP is off, when
        /// no such address exists, when only a link-local address was assigned, or when the query
        /// throws, since the catch swallows every exception.
        /// </summary>
        private static IPAddress FindGuestIpAddress( StorableConnectionData conn, string vmId, string portId )
        {
            IPAddress guestIpAddress = null;

            var action = new GetHypervGuestNetworkAdapter {
                ComputerName = conn.Host,
                Credential   = conn.Credential,
                VirtualMachineId = vmId,
                PortId = portId
            };

            try
            {
                GetHypervGuestNetworkAdapterResult reply = action.Execute();

                Msvm_GuestNetworkAdapterConfiguration adapter = reply.GuestNetworkAdapter;
                if ( !adapter.DhcpEnabled )
                {
                    return null;
                }

                guestIpAddress = adapter.IpAddresses
                    .Where( ( a, i ) => adapter.IpAddressOrigins[ i ] == GuestIpAddressOrigin.Dhcp )
                    .FirstOrDefault( a => a.AddressFamily == AddressFamily.InterNetwork );

                if ( guestIpAddress != null && new IPNetwork( IPAddress.Parse( "169.254.0.0" ), 16 ).Contains( guestIpAddress, false ) )
                {
                    return null;
                }
            }
            catch
            {
            }

            // Still null here if the query threw before the assignment.
            return guestIpAddress;
        }

        private static EvveVex.SmartDeployment.Actions.iSCSIPort ConvertToPort( VirtualPortConfiguration adapter, NetworkConfiguration network )
        {
            // Wraps an optional address into an array of zero or one element, so a null address,
            // netmask or gateway becomes an empty array.
            Func<IPAddress, IPAddress[]> func = ( ip ) => ip == null ? new IPAddress[0] : new[] { ip };

            var cfgMgtNetworkCfg = new iSCSIPortConfig( 
                0, 
                network.UseDhcp,
                func( adapter.IpAddress ),
                func( network.Netmask ),
                func( network.DefaultGateway ),
                network.DnsServers ?? new IPAddress[0] );

            // The same configuration object is passed for both config arguments.
            return new iSCSIPort( 
                adapter.Name, 
                "", 
                adapter.DeviceId, 
                0, 
                adapter.MacAddress, 
                cfgMgtNetworkCfg,
                cfgMgtNetworkCfg
            );
        }

        /// <summary>
        /// Writes a single log entry listing every item's type, Id, InventoryKey and Name, with
        /// items numbered from 1.
        /// </summary>
        private static void PrintInventoryData( IList<InventoryItem> data )
        {
            var sb = new StringBuilder();

            sb.AppendLine( "Print Inventory Data" );
            sb.AppendLine( $"Inventory ({data.Count} items):" );

            int i = 1;
            foreach ( InventoryItem item in data )
            {
                sb.AppendLine( $"---------- Inventory item {i++} ----------" );
                sb.AppendLine( "Type: " + item.GetType().Name );
                sb.AppendLine( "Id: " + item.Id );
                sb.AppendLine( "InventoryKey: " + item.InventoryKey );
                sb.AppendLine( "Name: " + item.Name );
            }

            Log.Write( sb.ToString() );
        }

        private static void HandleInventoryDuplicates( IList<InventoryItem> data )
        {
            // Groups items by InventoryKey and keeps only keys shared by more than one item. For
            // keys A, B, A this gives one group, A, with two items.
            IGrouping<string, InventoryItem>[] duplicateItems = data
                .ToLookup( item => item.InventoryKey )
                .Where( l => l.Count() > 1 )
                .ToArray();

            // An empty list or one with all distinct keys returns without logging or throwing.
            if ( duplicateItems.Length > 0 )
            {
                var sb = new StringBuilder();

                sb.AppendLine( "Handle Inventory Duplicates" );
                sb.AppendLine( $"Duplicates found ({duplicateItems.Length} items)" );

                foreach ( IGrouping<string, InventoryItem> l in duplicateItems )
                {
                    sb.AppendLine( $"---------- Duplicates ({l.Count()} items) with key {l.Key} ----------" );

                    int i = 0;
                    foreach ( InventoryItem item in l )
                    {
                        sb.AppendLine( $"---------- Duplicate item {i++} ----------" );
                        sb.AppendLine( "Type: " + item.GetType().Name );
                        sb.AppendLine( "Id: " + item.Id );
                        sb.AppendLine( "InventoryKey: " + item.InventoryKey );
                        sb.AppendLine( "Name: " + item.Name );
                    }
                }

                Log.Write( sb.ToString() );

                // The details are logged before the throw, so the log names every clashing key
                // even though the exception carries only a resource message. Items within a group
                // are numbered from 0 here.
                throw new DeploymentException( GuestOsResources.InventoryDuplicateItemFound );
            }
        }

        /// <summary>
        /// Resolves the task registered under SmpNodesTag.
        /// </summary>
        protected virtual DeploymentTask GetActionSmpNodeTask( OperationAction parent )
        {
            return GetActionTask( parent, SmpNodesTag );
        }

        /// <summary>
        /// Appends each cluster network adapter id on the given host, in braces, unless that form
        /// is already in the list. Because Contains is checked lazily as items are added, an id
        /// repeated in the query result is added only once. Any failure is logged and swallowed,
        /// leaving whatever was added before it.
        /// </summary>
        private static void AddClusterAdapters( StorableConnectionData conn, List<string> adapters )
        {
            try
            {
                var action = new QueryClusterNetworks {
                    ComputerName = conn.Host,
                    Credential = conn.Credential
                };

                var interfaces = action.Execute().ClusterNetworks
                    .SelectMany( n => n.NetworkConnections )
                    .Where( a => !adapters.Contains( "{" + a.AdapterId + "}" ) );

                foreach ( var iface in interfaces )
                {
                    adapters.Add( "{" + iface.AdapterId + "}" );
                }
            }
            catch ( Exception ex )
            {
                Log.Write( ex.ToString() );
            }
        }

        /// <summary>
        /// The message starts as the generic pending-reboot text. Enum.GetName returns null for a
        /// value that is not a named member, so only a named response whose name also exists as a
        /// resource key replaces it.
        /// </summary>
        private static void LogPendingReboot( string host, PendingRebootResponse response )
        {
            string reason = string.Format( Resources.PendingRebootDetected, host );
            string resourceKey = Enum.GetName( typeof( PendingRebootResponse ), response );
            if ( resourceKey != null )
            {
                string responseMsg = Resources.ResourceManager.GetString( resourceKey );
                if ( responseMsg != null )
                {
                    reason = responseMsg;
                }
            }

            Log.Write( string.Format( Resources.PendingRebootDetectedOnMessage, host, reason ) );
        }

        /// <summary>
        /// Registers one IQN per virtual machine port on the server group host, pairing each port
        /// with every task whose HypervisorId matches. A port matched by two tasks is registered
        /// twice, and a port with no matching task is never registered.
        /// </summary>
        private OperationActionResult RegisterServerPortIqnsMethod( OperationAction parent, ActionResultArguments e )
        {
            StorableConnectionData smpNode = Configuration.ServerGroupConnection;
            DeploymentTask[] deploymentTasks = Configuration.Tasks;

            for ( var i = 0; i < deploymentTasks.Length; ++i )
            {
                DeploymentTask task = deploymentTasks[ i ];
                // ToArray fixes the port list for this task before any action runs.
                foreach ( VirtualMachinePortConfiguration port in Configuration.VirtualPorts.OfType<VirtualMachinePortConfiguration>().Where( p => p.HypervisorId.Equals( task.HypervisorId ) ).ToArray() )
                {
                    var action = new ServerPortIqnInstallAction {
                        ComputerName = smpNode.Host,
                        Credential = smpNode.Credential,
                        PhysicalName = MacAddress.ToPrefixHyphenString( port.MacAddress ),
                        PortName = port.Name,
                        ServerName = task.VirtualMachineName
                    };
                    action.Execute();
                }
            }

            return OperationActionResult.FAIL_CONTINUE;
        }
    }
}
