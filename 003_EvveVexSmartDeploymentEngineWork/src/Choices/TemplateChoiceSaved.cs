/*
 * Offers a template choice whose caption is read from the engine state's template and whose path
 * is the one passed to the constructor.
 */
using EvveVex.SmartDeployment.Engine.Workflow.States;

namespace EvveVex.SmartDeployment.Engine.Workflow.Choices
{
    public class TemplateChoiceSaved : TemplateChoiceWithState
    {
        private readonly string _filePath;

        public override string Caption => State.Template.Caption;
        public override string FilePath => _filePath;

        public TemplateChoiceSaved(EngineState state, string filePath) : base(state)
        {
            _filePath = filePath;
        }
    }
}
