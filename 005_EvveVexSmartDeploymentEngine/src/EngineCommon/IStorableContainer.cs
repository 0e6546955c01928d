using System.IO;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// Something that writes itself as a block of lines that marks its own end, so that several
    /// containers can follow each other in one text and each restore reads only its own block.
    /// </summary>
    public interface IStorableContainer
    {
        void StoreContainer(StringBuilder storage);

        void RestoreContainer(StringReader reader);

        /// <summary>
        /// Sets the values a new container starts with, where nothing was restored.
        /// </summary>
        void Default();
    }
}
