/*
 * Gives template fragments a base that forwards workflow access and action-method registration to
 * a parent MetaTemplate, so a fragment reads and edits the same Steps, Actions and StepActionMap
 * the parent holds. The static InsertTemplate builds a separate workflow from fragment meta text
 * and copies its action nodes under an existing action of the parent. It then swaps that action's
 * step-map entry for one entry per top-level node of the inserted workflow. Inserted keys are the
 * target key joined to the inserted names with "^".
 */
using System;
using System.Linq;

using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.Fragments;
using EvveVex.SmartDeployment.Templates.Helpers;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates
{
    public abstract class TemplateFragmentBase
    {

        /// <summary>
        /// A parent <see cref="MetaTemplate"/> object.
        /// </summary>
        public readonly MetaTemplate Parent;

        /// <summary>
        /// The workflow relationship between <see cref="Step"/>s.
        /// </summary>
        public NTree<Step> Steps => Parent.Steps;

        /// <summary>
        /// The workflow relationship between <see cref="Action"/>s.
        /// </summary>
        public NTree<Action> Actions => Parent.Actions;

        /// <summary>
        /// A list of <see cref="Tuple"/>s containing a root <see cref="Step"/> and its <see cref="Action"/>s.
        /// </summary>
        public StepActionMap StepActionMap => Parent.StepActionMap;

        /// <summary>
        /// Each Set overload here only forwards to the parent's method of the same name, so
        /// delegates registered from a fragment are bound to action keys in the parent's tree.
        /// </summary>
        public void SetMethodWithCheck(string actionKey, OperationAction.MethodSimpleDelegate method, OperationAction.MethodSimpleDelegate check)
            => Parent.SetMethodWithCheck(actionKey, method, check);

        public void SetMethod(string actionKey, OperationAction.MethodDelegate method)
            => Parent.SetMethod(actionKey, method);

        public void SetMethod(string actionKey, OperationAction.MethodSimpleDelegate method)
            => Parent.SetMethod(actionKey, method);

        public void SetMethod(System.Collections.Generic.IEnumerable<string> actionKeys, OperationAction.MethodSimpleDelegate method)
            => Parent.SetMethod(actionKeys, method);

        public void SetMethodWithCheck(System.Collections.Generic.IEnumerable<string> actionKeys, OperationAction.MethodSimpleDelegate method, OperationAction.MethodSimpleDelegate check)
            => Parent.SetMethodWithCheck(actionKeys, method, check);

        public void SetAfterRebootMethod(string actionKey, OperationAction.MethodSimpleDelegate afterRebootMethod)
            => Parent.SetAfterRebootMethod(actionKey, afterRebootMethod);

        public void SetAfterRebootMethod(System.Collections.Generic.IEnumerable<string> actionKeys, OperationAction.MethodSimpleDelegate afterRebootMethod)
            => Parent.SetAfterRebootMethod(actionKeys, afterRebootMethod);


        public TemplateFragmentBase(MetaTemplate parent)
        {
            // Steps, Actions and StepActionMap are expression-bodied, so they re-read the parent
            // on every access and follow any change the parent makes later.
            Parent = parent;
        }

        /// <summary>
        /// Converts  the given result state into an action result.
        /// </summary>
        public OperationActionResult FromResultState(ResultState state)
        {
            return EngineActionConverter.FromResultState(state);
        }

        public void InsertTemplate(string step, string meta)
            => InsertTemplate(Parent, step, meta);

        public static void InsertTemplate(MetaTemplate parent, string step, string meta)
        {
            // generate workflow object
            FragmentProcessorTemplate fp = new FragmentProcessorTemplate();
            // fp owns its own Actions tree and StepActionMap, apart from the parent's; its nodes
            // are copied across below rather than moved.
            fp.LoadFromMeta(Fragment.Process(meta));

            // find the target node
            NTree<Action> originalTarget = parent.Actions[step];
            // LINQ First throws InvalidOperationException if the target action belongs to no step
            // in the map.
            NTree<Step> originalTargetStep = parent.StepActionMap.GetSteps(originalTarget).First();

            // steal new parent node
            fp.Actions.Traverse(delegate (NTree<Action> node)
            {
                // The fp root is not copied; its children attach directly under the target action.
                if (node.IsRoot) return;

                // A node under the fp root goes beneath "Install" when step is "Install"; a node
                // whose parent's NameKey is "Copy" goes beneath "Install^Copy". That key must
                // already name a copied node, so a parent has to be visited before its children.
                string newNodeKey = node.Parent.IsRoot
                    ? step : step + "^" + node.Parent.NameKey;

                // The name is copied onto the new node so later "step^name" lookups find it.
                parent.Actions[newNodeKey].AddChild(node.Data).Name = node.Name;
            });

            // replace reference with new one
            int index = parent.StepActionMap.FindIndex(tuple => tuple.Item2.NameKey == step);
            // The new entries are inserted at the removed entry's index, so the step order in the
            // map is kept.
            parent.StepActionMap.RemoveAt(index);

            foreach (var tuple in fp.StepActionMap)
                parent.StepActionMap.Insert(index++, Tuple.Create(originalTargetStep, parent.Actions[step + "^" + tuple.Item2.NameKey]));
        }


    }
}
