using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Engine.Model.Config
{
    /// <summary>
    /// A summary of a configuration: labelled items, each with items of its own.
    /// </summary>
    public class ConfigurationReport
    {
        public List<ConfigurationReportItem> Items { get; } = new List<ConfigurationReportItem>();
    }

    public class ConfigurationReportItem
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public List<ConfigurationReportItem> ChildItems { get; } = new List<ConfigurationReportItem>();
    }
}
