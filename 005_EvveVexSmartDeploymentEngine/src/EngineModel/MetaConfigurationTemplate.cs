using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// A meta template with a configuration of its own type.
    /// </summary>
    public abstract class MetaConfigurationTemplate<T> : MetaTemplate
        where T : ConfigurationBase, new()
    {
        protected MetaConfigurationTemplate()
        {
            base.Configuration = new T();
        }

        public new T Configuration => (T)base.Configuration;
    }
}
