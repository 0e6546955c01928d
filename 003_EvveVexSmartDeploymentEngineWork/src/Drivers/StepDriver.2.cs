/*
 * Tracks which template step is selected and the furthest step reached, and decides which steps
 * may be navigated to. Every change to SelectedStep flows through its setter. The setter advances
 * LastReachedStep as a high-water mark, raises OnSelectedStepChanged with the previous step and
 * logs the step and any changed configuration. Only steps without NoPage are selectable.
 */
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using EvveVex.SmartDeployment.Engine.Common.Collections;

namespace EvveVex.SmartDeployment.Engine.Workflow.Drivers
{
	public class StepDriver : DriverBase<StepDriver, StepDriverState>
	{
		public delegate void StepChangedDelegate(NTree<Step> oldStep);
		public event StepChangedDelegate OnSelectedStepChanged;

		void fireSelectedStepChanged(NTree<Step> oldStep)
		{
			FireEvent(this.OnSelectedStepChanged, oldStep);
		}

        private volatile NTree<Step> _selectedStep;

        /// <summary>
        /// Last configuration string seen, so identical configuration is not logged again on each
        /// step change.
        /// </summary>
        private string _prevConfigurationData;

        public NTree<Step> SelectedStep
        {
            get => _selectedStep;
            // Does nothing when the value is unchanged, so no event or log entry is produced for
            // re-selecting the same step.
            internal set
            {
                if (_selectedStep != value)
                {
                    var oldStep = _selectedStep;
                    _selectedStep = value;
                    if(LastReachedStep != null)
                    {
                        // Uses NTree's ordering operators, so moving back leaves LastReachedStep
                        // where it was.
                        if (_selectedStep > LastReachedStep)
                            LastReachedStep = _selectedStep;
                    } 
                    else
                    {
                        LastReachedStep = _selectedStep;
                    }
                    fireSelectedStepChanged(oldStep);
                    Log.Write(string.Format("Step changed: {0}", _selectedStep));
                    LogConfiguration();
                }
            }
        }

        private void LogConfiguration()
        {
            var configurationData = Engine.Template.Configuration.GetString();
            if(_prevConfigurationData != configurationData)
            {
                // An empty configuration is still remembered but not written to the log.
                if(!string.IsNullOrEmpty(configurationData))
                    Log.Write("Configuration: " + configurationData);
                _prevConfigurationData = configurationData;
            }
        }

        public NTree<Step> LastReachedStep { get; internal set; }

        protected override void AfterUnmount(bool isFull)
        {
            if (isFull)
            {
                // Writes the fields directly, bypassing the setter, so a full unmount raises no
                // step-changed event.
                _selectedStep = null;
                LastReachedStep = null;
            }
        }

        protected override void BeforeMount(bool isFull)
        {
            // Only on a full mount with no selection; assigning through the property also
            // initialises LastReachedStep.
            if (isFull && SelectedStep == null)
            {
                SelectedStep = Steps.First(IsSelectable);
            }
        }

        public NTree<Step> Steps => Engine.Template.Steps;

		public List<NTree<Step>> SelectableStepsList => Steps.AllNodes.Where(step => IsSelectable(step)).ToList();

        internal bool IsSelectable(NTree<Step> step) => !step.Data.NoPage;

        public StepDriver(EngineBase engine) : base(engine)
        {
        }
        
		public NTree<Step> NextSelectableStep(NTree<Step> step)
		{
			return this.Steps.Next(step, IsSelectable);
		}

		public NTree<Step> PreviousSelectableStep(NTree<Step> step)
		{
			return this.Steps.Previous(step, IsSelectable);
		}

		public void Next()
		{
			SelectedStep = NextSelectableStep(SelectedStep);
		}

		public void Back()
		{
			SelectedStep = PreviousSelectableStep(SelectedStep);
		}
		/// <summary>
		/// A step can be chosen only if it has a page and lies no further than the furthest step
		/// already reached.
		/// </summary>
		public bool CanSelectStep(NTree<Step> step)
		{
			return IsSelectable(step) && (step <= LastReachedStep);
		}

		public bool TrySelectStep(NTree<Step> step)
		{
            bool success = CanSelectStep(step);

            if (success)
            {
                SelectedStep = step;
            }

            return success;
        }

		public bool IsStepReachable(NTree<Step> step)
		{
			return step <= LastReachedStep;
		}

		internal bool IsLast
		{
			get
			{
				return SelectedStep == Steps.Last(IsSelectable);
			}
		}

		internal bool IsFirst
		{
			get
			{
                return SelectedStep == Steps.First(IsSelectable);
			}
		}
	}
}
