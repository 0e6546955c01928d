/*
 * Drives a one-template engine through a controller command and checks what the run leaves behind.
 * The template declares four steps, and only Prepare and Work trigger actions. Prepare's action
 * bumps a stored counter, and Work's calls a replaceable delegate, so each test swaps that
 * delegate to succeed, throw or block. Each test instance starts its own engine on a background
 * thread over a unique temporary file. Dispose exits the engine, disposes it and deletes that
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using EvveVex.SmartDeployment.Extensions.Controllers;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Extensions
{
    /// <summary>
    /// Configuration with one stored integer, so a test can see whether the Prepare action ran and
    /// how often.
    /// </summary>
    public class ControllerTestConfiguration : CloneableConfiguration<ControllerTestConfiguration>
    {
        public int Copies { get; set; }

        public override void Store(StringBuilder storage)
        {
            base.Store(storage);
            StoreValue(storage, nameof(Copies), Copies);
        }

        public override bool Restore(string name, string value)
        {
            // Names other than Copies are left to the base class to restore.
            if (name != nameof(Copies))
                return base.Restore(name, value);
            Copies = RestoreValue<int>(value);
            return true;
        }
    }

    /// <summary>
    /// A template whose second step waits on a host, as a deployment's actions do.
    /// </summary>
    public class ControllerTestTemplate : MetaConfigurationTemplate<ControllerTestConfiguration>
    {
        /// <summary>
        /// Three dot-terminated sections. The first lists the steps, with Prepare and Work flagged
        /// to trigger actions. The second lists the actions under each action step with their kind
        /// and title. The third pairs each step with its action. The titles are what a failed
        /// action reports as its caption.
        /// </summary>
        public const string TestMeta =
            "\tWelcome|Title=Welcome\n" +
            "\tPrepare|Title=Prepare|TriggersAction\n" +
            "\tWork|Title=Work|TriggersAction\n" +
            "\tDone|Title=Done\n" +
            ".\n" +
            "\tPrepare|Title=Prepare\n" +
            "\t\tCopy|Kind=Installation|Title=Copy the files\n" +
            "\tWork|Title=Work\n" +
            "\t\tWait|Kind=Installation|Title=Wait for the host\n" +
            ".\n" +
            "Prepare\n" +
            "\tPrepare(Copy)\n" +
            "Work\n" +
            "\tWork(Wait)\n";

        /// <summary>
        /// A public field so a test can replace it before running the command; the default lets
        /// Work succeed.
        /// </summary>
        public Func<OperationActionResult> Wait = () => OperationActionResult.Success;

        public override string[] Meta => new[] { TestMeta };

        public override void SetMethods()
        {
            // Keys join step and action names with a caret; these are the names that
            // ActionStarting reports and that the Actions index uses.
            SetMethod("Prepare^Copy", parent =>
            {
                // Counting here lets a test check that Prepare ran exactly once, even when Work
                // later fails or is aborted.
                Configuration.Copies++;
                return OperationActionResult.Done;
            });
            SetMethod("Work^Wait", parent => Wait());
        }
    }

    public class EngineControllerTests : IDisposable
    {
        /// <summary>
        /// The engine with its template loaded new and its file in the temporary folder.
        /// </summary>
        private class TestEngine : WinEngine
        {
            private readonly string _path;

            public TestEngine(TemplateDepot depot, string path) : base(depot)
            {
                _path = path;
            }

            public override void Start(string[] args)
            {
                // Builds a fresh state from the depot's only template instead of reading
                // arguments, points the engine at the test's file and mounts. It then runs the
                // engine loop on a background thread, so a stuck loop cannot keep the test process
                // alive.
                FromState(EngineState.GetNew(TemplateDepot.Templates[0]));
                FilePath = _path;
                Mount();
                new Thread(Run) { IsBackground = true }.Start();
            }
        }

        private class TestDepot : TemplateDepot
        {
            public override TemplateMetadata[] Templates { get; } = { new TemplateMetadata { Type = typeof(ControllerTestTemplate) } };

            public override TemplateMetadata SelectionTemplate => null;
        }

        /// <summary>
        /// Runs the test template's commands by their actions.
        /// </summary>
        private class TestController : TemplateControllerBase
        {
            public TestController(EngineController engineController) : base(engineController)
            {
            }

            /// <summary>
            /// Asks the controller to reach the Work step; the command walks through the earlier
            /// steps and runs their actions on the way.
            /// </summary>
            public Task<StepRunResult> Work() => RunCommandAsync(new[] { "Work" });
        }

        /// <summary>
        /// Unique per test instance and carrying the engine's file extension; the passing test
        /// expects the engine to have written it.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + FileNameController.Extension);
        private readonly EngineController _engineController;

        public EngineControllerTests()
        {
            _engineController = new EngineController(new TestEngine(new TestDepot(), _path));
            _engineController.Start();
        }

        public void Dispose()
        {
            _engineController.Exit();
            _engineController.Engine.Dispose();
            File.Delete(_path);
        }

        /// <summary>
        /// The cast holds because the depot lists only ControllerTestTemplate.
        /// </summary>
        private ControllerTestTemplate Template => (ControllerTestTemplate)_engineController.Engine.Template;

        [Fact]
        public async Task ACommandWalksToItsStepAndRunsTheStepsOnTheWay()
        {
            var controller = new TestController(_engineController);
            // Created before the command with a count of one, so one finished command reads as
            // 100.
            var progress = new TemplateProgressController(controller) { CommandCount = 1 };
            var started = new List<string>();
            // Subscribed before the command, so both actions' starts are recorded in the order
            // they ran.
            _engineController.ActionStarting += action => started.Add(action.NameKey);

            var result = await controller.Work().WaitAsync(TimeSpan.FromSeconds(30));

            Assert.False(result.IsFaulted);
            Assert.Equal(new[] { "Wait" }, result.Actions.Select(a => a.Name));
            Assert.Equal(new[] { "Prepare^Copy", "Work^Wait" }, started);
            Assert.Equal(1, Template.Configuration.Copies);
            Assert.Equal("Done", _engineController.Engine.StepDriver.SelectedStep.NameKey);
            Assert.True(controller.TemplateCompleted);
            Assert.Equal(100, progress.Progress);
            Assert.True(File.Exists(_path));
        }

        [Fact]
        public async Task AFailedActionFaultsTheResultWithItsDetails()
        {
            // The thrown message becomes the failed action's details text, and the selected step
            // stays on Work.
            Template.Wait = () => throw new InvalidOperationException("The host 127.0.0.1 does not answer");

            var result = await new TestController(_engineController).Work().WaitAsync(TimeSpan.FromSeconds(30));

            Assert.True(result.IsFaulted);
            var failed = result.Actions.Single(a => a.Result == OperationActionResult.Failed);
            Assert.Equal("Wait for the host", failed.Caption);
            Assert.Equal("The host 127.0.0.1 does not answer", failed.Details.Text);
            Assert.Equal("Work", _engineController.Engine.StepDriver.SelectedStep.NameKey);
            Assert.False(_engineController.IsStepRunning);
        }

        [Fact]
        public async Task AStopWhileAnActionRunsEndsTheStep()
        {
            using (var waiting = new ManualResetEventSlim())
            {
                Template.Wait = () =>
                {
                    waiting.Set();
                    // Blocks the action thread for good after signalling, so only
                    // AbortActionThreads can end it.
                    Thread.Sleep(Timeout.Infinite);
                    return OperationActionResult.Success;
                };

                var run = new TestController(_engineController).Work();
                // Waits until the action is really running, so that the abort hits a running step.
                Assert.True(waiting.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(_engineController.IsStepRunning);

                _engineController.Engine.AbortActionThreads();

                var result = await run.WaitAsync(TimeSpan.FromSeconds(30));
                Assert.False(_engineController.IsStepRunning);
                Assert.True(result.IsFaulted);
                Assert.True(((OperationAction)Template.Actions["Work^Wait"].Data).IsBad);
                // Prepare's counter stays at one: the abort faults Work and Prepare does not run
                // again.
                Assert.Equal(1, Template.Configuration.Copies);
            }
        }
    }
}
