/*
 * Gives the Back and Next button states, and whether a step is running, as cached values; each
 * raises its own event only when it changes. The values are read from StepActionDriver. The cache
 * is refreshed whenever the selected step changes or a step starts or completes. The engine resets
 * it on a full mount and refreshes it on a partial one.
 */
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;

namespace EvveVex.SmartDeployment.Engine.Workflow.Sinks
{
    public class MainSink : SinkBase
    {
        public readonly SinkableProperty<bool> IsBackButtonEnabled;
        public readonly SinkableProperty<bool> IsNextButtonEnabled;
        public readonly SinkableProperty<bool> IsStepRunning;

        public StepDriver StepDriver => Engine.StepDriver;
        public ActionDriver ActionDriver => Engine.ActionDriver;
        public StepActionDriver StepActionDriver => Engine.StepActionDriver;

        public void Reset()
        {
            IsBackButtonEnabled.Reset();
            IsNextButtonEnabled.Reset();
            IsStepRunning.Reset();
        }

        public void Update()
        {
            // Next is refreshed before Back, so when both change, OnNextButtonStateChanged is
            // raised first.
            IsNextButtonEnabled.Update();
            IsBackButtonEnabled.Update();
            IsStepRunning.Update();
        }

        public MainSink(EngineBase engine) : base(engine)
        {
            // Each property pairs a getter with the event it raises, and Invoke passes this sink
            // as the sender.
            IsBackButtonEnabled = new SinkableProperty<bool>(() => StepActionDriver.IsBackEnabled, () => Invoke(OnBackButtonStateChanged));
            IsNextButtonEnabled = new SinkableProperty<bool>(() => StepActionDriver.IsNextEnabled, () => Invoke(OnNextButtonStateChanged));
            IsStepRunning = new SinkableProperty<bool>(() => StepActionDriver.IsStepRunning, () => Invoke(OnStepStateChanged));

            StepDriver.OnSelectedStepChanged += StepDriver_OnSelectedStepChanged;

            StepActionDriver.OnStepStarted += StepActionDriver_OnStepStarted;
            StepActionDriver.OnStepCompleted += StepActionDriver_OnStepCompleted;
        }

        private void StepDriver_OnSelectedStepChanged(NTree<Step> previousStep)
        {
            Update();
        }

        private void StepActionDriver_OnStepCompleted(NTree<Step> step, ActionBlockRunResult result, ActionResultArguments e)
        {
            Update();
        }

        private void StepActionDriver_OnStepStarted(NTree<Step> step)
        {
            Update();
        }

        public event SinkablePropertyDelegate OnBackButtonStateChanged;
        public event SinkablePropertyDelegate OnNextButtonStateChanged;
        public event SinkablePropertyDelegate OnStepStateChanged;
    }
}
