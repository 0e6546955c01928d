/*
 * Template for a base-OS cluster prepared for VDI. SetMethods registers cluster creation, then the
 * Hyper-V feature install on both servers, then creation of the config volume. A static helper
 * separately checks whether a console executable exists under Program Files.
 */
using System;
using System.IO;
using System.Linq;
using EvveVex.Integrations.Common.Management;
using EvveVex.SmartDeployment.Templates.BaseOs;

namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.VDI
{
    public class VdiTemplate : ActionTemplate<VdiConfiguration>
    {
        protected readonly BaseOsTemplateFragment BaseOsFragment;
        protected readonly VdiVolumeFragment ConfigVolumeFragment;

        public VdiTemplate()
        {
            BaseOsFragment = new BaseOsTemplateFragment(this);
            ConfigVolumeFragment = new VdiVolumeFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.BaseOsCluster_partial, Resources.VdiTemplate_partial);

        public override void SetMethods()
        {
            BaseOsFragment.CreateCluster();

            InstallHyperV();

            CreateConfigVolume();
        }

        public void InstallHyperV()
        {
            // Builds ServerOne^Setup^Features^HyperV and ServerTwo^Setup^Features^HyperV. The node
            // names are fixed, so only these two servers get the feature.
            var nodes = (new[] {"ServerOne", "ServerTwo"}).Select(s => $"{s}^Setup^Features^HyperV")
                .ToArray();
            BaseOsFragment.InstallTemplate.FeatureInstall(nodes, ServerComponent.HyperV,
                Configuration.InstallConfiguration);
        }

        public void CreateConfigVolume()
        {
            ConfigVolumeFragment.CreateVdiVolume("Cluster^VdiConfigVolume", Configuration.ConfigVolumeConfiguration);
        }

        /// <summary>
        /// Returns true with the full path when the file exists; otherwise it returns false with
        /// path set to null.
        /// </summary>
        public static bool ConsoleAvailable(out string path)
        {
            // SpecialFolder.ProgramFiles depends on process bitness, so a 32-bit process on a
            // 64-bit system looks in the x86 folder.
            var consolePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"EvveVex\SANsymphony\DcsVdiConsole.exe");
            var res = File.Exists(consolePath);
            path = res ? consolePath : null;
            return res;
        }
    }
}
