using System;
using System.IO;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// A top-level stored item: its block is its pair lines and an end line ".". A block that ends
    /// before its end line throws FormatException, so a truncated file is reported, not half read.
    /// </summary>
    public class StorableContainer : StorableItem, IStorableContainer
    {
        public const string EndLine = ".";

        public virtual void StoreContainer(StringBuilder storage)
        {
            Store(storage);
            storage.Append(EndLine).Append('\n');
        }

        public virtual void RestoreContainer(StringReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != EndLine)
            {
                if (line == null)
                    throw new FormatException($"The stored {GetType().Name} ends before its end line.");
                if (TryParsePair(line, out var name, out var rawValue))
                    Restore(name, rawValue);
            }
        }

        public virtual void Default()
        {
        }
    }
}
