using EvveVex.SmartDeployment.Engine.Model.Depot;

namespace EvveVex.SmartDeployment.Engine.Model.Choices
{
    /// <summary>
    /// A template the engine can load: a new one from the depot, or a saved one.
    /// </summary>
    public abstract class TemplateChoice
    {
        public abstract TemplateMetadata TemplateMetadata { get; }

        public abstract string Caption { get; }

        public abstract string FilePath { get; }

        public override string ToString() => $"{Caption} ({FilePath})";
    }
}
