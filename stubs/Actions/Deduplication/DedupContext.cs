// Stand-in: the actions library's data deduplication of a volume, on the in-memory estate.
using System;
using System.Linq;
using EvveVex.SmartDeployment.Stubs.Estate;

namespace EvveVex.SmartDeployment.Actions.Deduplication
{
    /// <summary>
    /// What a deduplicated volume holds, which sets the dedup policy.
    /// </summary>
    public enum DedupVolumeUsageType
    {
        Default,
        HyperV,
        Backup
    }

    /// <summary>
    /// Data deduplication on a server's volumes.
    /// </summary>
    public static class DedupContext
    {
        /// <summary>
        /// Enables deduplication of the volume <paramref name="volume"/> (a drive letter as "E:")
        /// on <paramref name="server"/>, reached with the caller's account. The Data
        /// Deduplication feature must be installed and the volume must be NTFS or ReFS; otherwise
        /// InvalidOperationException, as Enable-DedupVolume fails.
        /// </summary>
        public static void EnableVolume(string server, string volume, bool dataAccess, DedupVolumeUsageType usageType)
        {
            var machine = Estate.Current.Connect(server, null);
            lock (machine.Sync)
            {
                if (!machine.Features.Contains("FS-Data-Deduplication"))
                    throw new InvalidOperationException($"Data Deduplication is not installed on {machine.Name}.");
                var letter = string.IsNullOrEmpty(volume) ? default(char) : char.ToUpperInvariant(volume[0]);
                var partition = machine.Disks.SelectMany(d => d.Partitions).FirstOrDefault(p => char.ToUpperInvariant(p.DriveLetter) == letter && letter != default(char))
                    ?? throw new InvalidOperationException($"The volume {volume} was not found on {machine.Name}.");
                if (partition.FileSystem != "NTFS" && partition.FileSystem != "ReFS")
                    throw new InvalidOperationException($"The volume {volume} on {machine.Name} is not formatted with NTFS or ReFS.");
                partition.DeduplicationEnabled = true;
                partition.DeduplicationUsageType = usageType.ToString();
                partition.DeduplicationDataAccess = dataAccess;
            }
        }
    }
}
