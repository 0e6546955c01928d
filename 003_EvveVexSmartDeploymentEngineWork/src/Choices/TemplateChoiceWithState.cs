/*
 * Base for template choices that share an EngineState, given at construction. TemplateMetadata is
 * read from State.Template on every access, so it follows later template changes.
 */
using EvveVex.SmartDeployment.Engine.Model.Choices;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow.States;

namespace EvveVex.SmartDeployment.Engine.Workflow.Choices
{
    public abstract class TemplateChoiceWithState : TemplateChoice
    {
        public readonly EngineState State;
        public override TemplateMetadata TemplateMetadata => State.Template.TemplateMetadata;

        protected TemplateChoiceWithState(EngineState state)
        {
            State = state;
        }
    }
}
