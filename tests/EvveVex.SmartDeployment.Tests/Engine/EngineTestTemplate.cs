/*
 * Test template, configuration and depot used by the engine and meta tests. The meta text has
 * three sections, step list, action tree and step-to-action map, separated by "." lines.
 * SetMethods attaches delegates to actions by their NameKey, the parent and child names joined by
 * "^". The methods write to the configuration and to static fields, so a test can check what ran,
 * and how often, across engine instances.
 */
using System;
using System.Text;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Config;
using EvveVex.SmartDeployment.Engine.Model.Depot;

namespace EvveVex.SmartDeployment.Tests.Engine
{
    public class EngineTestConfiguration : CloneableConfiguration<EngineTestConfiguration>
    {
        public string Host { get; set; }

        public int Copies { get; set; }

        public override void Store(StringBuilder storage)
        {
            // The base values are written first, and Restore hands unknown names to the base, so
            // both levels of the configuration are kept.
            base.Store(storage);
            StoreString(storage, nameof(Host), Host);
            StoreValue(storage, nameof(Copies), Copies);
        }

        /// <summary>
        /// Returns true when the name was handled here. Other names fall to the base, which decides
        /// whether they are known.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            switch (name)
            {
                case nameof(Host): Host = RestoreString(value); return true;
                case nameof(Copies): Copies = RestoreValue<int>(value); return true;
                default: return base.Restore(name, value);
            }
        }

        public override void Default()
        {
            // Only Host gets a default, so Copies starts at 0 and counts Copy runs from there.
            Host = "127.0.0.1";
        }
    }

    /// <summary>
    /// A template with a validation step and an installation step whose last action reboots.
    /// </summary>
    public class EngineTestTemplate : MetaConfigurationTemplate<EngineTestConfiguration>
    {
        /// <summary>
        /// One tab marks a top-level step or action group, and two tabs mark an action inside its
        /// group. In the map, an untabbed step name is followed by group(child child) lines that
        /// name the actions run for it.
        /// </summary>
        public const string TestMeta =
            "\tWelcome|Title=Welcome\n" +
            "\tCheck|Title=Check|TriggersAction\n" +
            "\tInstall|Title=Install|TriggersAction\n" +
            "\tDone|Title=Done\n" +
            ".\n" +
            "\tChecks|Title=Checks\n" +
            "\t\tConnect|Kind=Validation|Title=Connect\n" +
            "\tSetup|Title=Setup\n" +
            "\t\tCopy|Kind=Installation|Title=Copy\n" +
            "\t\tReboot|Kind=Installation|Title=Reboot\n" +
            ".\n" +
            "Check\n" +
            "\tChecks(Connect)\n" +
            "Install\n" +
            "\tSetup(Copy Reboot)\n";

        /// <summary>
        /// Tests replace this delegate to make the validation succeed, pass or throw.
        /// </summary>
        public static Func<OperationAction, OperationActionResult> Connect = parent => OperationActionResult.Success;

        /// <summary>
        /// Static, so the count survives the engine being replaced after a reboot. Tests reset it
        /// to 0 themselves.
        /// </summary>
        public static int Reboots;

        public override string[] Meta => new[] { TestMeta };

        public override void SetMethods()
        {
            SetMethod("Checks^Connect", parent => Connect(parent));
            SetMethod("Setup^Copy", parent =>
            {
                // The count lives in the configuration, so it is stored with the state and shows
                // whether Copy ran again after resuming.
                Configuration.Copies++;
                return OperationActionResult.Done;
            });
            SetMethod("Setup^Reboot", parent =>
            {
                Reboots++;
                return OperationActionResult.Reboot;
            });
            // After a reboot this method runs in place of the one above, so Reboots is not raised
            // a second time.
            SetAfterRebootMethod("Setup^Reboot", parent => OperationActionResult.Succeeded);
        }
    }

    public class EngineTestDepot : TemplateDepot
    {
        public override TemplateMetadata[] Templates { get; } = { new TemplateMetadata { Type = typeof(EngineTestTemplate), Title = "Engine test" } };

        public override TemplateMetadata SelectionTemplate => null;
    }
}
