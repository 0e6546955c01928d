using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace EvveVex.SmartDeployment.Tests.ServerTemplates
{
    /// <summary>
    /// A template of a depot run through WinEngine as the program runs it, its state stored to a
    /// file of its own: each step is selected in turn and the steps that start actions run them.
    /// </summary>
    public sealed class DepotRun : IDisposable
    {
        private class RunEngine : WinEngine
        {
            public RunEngine(TemplateDepot depot, string filePath) : base(depot)
            {
                FilePath = filePath;
            }
        }

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evvevex-run-" + Guid.NewGuid().ToString("N"));

        public DepotRun(TemplateDepot depot, Type templateType)
        {
            Directory.CreateDirectory(_folder);
            FilePath = Path.Combine(_folder, "template" + FileNameController.Extension);
            Engine = new RunEngine(depot, FilePath);
            Engine.FromState(EngineState.GetNew(depot.Templates.Single(metadata => metadata.Type == templateType)));
            Engine.Mount();
        }

        /// <summary>
        /// The template that <paramref name="before"/> stored, loaded from its file as the program
        /// loads it after a reboot (the run then owns the file's folder).
        /// </summary>
        public DepotRun(TemplateDepot depot, DepotRun before)
        {
            _folder = before._folder;
            FilePath = before.FilePath;
            before._keep = true;
            Engine = new RunEngine(depot, FilePath);
            Engine.LoadAfterRebootSuspended(FilePath);
        }

        /// <summary>
        /// The template an engine has loaded, run where the engine stores it.
        /// </summary>
        public DepotRun(EngineBase engine)
        {
            _folder = null;
            Engine = engine;
            FilePath = engine.FilePath;
            _keep = true;
        }

        private bool _keep;

        public EngineBase Engine { get; }

        public string FilePath { get; }

        /// <summary>A folder of this run for the files a test makes.</summary>
        public string Folder => _folder;

        public TemplateBase Template => Engine.Template;

        /// <summary>
        /// Runs the selected step's actions and waits for their end, or for their request of a
        /// reboot of this machine.
        /// </summary>
        public ActionBlockRunResult RunSelectedStep()
        {
            var result = ActionBlockRunResult.None;
            using (var done = new ManualResetEventSlim())
            {
                StepActionDriver.StepsBlockCompletedDelegate completed = (steps, blockResult, e) => { result = blockResult; done.Set(); };
                ActionDriver.ActionBlockCompletedDelegate rebooting = (blockResult, e) =>
                {
                    if (blockResult == ActionBlockRunResult.RebootRequested)
                    {
                        result = blockResult;
                        done.Set();
                    }
                };
                Engine.StepActionDriver.OnStepsBlockCompleted += completed;
                Engine.ActionDriver.OnActionBlockCompleted += rebooting;
                Engine.StepActionDriver.RunActionsAsync();
                var ended = done.Wait(TimeSpan.FromMinutes(1));
                Engine.StepActionDriver.OnStepsBlockCompleted -= completed;
                Engine.ActionDriver.OnActionBlockCompleted -= rebooting;
                if (!ended)
                    throw new TimeoutException("The step " + Engine.StepDriver.SelectedStep.NameKey + " did not end.");
            }
            return result;
        }

        /// <summary>
        /// Goes through the steps from the selected one: a step that starts actions runs them (and
        /// moves on when they succeed), another is left with Next. Stops at the last step (Success),
        /// at a step whose actions failed (Failed) or asked for a reboot of this machine
        /// (RebootRequested), or after the step named <paramref name="until"/> ran.
        /// </summary>
        public ActionBlockRunResult RunToEnd(string until = null)
        {
            for (var guard = 0; guard < 200; guard++)
            {
                var step = Engine.StepDriver.SelectedStep;
                if (step == null)
                    return ActionBlockRunResult.Success;
                if (Engine.StepActionDriver.IsActionTime)
                {
                    var result = RunSelectedStep();
                    if (result != ActionBlockRunResult.Success || step.NameKey == until)
                        return result;
                }
                else if (Engine.StepActionDriver.IsNextEnabled)
                    Engine.StepDriver.Next();
                else
                    return ActionBlockRunResult.Success;
            }
            throw new InvalidOperationException("The run did not end.");
        }

        /// <summary>The operations that ended badly, with their details.</summary>
        public string Failures()
        {
            return string.Join("; ", Template.Actions.Where(node => node.Data is OperationAction operation && operation.IsBad)
                .Select(node => node.NameKey + ": " + ((OperationAction)node.Data).Details.Text));
        }

        /// <summary>The result of the operation of that key.</summary>
        public OperationActionResult Result(string key) => ((OperationAction)Template.Actions[key].Data).Result;

        public void Dispose()
        {
            if (_folder == null)
                return;
            Engine.Unmount(true);
            if (!_keep)
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes a Windows Installer package that holds only its Property table, as the library
        /// reads packages: the string pool, the string data and the table's two string columns.
        /// </summary>
        public string WriteMsi(string fileName, IDictionary<string, string> properties)
        {
            return WriteMsiTo(Path.Combine(_folder, fileName), properties);
        }

        /// <summary>
        /// Writes the package of <see cref="WriteMsi"/> to a path of the caller's choice.
        /// </summary>
        public static string WriteMsiTo(string path, IDictionary<string, string> properties)
        {
            var strings = new List<string>();
            int Reference(string text)
            {
                strings.Add(text);
                return strings.Count;
            }
            var rows = properties.Select(pair => (Name: Reference(pair.Key), Value: Reference(pair.Value))).ToList();
            var pool = new MemoryStream();
            var data = new MemoryStream();
            pool.Write(BitConverter.GetBytes(0u));
            foreach (var text in strings)
            {
                var bytes = Encoding.Latin1.GetBytes(text);
                pool.Write(BitConverter.GetBytes((ushort)bytes.Length));
                pool.Write(BitConverter.GetBytes((ushort)1));
                data.Write(bytes);
            }
            var table = new MemoryStream();
            foreach (var row in rows)
                table.Write(BitConverter.GetBytes((ushort)row.Name));
            foreach (var row in rows)
                table.Write(BitConverter.GetBytes((ushort)row.Value));
            using (var root = OpenMcdf.RootStorage.Create(path))
            {
                foreach (var (name, content) in new[] { ("_StringPool", pool), ("_StringData", data), ("Property", table) })
                {
                    using (var stream = root.CreateStream(StreamName(name)))
                        stream.Write(content.ToArray());
                }
            }
            return path;
        }

        /// <summary>
        /// Writes a setup program: a small program built for real whose version resource names the
        /// product and its version, which the template and the setup's reader both read.
        /// </summary>
        public string WriteSetup(string fileName, string product, string version)
        {
            var source = "[assembly: System.Reflection.AssemblyProduct(\"" + product.Replace("\"", "\\\"") + "\")]\n"
                + "[assembly: System.Reflection.AssemblyCompany(\"EvveVex\")]\n"
                + "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")]\n"
                + "[assembly: System.Reflection.AssemblyInformationalVersion(\"" + version + "\")]\n"
                + "class Setup { static void Main() { } }\n";
            var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(fileName), new[] { CSharpSyntaxTree.ParseText(source) },
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.ConsoleApplication));
            var path = Path.Combine(_folder, fileName);
            using (var file = File.Create(path))
            using (var resources = compilation.CreateDefaultWin32Resources(true, true, null, null))
            {
                if (!compilation.Emit(file, win32Resources: resources).Success)
                    throw new InvalidOperationException("The setup " + fileName + " was not built.");
            }
            return path;
        }

        private static string StreamName(string table)
        {
            int Index(char c) => c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'Z' ? c - 'A' + 10 : c >= 'a' && c <= 'z' ? c - 'a' + 36 : c == '.' ? 62 : 63;
            var name = new StringBuilder().Append((char)0x4840);
            for (var i = 0; i < table.Length; i++)
            {
                if (i + 1 < table.Length)
                    name.Append((char)(0x3800 + Index(table[i]) + (Index(table[++i]) << 6)));
                else
                    name.Append((char)(0x4800 + Index(table[i])));
            }
            return name.ToString();
        }
    }
}
