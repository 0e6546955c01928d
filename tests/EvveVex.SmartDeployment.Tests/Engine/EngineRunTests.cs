/*
 * Runs the engine end to end on small test templates: moving through steps, running their mapped
 * actions, storing state at a reboot and resuming it in a new engine from the same file. Each test
 * builds an engine through NewEngine, which starts a new state for the depot's first template and
 * mounts it. Each test drives steps through RunSelectedStep, which blocks until a steps block
 * completes or an action block asks for a reboot. Several tests set static members of
 * EngineTestTemplate and LayoutTestTemplate first, because those statics are shared by every
 * engine and template instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.ActionGroups;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Engine
{
    public class EngineRunTests : IDisposable
    {
        /// <summary>
        /// The engine with its file where the program's load would put it.
        /// </summary>
        private class TestEngine : WinEngine
        {
            public TestEngine(TemplateDepot depot, string filePath) : base(depot)
            {
                // Store writes to FilePath, so pointing it at the test's temp file lets a second
                // engine load the same state.
                FilePath = filePath;
            }
        }

        /// <summary>
        /// The test template with steps and a map of a test's own, on the same actions.
        /// </summary>
        public class LayoutTestTemplate : EngineTestTemplate
        {
            /// <summary>
            /// Static so a test can set the layout before NewEngine creates the template; each
            /// layout test sets both fields first.
            /// </summary>
            public static string StepsMeta;

            public static string MapMeta;

            /// <summary>
            /// The three meta sections are separated by ".\n". Index 1 of TestMeta's split is the
            /// action tree, so the steps and the map change while the actions stay the same.
            /// StepsMeta ends in "\n", so the joined text gets a "." line of its own.
            /// </summary>
            public override string[] Meta => new[] { StepsMeta + ".\n" + TestMeta.Split(".\n")[1] + ".\n" + MapMeta };
        }

        private class LayoutTestDepot : TemplateDepot
        {
            public override TemplateMetadata[] Templates { get; } = { new TemplateMetadata { Type = typeof(LayoutTestTemplate), Title = "Layout test" } };

            public override TemplateMetadata SelectionTemplate => null;
        }

        private readonly EngineTestDepot _depot = new EngineTestDepot();
        private readonly LayoutTestDepot _layoutDepot = new LayoutTestDepot();
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own file, and
        /// Dispose deletes it.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + FileNameController.Extension);

        public void Dispose() => File.Delete(_path);

        private TestEngine NewEngine(TemplateDepot depot = null)
        {
            depot = depot ?? _depot;
            var engine = new TestEngine(depot, _path);
            // The state must be set before Mount, which sets up the step and action drivers for
            // that template.
            engine.FromState(EngineState.GetNew(depot.Templates[0]));
            engine.Mount();
            return engine;
        }

        /// <summary>
        /// Runs the selected step and waits until its block has completed, or has asked for a reboot.
        /// </summary>
        private static void RunSelectedStep(EngineBase engine)
        {
            using (var done = new ManualResetEventSlim())
            {
                // A run that asks for a reboot ends without a completed steps block, so a second
                // handler also signals on a reboot request.
                StepActionDriver.StepsBlockCompletedDelegate completed = (steps, result, e) => done.Set();
                ActionDriver.ActionBlockCompletedDelegate rebooting = (result, e) => { if (result == ActionBlockRunResult.RebootRequested) done.Set(); };
                engine.StepActionDriver.OnStepsBlockCompleted += completed;
                engine.ActionDriver.OnActionBlockCompleted += rebooting;
                // Only a step that triggers actions can be run; this guards against waiting on a
                // step that has nothing to start.
                Assert.True(engine.StepActionDriver.IsActionTime);
                engine.StepActionDriver.RunActionsAsync();
                // The 20-second limit makes a hung run fail the test instead of blocking it
                // forever.
                Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
                // The handlers are removed before the event is disposed, so a later run cannot
                // signal a disposed event.
                engine.StepActionDriver.OnStepsBlockCompleted -= completed;
                engine.ActionDriver.OnActionBlockCompleted -= rebooting;
            }
        }

        [Fact]
        public void StepsRunTheirActionsAndResumeAfterAReboot()
        {
            // Both statics are reset because other tests leave Connect throwing or Reboots raised.
            EngineTestTemplate.Connect = parent => OperationActionResult.Success;
            EngineTestTemplate.Reboots = 0;
            var engine = NewEngine();
            var template = (EngineTestTemplate)engine.Template;
            Assert.Equal("Welcome", engine.StepDriver.SelectedStep.NameKey);
            Assert.Equal("127.0.0.1", template.Configuration.Host);

            // Next moves from Welcome to Check. Running Check's successful validation then moves
            // the wizard on to Install by itself.
            engine.StepDriver.Next();
            RunSelectedStep(engine);
            Assert.Equal("Install", engine.StepDriver.SelectedStep.NameKey);

            // The last action asks for a reboot: the engine stores its state and reboots.
            RunSelectedStep(engine);
            // At Install, Copy raised Copies to 1 and Reboot raised Reboots to 1, and its Reboot
            // answer is recorded as Rebooted.
            Assert.Equal(1, EngineTestTemplate.Reboots);
            Assert.Equal(OperationActionResult.Rebooted, ((OperationAction)template.Actions["Setup^Reboot"].Data).Result);
            engine.Store();

            var resumed = new TestEngine(_depot, _path);
            // A new engine on the same file stands for the program starting again after the
            // reboot.
            resumed.LoadAfterRebootSuspended(_path);
            var restored = (EngineTestTemplate)resumed.Template;
            Assert.Equal("Install", resumed.StepDriver.SelectedStep.NameKey);
            Assert.Equal("Install", resumed.StepDriver.LastReachedStep.NameKey);
            // Copies is 1, so configuration values written before the reboot come back with the
            // state.
            Assert.Equal(1, restored.Configuration.Copies);

            // Running Install again leaves Copies at 1 and Reboots at 1. Copy is not repeated, and
            // the reboot action runs its after-reboot method, which gives Success.
            RunSelectedStep(resumed);
            Assert.Equal(1, EngineTestTemplate.Reboots);
            Assert.Equal(1, restored.Configuration.Copies);
            Assert.Equal(OperationActionResult.Success, ((OperationAction)restored.Actions["Setup^Reboot"].Data).Result);
            Assert.Equal("Done", resumed.StepDriver.SelectedStep.NameKey);
            Assert.True(resumed.TemplateCompleted);
            // Install is done, so it can no longer be run.
            Assert.False(resumed.StepActionDriver.IsStepEnabled(resumed.StepDriver.Steps["Install"]));
        }

        /// <summary>
        /// An action mapped to a plain step runs with the next step that triggers actions, and
        /// after its reboot resumes there.
        /// </summary>
        [Fact]
        public void AnActionOfAPlainStepResumesAfterARebootAtTheStepThatRunsIt()
        {
            // Check and Install trigger actions, and Prepare is a plain step. Setup is mapped to
            // Prepare, so it runs with Install, the next trigger step.
            LayoutTestTemplate.StepsMeta = "\tWelcome|Title=Welcome\n\tCheck|Title=Check|TriggersAction\n\tPrepare|Title=Prepare\n\tInstall|Title=Install|TriggersAction\n\tDone|Title=Done\n";
            LayoutTestTemplate.MapMeta = "Check\n\tChecks(Connect)\nPrepare\n\tSetup(Copy Reboot)\n";
            EngineTestTemplate.Connect = parent => OperationActionResult.Success;
            var engine = NewEngine(_layoutDepot);
            engine.StepDriver.Next();
            RunSelectedStep(engine);
            // After Check runs, one more Next is needed to reach Install.
            engine.StepDriver.Next();
            Assert.Equal("Install", engine.StepDriver.SelectedStep.NameKey);

            RunSelectedStep(engine);
            Assert.Equal(OperationActionResult.Rebooted, ((OperationAction)engine.Template.Actions["Setup^Reboot"].Data).Result);
            engine.Store();

            var resumed = new TestEngine(_layoutDepot, _path);
            resumed.LoadAfterRebootSuspended(_path);
            Assert.Equal("Install", resumed.StepDriver.SelectedStep.NameKey);
            RunSelectedStep(resumed);
            Assert.Equal("Done", resumed.StepDriver.SelectedStep.NameKey);
        }

        /// <summary>
        /// A step of deferred execution with no step before it that triggers actions has nothing
        /// to run: it completes and the wizard moves on.
        /// </summary>
        [Fact]
        public void ADeferredStepWithNothingDeferredBeforeItMovesOn()
        {
            // Start triggers deferred execution and the map is empty, so no step before Start has
            // any actions to hand it.
            LayoutTestTemplate.StepsMeta = "\tWelcome|Title=Welcome\n\tStart|Title=Start|TriggersAction|TriggersDeferredExecution\n\tDone|Title=Done\n";
            LayoutTestTemplate.MapMeta = "";
            var engine = NewEngine(_layoutDepot);
            engine.StepDriver.Next();

            RunSelectedStep(engine);
            // The run has completed rather than stalling, and the wizard moved past Start.
            Assert.False(engine.StepActionDriver.IsStepRunning);
            Assert.Equal("Done", engine.StepDriver.SelectedStep.NameKey);
        }

        [Fact]
        public void AFailedValidationKeepsTheStepUntilItPasses()
        {
            // The exception stands for a failing validation; its message becomes the action's
            // Details.
            EngineTestTemplate.Connect = parent => throw new InvalidOperationException("host unreachable");
            var engine = NewEngine();
            var connect = (OperationAction)engine.Template.Actions["Checks^Connect"].Data;
            engine.StepDriver.Next();

            RunSelectedStep(engine);
            Assert.Equal("Check", engine.StepDriver.SelectedStep.NameKey);
            Assert.True(connect.IsBad);
            Assert.Equal("host unreachable", connect.Details);
            // Ignoring the failed validation is refused, so the wizard cannot move on past it.
            Assert.False(engine.ActionDriver.IgnoreAction(engine.Template.Actions["Checks^Connect"]).Result);

            // Once the check passes, the same step can be run again without moving back.
            EngineTestTemplate.Connect = parent => OperationActionResult.Passed;
            RunSelectedStep(engine);
            Assert.True(connect.IsSuccessful);
            Assert.Equal("Install", engine.StepDriver.SelectedStep.NameKey);
        }

        [Fact]
        public void ChecksConfirmTheWorkOfTheMethod()
        {
            var engine = NewEngine();
            var template = (EngineTestTemplate)engine.Template;
            var actions = template.StepActionMap.GetActions(template.Steps["Install"]);
            var runs = 0;
            // The method counts its calls. The check reports a failed prerequisite, so the action
            // fails even though the method succeeded.
            template.SetMethodWithCheck("Setup^Copy", parent => { runs++; return OperationActionResult.Success; }, parent => OperationActionResult.PrerequisiteFailure);

            // The check runs after the method; a bad check fails the action, and an installation
            // group stops at the first action that fails.
            var group = ActionGroup.FindGroups(engine.ActionDriver, actions).Single();
            // The group fails at Copy, so Reboot, the next action, is never started.
            Assert.Equal(ActionGroupRunResult.Failed, group.Run(new ActionResultArguments()));
            Assert.Equal(1, runs);
            Assert.Equal(OperationActionStatus.NotStarted, ((OperationAction)actions[1].Data).Status);

            // A Skip from the check leaves the method's own result in place, so Do returns
            // Success.
            template.SetMethodWithCheck("Setup^Copy", parent => { runs++; return OperationActionResult.Success; }, parent => OperationActionResult.Skip);
            var copy = (OperationAction)actions[0].Data;
            Assert.Equal(OperationActionResult.Success, copy.Do(new ActionResultArguments()));
            Assert.Equal(2, runs);

            var e = new ActionResultArguments();
            // With Copy passing, the group reaches Reboot, which asks for a reboot and is left
            // InProgress.
            Assert.Equal(ActionGroupRunResult.RebootRequested, group.Run(e));
            Assert.Equal(OperationActionStatus.InProgress, ((OperationAction)actions[1].Data).Status);
        }
    }
}
