/*
 * Checks how the meta text becomes step and action trees plus a step-to-action map, and how those
 * parts navigate. It also checks that their stored form can be put back together into a meta that
 * loads the same way, and that badly formed meta throws. Templates are made through the depot's
 * metadata, the same way the engine gets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Model;
using Xunit;

namespace EvveVex.SmartDeployment.Tests.Engine
{
    public class MetaTests
    {
        private static EngineTestTemplate Create() => (EngineTestTemplate)new EngineTestDepot().Templates[0].CreateTemplate();

        [Fact]
        public void MetaLoadsIntoStepAndActionTreesAndMapByNameKey()
        {
            var template = Create();

            // The actions are listed depth-first, each group followed by its children, and each
            // child's NameKey is "group^child".
            Assert.Equal(new[] { "Checks", "Checks^Connect", "Setup", "Setup^Copy", "Setup^Reboot" }, template.Actions.Select(a => a.NameKey));
            // The Kind value picks the action's class; a group line without Kind becomes a
            // ContainerAction.
            Assert.IsType<ValidationAction>(template.Actions["Checks^Connect"].Data);
            Assert.IsType<InstallationAction>(template.Actions["Setup^Reboot"].Data);
            Assert.IsType<ContainerAction>(template.Actions["Setup"].Data);
            Assert.Equal("Copy", template.Actions["Setup^Copy"].Data.Title);
            Assert.True(template.Steps["Install"].Data.TriggersAction);
            Assert.False(template.Steps["Done"].Data.TriggersAction);

            Assert.Equal(new[] { "Setup^Copy", "Setup^Reboot" }, template.StepActionMap.GetActions(template.Steps["Install"]).Select(a => a.NameKey));
            // The map can be read both ways: the actions for a step, and the steps for an action.
            Assert.Equal(new[] { "Check" }, template.StepActionMap.GetSteps(template.Actions["Checks^Connect"]).Select(s => s.NameKey));

            // A trigger step runs what is mapped to the plain steps back to the previous trigger step.
            Assert.Equal(new[] { "Welcome", "Check" }, template.Steps.PreviousUntil(template.Steps["Check"], s => s.Data.TriggersAction).Select(s => s.NameKey));
            Assert.Equal(new[] { "Install" }, template.Steps.PreviousUntil(template.Steps["Install"], s => s.Data.TriggersAction).Select(s => s.NameKey));
            Assert.Equal("Install", template.Steps.Next(template.Steps["Check"], null).NameKey);
            // Previous skips steps the predicate rejects. Going back from Install past Check,
            // which triggers actions, gives Welcome.
            Assert.Equal("Welcome", template.Steps.Previous(template.Steps["Install"], s => !s.Data.TriggersAction).NameKey);
            Assert.True(template.Steps["Check"] < template.Steps["Done"]);
            // Steps compare by their position in the tree, and any comparison with null is false.
            Assert.False(template.Steps["Check"] <= null);
        }

        [Fact]
        public void StoredTreesAndMapReadBackAsAMeta()
        {
            var template = Create();
            // " | " contains the meta's field separator, so this title only comes back if storing
            // escapes it.
            template.Actions["Setup"].Data.Title = "Set | up";
            // A child added after loading gets the NameKey "Setup^{CSV}", which the map entry then
            // uses.
            template.Actions["Setup"].AddChild(new InstallationAction { Name = "{CSV}", Title = "Placeholder" });
            template.StepActionMap.Add(Tuple.Create(template.Steps["Install"], template.Actions["Setup^{CSV}"]));

            string Store(IStorableContainer container)
            {
                var storage = new StringBuilder();
                container.StoreContainer(storage);
                return storage.ToString();
            }

            // A fragment keeps the stored lines between the first line and the last two, and the
            // second line of the stored map.
            List<string> Inner(string text) { var lines = Parser.GetLines(text); return lines.GetRange(1, lines.Count - 3); }
            var actions = Inner(Store(template.Actions));
            // Six lines remain: the five loaded actions plus the added one.
            Assert.Equal(6, actions.Count);
            Assert.Equal("\tChecks^Connect", Parser.GetLines(Store(template.StepActionMap))[1]);

            var copy = new EngineTestTemplate();
            // The pieces are joined as steps, ".", actions, "." and the map without its last two
            // lines, which is the three-section layout LoadFromMeta reads.
            copy.LoadFromMeta(Parser.JoinLines(Inner(Store(template.Steps)).Append(".").Concat(actions).Append(".").Concat(Parser.GetLines(Store(template.StepActionMap)).SkipLast(2))));

            Assert.Equal(template.Actions.Select(a => a.NameKey + a.Data.Kind), copy.Actions.Select(a => a.NameKey + a.Data.Kind));
            Assert.Equal("Set | up", copy.Actions["Setup"].Data.Title);
            Assert.Equal(template.StepActionMap.Select(t => t.Item1.NameKey + ">" + t.Item2.NameKey), copy.StepActionMap.Select(t => t.Item1.NameKey + ">" + t.Item2.NameKey));
        }

        [Fact]
        public void MetaErrorsAreReported()
        {
            // One section with no "." separators is refused as a format error.
            Assert.Throws<FormatException>(() => new EngineTestTemplate().LoadFromMeta("\tOnly|Title=Steps\n"));
            // A child two levels deeper than its parent is a format error.
            Assert.Throws<FormatException>(() => new EngineTestTemplate().LoadFromMeta("\tA\n\t\t\tTooDeep\n.\n.\n"));
            // A map entry naming an action that is not in the tree fails the lookup with
            // KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => new EngineTestTemplate().LoadFromMeta("\tA\n.\n\tX\n.\nA\n\tX(Missing)\n"));
            // An unknown Kind value is a format error.
            Assert.Throws<FormatException>(() => new EngineTestTemplate().LoadFromMeta("\tA\n.\n\tX|Kind=Unknown\n.\n"));
        }
    }
}
