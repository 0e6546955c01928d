namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// A nested object: stored as the value of one pair of its owner (StoreObject, StoreObjectArray)
    /// and restored with RestoreObject / RestoreObjectArray.
    /// </summary>
    public class StorableObject : StorableItem
    {
    }
}
