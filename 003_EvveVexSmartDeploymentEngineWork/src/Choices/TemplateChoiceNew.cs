/*
 * Offers a template choice whose caption comes from the state's template metadata and whose path
 * is FileNameController's default path.
 */
using EvveVex.SmartDeployment.Engine.Workflow.States;

namespace EvveVex.SmartDeployment.Engine.Workflow.Choices
{
    public class TemplateChoiceNew : TemplateChoiceWithState
    {
        public override string Caption => TemplateMetadata.Caption;
        public override string FilePath => FileNameController.GetDefaultPath();
        
        public TemplateChoiceNew(EngineState state) : base(state)
        {
        }
    }
}
