/*
 * Runs custom scripts after deployment and holds the helpers that the Proxmox guest OS template
 * uses on its configured machines. SetCustomScripts registers an action that runs script files
 * found under the application folder. It first runs the scripts in the GuestOS subfolder on every
 * task VM, then the scripts in the CustomScripts folder on every Proxmox host. The other methods
 * read the shared Configuration to pair the deployment servers and register VM ports on the server
 * group host. Two static helpers log inventory items, and one of them stops the deployment when
 * two items share an InventoryKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using EvveVex.Integrations.Common;
using EvveVex.Integrations.Common.Net;
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Installation;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs;
using EvveVex.SmartDeployment.Actions.ProxmoxGuestOs_Common;
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Config;
using EvveVex.SmartDeployment.Templates.GuestOs;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS;
using EvveVex.SmartDeployment.Templates.ProxmoxGuestOS.XmlTemplate;

namespace EvveVex.SmartDeployment.Templates.ProxmoxGuestOS
{
    public abstract partial class ProxmoxGuestOsTemplate<T> : GuestOsTemplate<T, ProxmoxXmlConfigurationTemplate>
        where T : ProxmoxGuestOsConfiguration<T>, new()
    {
        /// <summary>
        /// Registers a delegate under actionKey, so the scripts run only when the engine invokes
        /// that action, not when this method is called.
        /// </summary>
        protected virtual void SetCustomScripts(string actionKey)
        {
            // The delegate always returns Finished, even when scripts fail or throw, so failures
            // only show in the log.
            base.SetMethod(actionKey, delegate (OperationAction parent, ActionResultArguments e)
            {
                string[] array = new string[0];
                string[] array2 = new string[0];
                string text = "CustomScripts";
                string text2 = "GuestOS";
                // text3 is the CustomScripts folder under the application base directory, and
                // folderName is its GuestOS subfolder. Because the two folders are nested, the
                // files in GuestOS are not returned by the non-recursive GetFiles call on text3.
                string text3 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomScripts");
                string folderName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, text, text2);
                if (Directory.Exists(folderName))
                {
                    // When the folder exists but has no matching files, the empty result is logged
                    // and still assigned, so the loops below simply do nothing.
                    string[] files = Directory.GetFiles(folderName, ProxmoxGuestOSResources.GuestOsScriptsPattern);
                    if (files.Length == 0)
                    {
                        Log.LogInfo(string.Format(ProxmoxGuestOSResources.CustomScriptsEmpty, text2));
                    }

                    array = files;
                }
                else
                {
                    Log.LogInfo(string.Format(ProxmoxGuestOSResources.CustomScriptsFolderNotExisting, text2));
                }

                if (Directory.Exists(text3))
                {
                    string[] files2 = Directory.GetFiles(text3, ProxmoxGuestOSResources.CustomGuestOsScriptsPattern);
                    if (files2.Length == 0)
                    {
                        Log.LogInfo(string.Format(ProxmoxGuestOSResources.CustomScriptsEmpty, text));
                    }

                    array2 = files2;
                }
                else
                {
                    Log.LogInfo(string.Format(ProxmoxGuestOSResources.CustomScriptsFolderNotExisting, text));
                }

                // Guest scripts run first. For each script, the loop visits every task in order,
                // so script 1 runs on all VMs before script 2 starts.
                string[] array3 = array;
                foreach (string text4 in array3)
                {
                    // Takes the file name for log messages by splitting on backslashes. For
                    // example, "C:\app\CustomScripts\GuestOS\a.ps1" gives "a.ps1".
                    string[] array4 = text4.Split('\\');
                    string text5 = array4[array4.Length - 1];
                    DeploymentTask[] tasks = ((GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>)base.Configuration).Tasks;
                    foreach (DeploymentTask deploymentTask in tasks)
                    {
                        StorableConnectionData virtualMachineConnection = deploymentTask.VirtualMachineConnection;
                        // Each VM is reached through its own connection host and credential, and
                        // the script is passed as a full local path.
                        RunCustomScriptInstallAction runCustomScriptInstallAction = new RunCustomScriptInstallAction
                        {
                            ComputerName = virtualMachineConnection.Host,
                            Credential = virtualMachineConnection.Credential,
                            ScriptFilePath = text4
                        };
                        // An exception from one run is caught and ignored, so the remaining VMs
                        // and scripts still run, but nothing is logged for that run.
                        try
                        {
                            RunCustomScriptInstallResult runCustomScriptInstallResult = runCustomScriptInstallAction.Execute();
                            if (runCustomScriptInstallResult.State != ResultState.Success)
                            {
                                Log.LogError($"Failed to run custom script '{text5}' on VM '{virtualMachineConnection.Host}': {runCustomScriptInstallResult.ReturnCode}");
                            }
                            else
                            {
                                Log.LogInfo("Custom script '" + text5 + "' ran successfully.");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Host scripts run second, on each configured hypervisor by name, all using the
                // single cluster connection credential rather than a per-host one.
                string[] array5 = array2;
                foreach (string text6 in array5)
                {
                    string[] array6 = text6.Split('\\');
                    string text7 = array6[array6.Length - 1];
                    StorableConnectionData clusterConnection = ((ProxmoxGuestOsConfiguration<T>)base.Configuration).ClusterConnection;
                    ProxmoxHostConfiguration[] hypervisors = ((GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>)base.Configuration).Hypervisors;
                    ProxmoxHostConfiguration[] array7 = hypervisors;
                    foreach (ProxmoxHostConfiguration proxmoxHostConfiguration in array7)
                    {
                        ProxmoxCustomScriptExecution proxmoxCustomScriptExecution = new ProxmoxCustomScriptExecution
                        {
                            ComputerName = proxmoxHostConfiguration.Name,
                            Credential = clusterConnection.Credential,
                            ScriptFilePath = text6
                        };
                        try
                        {
                            ProxmoxCustomScriptExecutionResult proxmoxCustomScriptExecutionResult = proxmoxCustomScriptExecution.Execute();
                            if (proxmoxCustomScriptExecutionResult.State != ResultState.Success)
                            {
                                Log.LogError($"Failed to run custom script '{text7}' on host '{proxmoxHostConfiguration.Name}': {proxmoxCustomScriptExecutionResult.ReturnCode}");
                            }
                            else
                            {
                                Log.LogInfo("Custom script '" + text7 + "' ran successfully on host '" + proxmoxHostConfiguration.Name + "'.");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                return OperationActionResult.Finished;
            });
        }

        /// <summary>
        /// Builds an iSCSI port from a virtual adapter and its network. Null single addresses
        /// become empty arrays, so the port config never holds a null entry.
        /// </summary>
        private static iSCSIPort ConvertToPort(VirtualPortConfiguration adapter, NetworkConfiguration network)
        {
            // The types are written out as System.Net.IPAddress because the XmlTemplate namespace
            // declares its own IPAddress class with the same name.
            Func<System.Net.IPAddress, System.Net.IPAddress[]> func = (System.Net.IPAddress ip) => (ip == null) ? new System.Net.IPAddress[0] : new System.Net.IPAddress[1] { ip };
            iSCSIPortConfig config = new iSCSIPortConfig(0L, isVmwarePort: false, func(adapter.IpAddress), func(network.Netmask), func(network.DefaultGateway), network.DnsServers ?? new System.Net.IPAddress[0]);
            // The same config object is passed twice, and the second name argument is an empty
            // string.
            return new iSCSIPort(adapter.Name, "", adapter.DeviceId, 0L, adapter.MacAddress, config, config);
        }

        /// <summary>
        /// Writes one log entry listing every item's runtime type, Id, key and Name, numbered from
        /// 1.
        /// </summary>
        private static void PrintInventoryData(IList<InventoryItem> data)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Print Inventory Data");
            stringBuilder.AppendLine($"Inventory ({data.Count} items):");
            int num = 1;
            foreach (InventoryItem datum in data)
            {
                stringBuilder.AppendLine($"---------- Inventory item {num++} ----------");
                stringBuilder.AppendLine("Type: " + datum.GetType().Name);
                stringBuilder.AppendLine("Id: " + datum.Id);
                stringBuilder.AppendLine("InventoryKey: " + datum.InventoryKey);
                stringBuilder.AppendLine("Name: " + datum.Name);
            }

            Log.Write(stringBuilder.ToString());
        }

        /// <summary>
        /// Groups items by InventoryKey and keeps only the groups with more than one member. For
        /// example, keys A, A and B give one group A with 2 items. If any group is found, details
        /// are logged and the deployment is aborted.
        /// </summary>
        private static void HandleInventoryDuplicates(IList<InventoryItem> data)
        {
            IGrouping<string, InventoryItem>[] array = (from l in data.ToLookup((InventoryItem item) => item.InventoryKey)
                where l.Count() > 1
                select l).ToArray();
            if (array.Length != 0)
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Handle Inventory Duplicates");
                stringBuilder.AppendLine($"Duplicates found ({array.Length} items)");
                IGrouping<string, InventoryItem>[] array2 = array;
                foreach (IGrouping<string, InventoryItem> grouping in array2)
                {
                    stringBuilder.AppendLine($"---------- Duplicates ({grouping.Count()} items) with key {grouping.Key} ----------");
                    int num = 0;
                    foreach (InventoryItem item in grouping)
                    {
                        // Items inside a duplicate group are numbered from 0, unlike
                        // PrintInventoryData, which numbers from 1.
                        stringBuilder.AppendLine($"---------- Duplicate item {num++} ----------");
                        stringBuilder.AppendLine("Type: " + item.GetType().Name);
                        stringBuilder.AppendLine("Id: " + item.Id);
                        stringBuilder.AppendLine("InventoryKey: " + item.InventoryKey);
                        stringBuilder.AppendLine("Name: " + item.Name);
                    }
                }

                Log.Write(stringBuilder.ToString());
                // The exception is thrown only after the full report has been written, so all
                // duplicate groups appear in the log.
                throw new DeploymentException(GuestOsResources.InventoryDuplicateItemFound);
            }
        }

        /// <summary>
        /// Pairs the server group host with each task VM, skipping the VM that is that host itself.
        /// The host names are compared case-insensitively, so "SRV1" and "srv1" count as the same
        /// machine.
        /// </summary>
        private OperationActionResult PairClientDeployServers(OperationAction parent, ActionResultArguments e)
        {
            StorableConnectionData conn = ((GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>)base.Configuration).ServerGroupConnection;
            DeploymentTask[] array = ((GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>)base.Configuration).Tasks;
            // The query is lazy, so each PairInstallAction is built and executed one at a time.
            // Their results are discarded, and an exception stops the remaining pairings.
            foreach (PairInstallAction pairInstallAction in from task in array
                where !task.VirtualMachineConnection.Host.Equals(conn.Host, StringComparison.OrdinalIgnoreCase)
                select new PairInstallAction
                {
                    ComputerName = conn.Host,
                    Credential = conn.Credential,
                    DisableLogin = true,
                    Partner = task.VirtualMachineConnection.Host
                })
            {
                pairInstallAction.Execute();
            }

            return OperationActionResult.Finished;
        }

        /// <summary>
        /// For each task, registers every VM port on that task's hypervisor with the server group
        /// host, keyed by the task's VM name.
        /// </summary>
        private OperationActionResult RegisterVmsInAnsImportConsole(OperationAction parent, ActionResultArguments e)
        {
            StorableConnectionData storableConnectionData = ((GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>)base.Configuration).ServerGroupConnection;
            DeploymentTask[] tasks = ((GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>)base.Configuration).Tasks;
            for (int i = 0; i < tasks.Length; i++)
            {
                DeploymentTask task = tasks[i];
                // ToArray materialises the ports belonging to this task's HypervisorId before any
                // action runs. Ports of other types in VirtualPorts are skipped by OfType.
                foreach (VirtualMachinePortConfiguration item in (from a in ((GuestOsConfiguration<T, ProxmoxXmlConfigurationTemplate>)base.Configuration).VirtualPorts.OfType<VirtualMachinePortConfiguration>()
                    where a.HypervisorId.Equals(task.HypervisorId)
                    select a).ToArray())
                {
                    ServerPortIqnInstallAction serverPortIqnInstallAction = new ServerPortIqnInstallAction
                    {
                        ComputerName = storableConnectionData.Host,
                        Credential = storableConnectionData.Credential,
                        PhysicalName = MacAddress.ToPrefixMacString(item.MacAddress),
                        PortName = item.Name,
                        ServerName = task.VirtualMachineName
                    };
                    serverPortIqnInstallAction.Execute();
                }
            }

            return OperationActionResult.Finished;
        }
    }
}
