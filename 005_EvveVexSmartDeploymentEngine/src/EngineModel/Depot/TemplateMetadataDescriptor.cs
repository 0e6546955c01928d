using System.Text;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Engine.Model.Depot
{
    /// <summary>
    /// Names the template a saved file belongs to; it is stored first, so that the template can be
    /// created before the rest is read into it.
    /// </summary>
    public class TemplateMetadataDescriptor : StorableContainer
    {
        public string Id { get; set; }

        public override void Store(StringBuilder storage)
        {
            StoreString(storage, nameof(Id), Id);
        }

        public override bool Restore(string name, string value)
        {
            if (name != nameof(Id))
                return false;
            Id = RestoreString(value);
            return true;
        }
    }
}
