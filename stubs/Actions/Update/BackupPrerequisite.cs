// Stand-in: the actions library's check of where the EvveVex servers back their configuration up
// to, on the in-memory estate.
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Update
{
    /// <summary>
    /// Where the servers back up to: the first server whose backup folder cannot be used and why,
    /// and the servers that use the default folder.
    /// </summary>
    public class BackupResult : RemoteActionResult
    {
        public string FailedServer { get; set; }

        public string FailedMessage { get; set; }

        /// <summary>Whether a server checked backs up to the default folder (Backup in its install folder).</summary>
        public bool DefaultFolderUsed { get; set; }

        /// <summary>Whether every server checked does.</summary>
        public bool DefaultFolderAllServer { get; set; }

        /// <summary>The host names of the servers that do.</summary>
        public List<string> DefaultFolderServers { get; set; }
    }

    /// <summary>
    /// Whether the server <see cref="ServerId"/> (id or name; every server of the group of
    /// ComputerName when empty) can back its configuration up: its machine is reached and its
    /// backup folder is on a drive or share of it. Failed at the first server that cannot.
    /// </summary>
    public class BackupPrerequisite : RemoteAction<BackupResult>
    {
        public string ServerId { get; set; }

        public override BackupResult Execute()
        {
            var session = ExecutiveRules.Connect(ComputerName, Credential);
            lock (session.Group.Sync)
            {
                var servers = string.IsNullOrWhiteSpace(ServerId)
                    ? session.Group.Servers.ToList()
                    : session.Group.Servers.Where(s => ExecutiveRules.IsNamed(s, ServerId)).ToList();
                var result = new BackupResult { DefaultFolderServers = new List<string>() };
                if (servers.Count == 0)
                {
                    result.State = ResultState.Failed;
                    result.FailedServer = ServerId;
                    result.FailedMessage = "The server is not in the server group.";
                    return result;
                }
                foreach (var server in servers)
                {
                    var machine = server.Machine;
                    var folder = ExecutiveRules.BackupFolderOf(server);
                    if (machine == null || !machine.IsReachable || !ExecutiveRules.FolderUsable(machine, folder))
                    {
                        result.State = ResultState.Failed;
                        result.FailedServer = ExecutiveRules.HostName(server);
                        result.FailedMessage = machine == null || !machine.IsReachable
                            ? "The server cannot be reached."
                            : $"The backup folder {folder} is on no drive of the server.";
                        return result;
                    }
                    if (server.BackupFolder == null)
                        result.DefaultFolderServers.Add(ExecutiveRules.HostName(server));
                }
                result.State = ResultState.Success;
                result.DefaultFolderUsed = result.DefaultFolderServers.Count > 0;
                result.DefaultFolderAllServer = result.DefaultFolderServers.Count == servers.Count;
                return result;
            }
        }
    }
}
