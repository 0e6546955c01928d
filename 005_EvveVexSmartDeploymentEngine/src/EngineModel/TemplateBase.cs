using System.IO;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Engine.Model.Depot;

namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// A deployment template: its steps, its actions, the map of which actions each step runs,
    /// and its configuration. The template binds code to its actions by key (SetMethods).
    /// Stored, a template is its configuration, its step tree, its action tree (with each action's
    /// status and result) and its map, one after another; restored, the stored trees replace the
    /// ones the template built, and the methods are bound again.
    /// </summary>
    public abstract class TemplateBase : IStorableContainer
    {
        public const string ActionSeparator = "^";

        protected TemplateBase()
        {
            Steps = new NTree<Step>(new Step { NoPage = true });
            Actions = new NTree<Action>(new ContainerAction());
            StepActionMap = new StepActionMap(() => Steps, () => Actions);
        }

        public NTree<Step> Steps { get; }

        public NTree<Action> Actions { get; }

        public StepActionMap StepActionMap { get; }

        public ConfigurationBase Configuration { get; protected set; }

        public IEngine Engine { get; set; }

        public TemplateMetadata TemplateMetadata { get; set; }

        public virtual string Caption => TemplateMetadata?.Caption;

        /// <summary>
        /// Every mapped operation has succeeded.
        /// </summary>
        public bool Completed => StepActionMap.Select(tuple => tuple.Item2.Data).OfType<OperationAction>().All(action => action.IsSuccessful);

        /// <summary>
        /// Binds the template's code to its actions; called again whenever the trees change.
        /// </summary>
        public abstract void SetMethods();

        /// <summary>
        /// Builds the template: done once, by TemplateMetadata.CreateTemplate.
        /// </summary>
        public virtual void Initialize()
        {
            SetMethods();
        }

        /// <summary>
        /// Called when the engine stops.
        /// </summary>
        public virtual void OnStop()
        {
        }

        public void SetMethod(string actionKey, OperationAction.MethodDelegate method)
        {
            GetOperation(actionKey).Method = method;
        }

        protected OperationAction GetOperation(string actionKey)
        {
            return Actions[actionKey].Data as OperationAction
                ?? throw new System.ArgumentException($"The action '{actionKey}' is not an operation.", nameof(actionKey));
        }

        public void StoreContainer(StringBuilder storage)
        {
            Configuration.StoreContainer(storage);
            Steps.StoreContainer(storage);
            Actions.StoreContainer(storage);
            StepActionMap.StoreContainer(storage);
        }

        public void RestoreContainer(StringReader reader)
        {
            Configuration.RestoreContainer(reader);
            Steps.RestoreContainer(reader);
            Actions.RestoreContainer(reader);
            StepActionMap.RestoreContainer(reader);
            SetMethods();
        }

        public void Default()
        {
            Configuration.Default();
        }

        public override string ToString() => Caption ?? GetType().Name;
    }
}
