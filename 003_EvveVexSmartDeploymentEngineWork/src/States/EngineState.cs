/*
 * Snapshot of an engine: its template plus the step driver's markers. It is saved as the template
 * descriptor followed by both parts in order. GetSaved reads a file back in that same order, using
 * the descriptor to pick the template from the depot. GetNew builds a defaulted state marked new,
 * so the driver keeps its own selection.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Choices;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Workflow.States
{
    public class EngineState : StorableCollection, IState<EngineBase, EngineState>
    {
        public TemplateBase Template { get; private set; }
        public StepDriverState StepDriverState { get; private set; }

        /// <summary>
        /// Built fresh on each read from the current properties, so both must be assigned before
        /// storing or restoring.
        /// </summary>
        public override List<IStorableContainer> Collection =>
            new List<IStorableContainer>()
            {
                Template,
                StepDriverState
            };

        public EngineState ToState(EngineBase obj)
        {
            return new EngineState()
            {
                Template = obj.Template,
                StepDriverState = obj.StepDriver.ToState()
            };
        }

        public void FromState(EngineBase obj)
        {
            obj.Template = this.Template;
            obj.Template.Engine = obj;
            obj.StepDriver.FromState(this.StepDriverState);
        }

        public override void StoreContainer(StringBuilder storage)
        {
            Template.TemplateMetadata.Descriptor.StoreContainer(storage);
            base.StoreContainer(storage);
        }

        public static EngineState GetSaved(TemplateDepot depot, StringReader reader)
        {
            var descriptor = new TemplateMetadataDescriptor();
            descriptor.RestoreContainer(reader);
            var tm = depot.FromDescriptor(descriptor);
            var state = new EngineState()
            {
                Template = tm.CreateTemplate(),
            };
            // Assigned before RestoreContainer because the collection picks up only parts that are
            // already set. IsNew false makes FromState look up the saved step keys.
            state.StepDriverState = new StepDriverState()
            {
                IsNew = false
            };
            state.RestoreContainer(reader);
            return state;
        }

        public static EngineState GetNew(TemplateMetadata meta)
        {
            var state = new EngineState() { Template = meta.CreateTemplate() };
            state.StepDriverState = new StepDriverState()
            {
                IsNew = true
            };
            // Default fills in the template's values, since no file is read.
            state.Default();
            return state;
        }

        public static EngineState GetNew(TemplateMetadata meta, TemplateChoices choices)
        {
            var state = GetNew(meta);
            // Attaches the list of choices to the new template's configuration; load uses this for
            // the selection template.
            state.Template.Configuration.TemplateChoices = choices;
            return state;
        }
    }
}
