namespace EvveVex.SmartDeployment.Templates.Cluster.CSV
{
    using EvveVex.SmartDeployment.Actions.Installation;
    using EvveVex.SmartDeployment.Actions.Validation;
    using EvveVex.SmartDeployment.Common.Entity;
    using EvveVex.SmartDeployment.Engine.Model;

    /// <summary>
    /// Fragment that turns a storage disk into a cluster shared volume, after the disk steps of its
    /// base.
    /// </summary>
    public class TemplateFragment : ClusterStorage.TemplateFragment
    {
        public TemplateFragment(MetaTemplate parent)
            : base(parent)
        {
        }

        // makes a CSV for use in windows
        // it requires a pre-created pool
        // csvStep - cluster prefix eg Cluster^Test^CSV^State, normally empty as its a single step.
        // config - the cluster storage config
        // make sure config has a storageDiskClusterId before calling this.
        public void CreateCSV(string csvStep, ClusterStorage.Configuration config)
        {
            // create disk.
            CreateVDiskAndAddToStorage(csvStep + "^StorageDisk", config);

            // make a csv
            SetMethodWithCheck(
                        csvStep +
                        "^CSV^Enable",
                        (parent) =>
                        {
                            var action = new ClusterEnableSharedVolumesInstallAction();
                            var result = action.Execute();
                            return FromResultState(result.State);
                        }, parent =>
                        {
                            var action = new ClusterEnableSharedVolumesPrerequisite();
                            var result = action.Execute();
                            return FromResultState(result.State);
                        });

            // make sure the cluster group is online
            Online(csvStep + "^CSV^Online");

            // make the cluster disk a cluster shared volume
            SetMethodWithCheck(
                        csvStep +
                        "^CSV^Install",
                        (parent) =>
                        {
                            var action = new ClusterSharedVolumeInstallAction
                            {
                                ClusterDiskId = config.storageDiskClusterId,
                            };

                            var result = action.Execute();
                            return FromResultState(result.State);
                        }, parent =>
                        {
                            var action = new ClusterSharedVolumePrerequisite { ClusterDiskId = config.storageDiskClusterId };
                            var result = action.Execute();
                            return FromResultState(result.State);
                        });
        }
    }

    // creates a CSV
    public class CSVTemplate : ActionTemplate<ClusterStorage.Configuration>
    {
        private readonly TemplateFragment _csvTemplate;

        public CSVTemplate()
        {
            _csvTemplate = new TemplateFragment(this);
        }

        // Resources.CSV is the {CSV} fragment that other metas insert; this template's own meta
        // puts it under an unnamed action, so the keys start with "^" as CreateCSV("") binds them.
        public override string[] Meta => ApplyFragments(Resources.ResourceManager.GetString("CSVTemplate"));

        public override void SetMethods()
        {
            _csvTemplate.CreateCSV("", Configuration);
        }
    }
}
