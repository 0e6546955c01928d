/*
 * Keeps the loadable templates in two lists, new and saved. Clear empties both but keeps the same
 * list objects.
 */
using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Engine.Model.Choices
{
    public class TemplateChoices
    {
        public List<TemplateChoice> New { get; } = new List<TemplateChoice>();

        public List<TemplateChoice> Saved { get; } = new List<TemplateChoice>();

        public void Clear()
        {
            New.Clear();
            Saved.Clear();
        }
    }
}
