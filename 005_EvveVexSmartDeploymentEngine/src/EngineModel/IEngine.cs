using EvveVex.SmartDeployment.Engine.Common.Collections;

namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// The engine that runs a template, as the template sees it: a template that changes its own
    /// trees does so between StartTemplateChange and EndTemplateChange.
    /// </summary>
    public interface IEngine
    {
        void StartTemplateChange();

        void EndTemplateChange(NTree<Step> changedStep = null, NTree<Action> changedAction = null);
    }
}
