// Stand-in: the actions library's file work on a remote machine: copying a local file to it, and
// backing up, restoring and deleting its files. Local files are read for real; the remote machine
// is the in-memory estate.
using System;
using System.IO;
using System.Linq;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Installation
{
    /// <summary>
    /// Copies the local file <see cref="SourcePath"/> to <see cref="DestinationPath"/> on
    /// ComputerName. A file already there is left when <see cref="SkipIfExists"/>, replaced when
    /// <see cref="Overwrite"/>, and otherwise throws IOException; a missing source throws
    /// FileNotFoundException.
    /// </summary>
    public class DistributeFileInstallAction : RemoteAction<RemoteActionResult>
    {
        public string SourcePath { get; set; }

        public string DestinationPath { get; set; }

        public bool Overwrite { get; set; }

        public bool SkipIfExists { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            var content = File.ReadAllBytes(SourcePath);
            lock (machine.Sync)
            {
                if (machine.FileExists(DestinationPath))
                {
                    if (SkipIfExists)
                        return new RemoteActionResult { State = ResultState.Success };
                    if (!Overwrite)
                        throw new IOException($"The file '{DestinationPath}' already exists on {machine.Name}.");
                }
                machine.WriteFile(DestinationPath, content);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Deletes the file <see cref="Path"/> of ComputerName, and its folder when that is left
    /// empty and <see cref="DeleteDirectoryIfEmpty"/>. A file not there is Success.
    /// </summary>
    public class DeleteFileInstallAction : RemoteAction<RemoteActionResult>
    {
        public string Path { get; set; }

        /// <summary>Whether an emptied folder goes too (the estate keeps no empty folders).</summary>
        public bool DeleteDirectoryIfEmpty { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                machine.DeleteFile(Path);
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Copies the file <see cref="File"/> of the EvveVex product's install folder on ComputerName
    /// to the Backup folder beside it; Failed when no installed product's folder holds it.
    /// </summary>
    public class BackupFileInstallAction : RemoteAction<RemoteActionResult>
    {
        public string File { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var folder = ProductFolders.Holding(machine, File);
                if (folder == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                machine.WriteFile(System.IO.Path.Combine(folder, "Backup", File), machine.ReadFile(System.IO.Path.Combine(folder, File)));
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }

    /// <summary>
    /// Puts back the file <see cref="File"/> saved by BackupFileInstallAction; Failed when there
    /// is no backup of it.
    /// </summary>
    public class RestoreFileInstallAction : RemoteAction<RemoteActionResult>
    {
        public string File { get; set; }

        public override RemoteActionResult Execute()
        {
            var machine = Connect();
            lock (machine.Sync)
            {
                var folder = ProductFolders.Holding(machine, System.IO.Path.Combine("Backup", File ?? string.Empty));
                if (folder == null)
                    return new RemoteActionResult { State = ResultState.Failed };
                machine.WriteFile(System.IO.Path.Combine(folder, File), machine.ReadFile(System.IO.Path.Combine(folder, "Backup", File)));
            }
            return new RemoteActionResult { State = ResultState.Success };
        }
    }
}
