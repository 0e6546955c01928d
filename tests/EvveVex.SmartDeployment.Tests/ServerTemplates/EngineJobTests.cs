/*
 * Each test gets a fresh temporary folder for the installer package. The program's default
 * template file is deleted before and after each test, so every start sees no saved template.
 * WaitUntil polls engine state that changes on the engine's own loop, and Next builds on it; Exit
 * waits on the engine's exit event. The test walks the selection to the console template and exits
 * the loop. It then runs the console template's first steps through DepotRun and stores the
 * template. Finally, a second engine must reopen it at the same step with the same settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Stubs.Estate;
using EvveVex.SmartDeployment.Templates.Console;
using EvveVex.SmartDeployment.Templates.Depot;
using EvveVex.SmartDeployment.Templates.Selection;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.ServerTemplates
{
    /// <summary>
    /// The engine's job with the program's depot: WinEngine started as the program starts it
    /// offers MainTemplateDepot's templates through the selection template, loads the one chosen,
    /// runs its steps, stores it to the program's file and opens it again from there.
    /// </summary>
    [Collection("Estate")]
    public class EngineJobTests : IDisposable
    {
        /// <summary>
        /// One credential serves both to create the estate machine and to connect to it from the
        /// console template, so the two must match.
        /// </summary>
        private static readonly NetworkCredential Admin = new NetworkCredential("administrator", "Admin-Password1");

        /// <summary>
        /// A new GUID per test instance keeps the folders of separate runs apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evvevex-job-" + Guid.NewGuid().ToString("N"));

        public EngineJobTests()
        {
            Directory.CreateDirectory(_folder);
            // With the default file gone, the selection starts with no saved choice.
            File.Delete(FileNameController.GetDefaultPath());
        }

        public void Dispose()
        {
            // Removes the file that the run stored, so a later start does not find it.
            File.Delete(FileNameController.GetDefaultPath());
            Directory.Delete(_folder, true);
        }

        private static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 20 ms for up to 30 seconds, then throws a TimeoutException carrying the
            // given text.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException(what);
                Thread.Sleep(20);
            }
        }

        /// <summary>Presses Next in the engine's loop and waits until the wizard is on the step.</summary>
        private static void Next(EngineBase engine, string expectedStep)
        {
            engine.Next();
            // Waiting for the step's actions to stop running as well as for its name keeps the
            // next assertion from reading a step that is still busy.
            WaitUntil(() => !engine.StepActionDriver.IsStepRunning && engine.StepDriver.SelectedStep?.NameKey == expectedStep, "The wizard did not reach " + expectedStep + ".");
        }

        private static void Exit(EngineBase engine)
        {
            using (var exited = new ManualResetEventSlim())
            {
                // The handler is attached before the request, so an exit that comes at once is not
                // missed.
                engine.OnEngineExited += exited.Set;
                engine.RequestExit();
                Assert.True(exited.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void TheSelectionOffersTheTemplatesAndTheChosenOneRunsIsStoredAndOpensAgain()
        {
            var estate = Estate.Reset();
            var host = estate.AddMachine("console-job", Admin);
            host.ProductType = ProductType.Workstation;
            host.OperatingSystemSku = 48;
            // 100L << 30 is a 100 GiB boot disk; its C partition reports 50 GiB free.
            var disk = new EstateDisk { Number = 0, Size = 100L << 30, IsBoot = true };
            disk.Partitions.Add(new EstatePartition { Number = 1, DriveLetter = 'C', Size = 100L << 30, FreeSpace = 50L << 30 });
            host.Disks.Add(disk);
            // A real package file is needed, because the console template reads the installer's
            // properties from it.
            var installer = DepotRun.WriteMsiTo(Path.Combine(_folder, "EvveVexStorageServer.msi"), new Dictionary<string, string>
            {
                ["ProductName"] = "EvveVex Storage Server",
                ["ProductVersion"] = "15.0.900.0",
                ["Manufacturer"] = "EvveVex",
                ["UpgradeCode"] = "{3D3B5A5E-6B0A-4E5B-9C77-0B8C2A1D4E10}"
            });
            var depot = new MainTemplateDepot();

            var engine = new WinEngine(depot);
            // Started with no arguments, the engine opens the selection template.
            engine.Start(new string[0]);
            try
            {
                // The selection template offers every template of the depot.
                Assert.True(engine.IsSelectionTemplate);
                var selection = (SelectionTemplate)engine.Template;
                // The new choices match the depot's templates one for one and in the same order.
                Assert.Equal(depot.Templates.Select(metadata => metadata.Id), selection.Configuration.TemplateChoices.New.Select(choice => choice.TemplateMetadata.Id));
                Assert.Empty(selection.Configuration.TemplateChoices.Saved);
                Assert.Equal("Welcome", engine.StepDriver.SelectedStep.NameKey);

                // Welcome runs its actions (the depot's templates filtered, no saved one opened).
                Next(engine, "Product");
                // Welcome's actions ran, and opening a saved template was skipped because none is
                // chosen.
                Assert.Equal(OperationActionResult.NotSelected, ((OperationAction)selection.Actions["OpenSavedTemplate"].Data).Result);
                Next(engine, "Category");
                Next(engine, "Template");

                // The choice loads the console template.
                selection.Configuration.ProductId = "Standard";
                selection.Configuration.CategoryId = "Console";
                selection.Configuration.TemplateId = depot.Templates.Single(metadata => metadata.Type == typeof(ConsoleTemplate)).Id;
                engine.Next();
                // Loading happens on the engine's loop, so the test waits for the template's type
                // to change.
                WaitUntil(() => engine.Template is ConsoleTemplate, "The chosen template was not loaded.");
                Assert.False(engine.IsSelectionTemplate);
                Assert.Equal(FileNameController.GetDefaultPath(), engine.FilePath);
                // The product chosen in the selection is carried into the console template's
                // configuration.
                Assert.Equal("Standard", ((ConsoleTemplate)engine.Template).Configuration.ProductType);
            }
            finally
            {
                // Exiting in finally stops the engine's loop even when an assertion fails.
                Exit(engine);
            }

            // Its steps advance and its first action block runs; each action stores the template.
            var console = (ConsoleTemplate)engine.Template;
            console.Configuration.InstallerPath = installer;
            console.Configuration.ConsoleHosts = new List<StorableConsoleHostData> { new StorableConsoleHostData { Host = "console-job", Credential = Admin } };
            // DepotRun wraps the engine without owning a folder, so its Dispose leaves the default
            // file in place.
            var run = new DepotRun(engine);
            // RunToEnd stops after the Host step's actions succeed, which leaves the driver on the
            // next step, Installer.
            Assert.Equal(ActionBlockRunResult.Success, run.RunToEnd("Host"));
            Assert.Equal("Installer", engine.StepDriver.SelectedStep.NameKey);
            Assert.True(File.Exists(FileNameController.GetDefaultPath()));
            // The program's loop stores the template again before it acts on the next button.
            engine.Store();

            // Started again, the program finds the stored template and opens it from the selection.
            var again = new WinEngine(new MainTemplateDepot());
            again.Start(new string[0]);
            try
            {
                var selection = (SelectionTemplate)again.Template;
                Assert.Single(selection.Configuration.TemplateChoices.Saved);
                // Choosing the single saved template makes Next open it instead of a new one.
                selection.Configuration.OpenSavedTemplate = true;
                again.Next();
                WaitUntil(() => again.Template is ConsoleTemplate, "The stored template was not opened.");
                var opened = (ConsoleTemplate)again.Template;
                Assert.Equal("console-job", opened.Configuration.ConsoleHosts.Single().Host);
                Assert.Equal(installer, opened.Configuration.InstallerPath);
                // The stored result of Host^Connection comes back as Success, so results are kept
                // in the file along with the settings.
                Assert.Equal(OperationActionResult.Success, ((OperationAction)opened.Actions["Host^Connection"].Data).Result);
                // The reopened template resumes on the step where the first run stopped.
                WaitUntil(() => again.StepDriver.SelectedStep?.NameKey == "Installer", "The stored template did not open at its step.");
            }
            finally
            {
                Exit(again);
            }
            // The test expects the machine to have no products, since the run stopped after the
            // Host step.
            Assert.Empty(host.Products);
        }
    }
}
