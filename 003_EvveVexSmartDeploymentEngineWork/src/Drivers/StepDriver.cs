/*
 * Tracks which step of the template's step tree is selected and the furthest step reached so far,
 * and moves the selection backward or forward over enabled steps only, raising
 * OnSelectedStepChanged with the previous step after each move. Both markers are saved as step
 * name keys and restored by looking those keys up in Steps. The engine's main loop calls Back and
 * Next after its own enable checks.
 */
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using System.Linq;

namespace EvveVex.SmartDeployment.Engine.Workflow.Drivers
{
    public class StepDriver : SubDriverBase
    {
        public NTree<Step> RootStep
        {
            get => Engine.Template.RootStep;
            set
            {
                // The selection and the furthest step are captured before the tree is swapped and
                // written back afterwards, so they keep pointing at the same nodes as before.
                var prevSelect = SelectedStep;
                var prevReached = LastReachedStep;
                if (Engine.Template != null)
                    Engine.Template.RootStep = value;
                SelectedStep = prevSelect;
                LastReachedStep = prevReached;
            }
        }

        public NTree<Step> SelectedStep { get; internal set; }

        public NTree<Step> LastReachedStep { get; internal set; }

        public StepDriver(EngineBase engine) : base(engine)
        {
        }

        public void Back()
        {
            // Does nothing, and raises no event, when no enabled step lies before the selection.
            // Example: indices 0 to 4, selected 3, step 2 disabled: Back selects step 1, the last
            // match in Steps.
            if (!Steps.Where(s => s.IsEnabled && s.Index < SelectedStep.Index).Any())
                return;

            using (new PauseTimer(Timer))
            {
                var prevStep = this.SelectedStep;
                this.SelectedStep = Steps.Last(s => s.IsEnabled && s.Index < this.SelectedStep.Index);
                Invoke(OnSelectedStepChanged, prevStep);
            }
        }

        internal void Back(object o)
        {
            Back();
        }

        public void Next()
        {
            if (!Steps.Where(s => s.IsEnabled && s.Index > SelectedStep.Index).Any())
                return;

            using (new PauseTimer(Timer))
            {
                var prevStep = this.SelectedStep;
                this.SelectedStep = Steps.First(s => s.IsEnabled && s.Index > this.SelectedStep.Index);
                // The furthest step only grows. Example: furthest 3, Back to 1, then Next to 2
                // leaves the furthest step at 3.
                if (this.SelectedStep.Index > this.LastReachedStep.Index)
                {
                    this.LastReachedStep = this.SelectedStep;
                }
                Invoke(OnSelectedStepChanged, prevStep);
            }
        }

        internal void Next(object o)
        {
            Next();
        }

        public override StepDriverState ToState()
        {
            return new StepDriverState()
            {
                SelectedStep = this.SelectedStep.NameKey,
                LastReachedStep = this.LastReachedStep.NameKey
            };
        }

        public override void FromState(StepDriverState state)
        {
            // A new state carries no saved keys, so the driver keeps its current markers.
            if (state.IsNew) return;

            this.SelectedStep = this.Steps[state.SelectedStep];
            this.LastReachedStep = this.Steps[state.LastReachedStep];
        }

        #region Sinking support

        public event StepChangedDelegate OnHoverStepChanged;

        public delegate void StepChangedDelegate(NTree<Step> previousStep);

        public event StepChangedDelegate OnSelectedStepChanged;

        #endregion Sinking support
    }
}
