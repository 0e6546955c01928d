namespace EvveVex.SmartDeployment.Engine.Common.Collections
{
    /// <summary>
    /// Tree data that carries its own name: a node added for it takes that name, and renaming the
    /// node renames the data.
    /// </summary>
    public interface INamedItem
    {
        string Name { get; set; }
    }
}
