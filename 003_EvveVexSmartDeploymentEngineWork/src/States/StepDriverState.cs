/*
 * Saved form of the step driver: the name keys of the selected and furthest steps, written and
 * read as named string items. IsNew marks a state that has nothing to restore.
 */
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using System.Text;

namespace EvveVex.SmartDeployment.Engine.Workflow.States
{
    public class StepDriverState : StorableContainer, IState<StepDriver, StepDriverState>
    {

        public string SelectedStep;

        public string LastReachedStep;

        public bool IsNew { get; internal set; }

        public StepDriverState ToState(StepDriver obj)
        {
            return new StepDriverState()
            {
                SelectedStep = obj.SelectedStep.NameKey,
                LastReachedStep = obj.LastReachedStep.NameKey
            };
        }

        public void FromState(StepDriver obj)
        {
            // A new state leaves the driver's markers unchanged; a saved one looks both keys up in
            // Steps.
            if (IsNew)
                return;
            obj.SelectedStep = obj.Steps[SelectedStep];
            obj.LastReachedStep = obj.Steps[this.LastReachedStep];
        }

        public override void Store(StringBuilder storage)
        {
            StorableItem.StoreString(storage, nameof(SelectedStep), this.SelectedStep);
            StorableItem.StoreString(storage, nameof(LastReachedStep), this.LastReachedStep);
        }

        public override bool Restore(string name, string value)
        {
            switch (name)
            {
                case nameof(SelectedStep): SelectedStep = StorableItem.RestoreString(value); break;
                case nameof(LastReachedStep): LastReachedStep = StorableItem.RestoreString(value); break;
                // An unknown name returns false, telling the caller that this container did not
                // take the item.
                default: return false;
            }

            return true;
        }
    }
}
