using System;

namespace EvveVex.SmartDeployment.Engine.Model.Depot
{
    /// <summary>
    /// A template of a depot: its class, and how it is shown. The id is the class's full name.
    /// </summary>
    public class TemplateMetadata
    {
        public Type Type { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public bool Enabled { get; set; } = true;

        public int Weight { get; set; }

        public string Id => Type.FullName;

        public string Caption => Title ?? Type.Name;

        public TemplateMetadataDescriptor Descriptor => new TemplateMetadataDescriptor { Id = Id };

        /// <summary>
        /// A new template of this kind, built and with its methods bound.
        /// </summary>
        public TemplateBase CreateTemplate()
        {
            var template = (TemplateBase)Activator.CreateInstance(Type);
            template.TemplateMetadata = this;
            template.Initialize();
            return template;
        }

        public override string ToString() => Caption;
    }
}
