using System;
using System.IO;
using System.Linq;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Templates
{
    /// <summary>
    /// A template run through WinEngine, from a depot that the test declares (as a caller of the
    /// library would for a template that no depot of the project lists).
    /// </summary>
    public sealed class TemplateRun : IDisposable
    {
        /// <summary>The test collection of the template runs: they share the estate with every other test of it, so they run one at a time.</summary>
        public const string Collection = EvveVex.SmartDeployment.Tests.ClusterStorage.EstateCollection.Name;

        private sealed class RunEngine : WinEngine
        {
            public RunEngine(TemplateDepot depot, string filePath) : base(depot)
            {
                FilePath = filePath;
            }
        }

        private sealed class RunDepot : TemplateDepot
        {
            public RunDepot(Type type)
            {
                Templates = new[] { new TemplateMetadata { Type = type, Title = type.Name } };
            }

            public override TemplateMetadata[] Templates { get; }

            public override TemplateMetadata SelectionTemplate => null;
        }

        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + FileNameController.Extension);

        public TemplateRun(Type templateType)
        {
            var depot = new RunDepot(templateType);
            Engine = new RunEngine(depot, _path);
            Engine.FromState(EngineState.GetNew(depot.Templates[0]));
            Engine.Mount();
        }

        public EngineBase Engine { get; }

        public MetaTemplate Template => (MetaTemplate)Engine.Template;

        public string SelectedStep => Engine.StepDriver.SelectedStep.NameKey;

        public void Dispose()
        {
            File.Delete(_path);
        }

        /// <summary>
        /// Goes forward to the step <paramref name="stepKey"/>, running the steps on the way that
        /// trigger actions (each must succeed), then runs that step and gives its block's result.
        /// </summary>
        public ActionBlockRunResult RunTo(string stepKey)
        {
            while (SelectedStep != stepKey)
            {
                if (Engine.StepActionDriver.IsActionTime)
                    Assert.True(RunSelectedStep() == ActionBlockRunResult.Success, $"The step {SelectedStep} failed: {Failures()}");
                else
                    Engine.StepDriver.Next();
            }
            return RunSelectedStep();
        }

        /// <summary>
        /// Runs the selected step and waits until its block has completed.
        /// </summary>
        public ActionBlockRunResult RunSelectedStep()
        {
            var result = ActionBlockRunResult.Failed;
            using (var done = new ManualResetEventSlim())
            {
                StepActionDriver.StepsBlockCompletedDelegate completed = (steps, r, e) => { result = r; done.Set(); };
                Engine.StepActionDriver.OnStepsBlockCompleted += completed;
                try
                {
                    Assert.True(Engine.StepActionDriver.IsActionTime);
                    Engine.StepActionDriver.RunActionsAsync();
                    Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "The step did not complete in time.");
                }
                finally
                {
                    Engine.StepActionDriver.OnStepsBlockCompleted -= completed;
                }
            }
            return result;
        }

        /// <summary>The failed actions with their details, one a line.</summary>
        public string Failures()
        {
            return string.Join("\n", Template.Actions.AllNodes
                .Where(a => a.Data is OperationAction operation && operation.IsBad)
                .Select(a => $"{a.NameKey}: {((OperationAction)a.Data).Details?.Text}"));
        }

        /// <summary>Goes to the step and runs it as RunTo does; it must succeed.</summary>
        public void Complete(string stepKey)
        {
            var result = RunTo(stepKey);
            Assert.True(result == ActionBlockRunResult.Success, $"The step {stepKey} failed: {Failures()}");
        }

        /// <summary>The operation action of that key.</summary>
        public OperationAction Action(string key) => (OperationAction)Template.Actions[key].Data;

        /// <summary>
        /// The keys of the operation actions the template has no method for, and of those no step
        /// runs: a meta action that nothing binds. (A bound key missing from the meta fails the
        /// binding itself.)
        /// </summary>
        public static string[] UnboundOrUnmapped(MetaTemplate template)
        {
            return template.Actions.AllNodes
                .Where(a => a.Data is OperationAction)
                .Where(a => ((OperationAction)a.Data).Method == null || !template.StepActionMap.GetSteps(a).Any())
                .Select(a => a.NameKey)
                .ToArray();
        }
    }
}
