using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Templates.Settings
{
    /// <summary>
    /// Marks actions, templates and tasks supporting Template settings.
    /// Template settings are passed through Launch Script (executable) runtime arguments.
    /// </summary>
    public interface IWithSettings
    {
        /// <summary>
        /// Initializes setting collection.
        /// </summary>
        /// <param name="settings">Setting name-value collection.</param>
        void InitializeSettings(Dictionary<string, object> settings);
    }
}
