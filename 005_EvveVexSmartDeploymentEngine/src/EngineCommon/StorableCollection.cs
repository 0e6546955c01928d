using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// Containers stored one after another, in the order of Collection, and restored in the same
    /// order from one reader.
    /// </summary>
    public abstract class StorableCollection : IStorableContainer
    {
        public abstract List<IStorableContainer> Collection { get; }

        public virtual void StoreContainer(StringBuilder storage)
        {
            Collection.ForEach(container => container.StoreContainer(storage));
        }

        public virtual void RestoreContainer(StringReader reader)
        {
            Collection.ForEach(container => container.RestoreContainer(reader));
        }

        public virtual void Default()
        {
            Collection.ForEach(container => container.Default());
        }
    }
}
