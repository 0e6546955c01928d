using System.Collections.Generic;
using System.Linq;

namespace EvveVex.SmartDeployment.Engine.Model.Depot
{
    /// <summary>
    /// The templates a program offers, and the selection template that chooses among them.
    /// </summary>
    public abstract class TemplateDepot
    {
        public abstract TemplateMetadata[] Templates { get; }

        public abstract TemplateMetadata SelectionTemplate { get; }

        /// <summary>
        /// Works out again which templates are enabled on this machine.
        /// </summary>
        public virtual void ResetAvailability()
        {
        }

        /// <summary>
        /// The template a saved descriptor names.
        /// </summary>
        public TemplateMetadata FromDescriptor(TemplateMetadataDescriptor descriptor)
        {
            var selection = SelectionTemplate;
            return Templates.Concat(selection == null ? Enumerable.Empty<TemplateMetadata>() : new[] { selection })
                .FirstOrDefault(metadata => metadata.Id == descriptor.Id)
                ?? throw new KeyNotFoundException($"The depot has no template '{descriptor.Id}'.");
        }
    }
}
