using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// A template that declares its steps, actions and map in metas: texts of three sections.
    /// <code>
    ///     Welcome|Title=Welcome
    ///     Hosts|Title=Hosts|TriggersAction
    ///         Host1|Title=First host|NoPage
    /// .
    ///     Validation|Title=Validation
    ///         Connect|Kind=Validation|Title=Connect to the hosts
    ///     Install|Kind=Installation|Title=Install|ExecutionMode=Deferred|CanIgnore
    /// .
    /// Hosts
    ///     Validation(Connect) Install
    /// </code>
    /// The steps, then a line that is "." alone, the actions, another line ".", and the map. In
    /// the two trees the depth of a node is the number of tabs it starts with (a tab for the nodes
    /// under the root); a node line is the node's name, then its fields as <c>|name=value</c>,
    /// where a field without '=' is a flag that is set (see NTree). An action's Kind is
    /// Container (the default), Installation or Validation. The map gives, under each step key,
    /// the keys of the actions it runs, in the order they run (see StepActionMap). A key is the
    /// names from the top down joined by '^'. Lines that are empty are left out. Several metas
    /// load into one template: a node whose key is already there takes the new fields.
    /// </summary>
    public abstract class MetaTemplate : TemplateBase
    {
        public const string SectionLine = ".";

        public abstract string[] Meta { get; }

        public override void Initialize()
        {
            foreach (var meta in Meta)
                LoadFromMeta(meta);
            base.Initialize();
        }

        public void LoadFromMeta(string meta)
        {
            var lines = Parser.GetLines(meta);
            var actionsStart = lines.IndexOf(SectionLine);
            var actionsEnd = actionsStart < 0 ? -1 : lines.IndexOf(SectionLine, actionsStart + 1);
            if (actionsEnd < 0)
                throw new FormatException("A meta has three sections parted by lines that are \".\" alone.");

            Steps.AddLines(lines.Take(actionsStart));
            Actions.AddLines(lines.Skip(actionsStart + 1).Take(actionsEnd - actionsStart - 1));
            StepActionMap.AddLines(lines.Skip(actionsEnd + 1));
        }

        public void SetMethod(string actionKey, OperationAction.MethodSimpleDelegate method)
        {
            SetMethod(actionKey, (parent, e) => method(parent));
        }

        public void SetMethod(IEnumerable<string> actionKeys, OperationAction.MethodSimpleDelegate method)
        {
            foreach (var actionKey in actionKeys)
                SetMethod(actionKey, method);
        }

        public void SetMethodWithCheck(string actionKey, OperationAction.MethodSimpleDelegate method, OperationAction.MethodSimpleDelegate check)
        {
            SetMethod(actionKey, method);
            GetOperation(actionKey).Check = check;
        }

        public void SetMethodWithCheck(IEnumerable<string> actionKeys, OperationAction.MethodSimpleDelegate method, OperationAction.MethodSimpleDelegate check)
        {
            foreach (var actionKey in actionKeys)
                SetMethodWithCheck(actionKey, method, check);
        }

        public void SetAfterRebootMethod(string actionKey, OperationAction.MethodSimpleDelegate afterRebootMethod)
        {
            GetOperation(actionKey).AfterRebootMethod = afterRebootMethod;
        }

        public void SetAfterRebootMethod(IEnumerable<string> actionKeys, OperationAction.MethodSimpleDelegate afterRebootMethod)
        {
            foreach (var actionKey in actionKeys)
                SetAfterRebootMethod(actionKey, afterRebootMethod);
        }
    }
}
