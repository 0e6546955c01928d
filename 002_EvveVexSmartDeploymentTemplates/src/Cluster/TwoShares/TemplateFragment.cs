/*
 * Combines the NFS share and SMB scale-out share fragments so one template can deploy either or
 * both, based on ShareSelected and ScaleoutShareSelected. UpdateTemplateMethod rebuilds the
 * "Share" and "ScaleoutShare" container steps as siblings of a given step, inserts their fragments
 * and rebinds all methods. TryCreateSharesAndFileServers then binds the create steps for whichever
 * containers exist. Both inner fragments are built on the same parent template, so the steps they
 * bind land in one action tree.
 */
using EvveVex.SmartDeployment.Engine.Workflow;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Actions.Validation;
using Common = EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Templates.Cluster.TwoShares
{
    public class TemplateFragment : TemplateFragmentBase
    {
        private const string shareStepName = "Share";
        private const string shareStepTitle = "NFS Share";
        private const string scaleOutShareStepName = "ScaleoutShare";
        private const string scaleOutShareStepTitle = "SMB Share";

        private readonly Share.TemplateFragment _shareTemplate;
        private readonly ScaleoutShare.TemplateFragment _ssTemplate;

        public TemplateFragment(MetaTemplate parent) : base(parent)
        {
            _shareTemplate = new Share.TemplateFragment(parent);
            _ssTemplate = new ScaleoutShare.TemplateFragment(parent);
        }

        /// <summary>
        /// Fills the file server settings for each selected share type on its own, and does nothing
        /// for a type that is not selected.
        /// </summary>
        public void GetFileServerConfigMethod(Configuration config)
        {
            if (config.ShareSelected)
            {
                _shareTemplate.GetFileServerConfigMethod(config.ShareConfiguration);
            }

            if (config.ScaleoutShareSelected)
            {
                _ssTemplate.GetScaleoutFileServerConfigMethod(config.ScaleoutShareConfiguration);
            }
            
        }

        public void ValidateDisksNames(string step, Configuration config)
        {
            // The scale-out disk is checked first, and the NFS disk only when that check passed or
            // was not run, so the step stops at the first failure; with neither type selected it
            // succeeds with empty details.
            SetMethod(step, parent =>
            {
                var detailsStr = string.Empty;
                var status = OperationActionResult.Success;

                if (config.ScaleoutShareSelected)
                {
                    status = _ssTemplate.ValidateDiskNameMethod(config.ScaleoutShareConfiguration, out detailsStr);
                }

                if (status == OperationActionResult.Success && config.ShareSelected)
                {
                    status = _shareTemplate.ValidateDiskNameMethod(config.ShareConfiguration, out detailsStr);
                }


                parent.Details = detailsStr;
                
                    return status;
            });
        }

        /// <summary>
        /// Each share type is bound only when it is selected and its container step, created by
        /// UpdateTemplateMethod, is present; the scale-out share is bound before the NFS share.
        /// </summary>
        public void TryCreateSharesAndFileServers(string step, Configuration config)
        {
            // Share steps are keyed as siblings of the given step: "<parent key>^Share", or just
            // "Share" when the parent is the root.
            NTree<Action> node = Parent.Actions[step].Parent;
            var prefix = node.IsRoot ? string.Empty : node.NameKey + "^";

            if (config.ScaleoutShareSelected)
            {
                var scaleoutShareName = prefix + scaleOutShareStepName;
                var scaleoutShareParent = Parent.Actions.TryFindByNameKey(scaleoutShareName);
                if (scaleoutShareParent != null) {
                    _ssTemplate.CreateScaleoutShare(scaleoutShareName, config.ScaleoutShareConfiguration, false);
                }
            }

            if (config.ShareSelected)
            {
                var shareStepKey = prefix + shareStepName;
                var shareParent = Parent.Actions.TryFindByNameKey(shareStepKey);
                if (shareParent != null) {
                    _shareTemplate.CreateFileServerAndShare(shareStepKey, config.ShareConfiguration);
                }
            }
        }

        /// <summary>
        /// Replaces the share containers under the parent of step and maps them to the page step.
        /// Keys follow the same sibling rule as in TryCreateSharesAndFileServers, for example
        /// "Share" under the root or "X^Share" under a parent keyed X.
        /// </summary>
        public void UpdateTemplateMethod(string page, string step, Configuration config)
        {
            var parent = Parent.Actions[step];
            var pageParent = Parent.Steps[page];

            var nodeParent = (EngineBase)Parent.Engine;

            try
            {
                nodeParent.StartTemplateChange();

                //removing from mapping
                var steps = new[] { scaleOutShareStepName, shareStepName };

                // Removing the old containers first keeps a repeated call from adding duplicate
                // siblings; map entries whose action is anywhere in a removed subtree are dropped
                // before that subtree is detached.
                foreach (var s in steps)
                {
                    var ss = $"{(parent.Parent.IsRoot ? "" : parent.Parent.NameKey + "^")}{s}";

                    var ssstep = Parent.Actions.TryFindByNameKey(ss);
                    if (ssstep != null)
                    {
                        StepActionMap.RemoveAll(t => ssstep.AllNodes.Contains(t.Item2));

                        ssstep.Children.Clear();
                        ssstep.Parent.Children.Remove(ssstep);
                    }
                }

                // The scale-out container is added before the NFS one, so it comes first among the
                // new children.
                if (config.ScaleoutShareSelected)
                {
                    var ssParent = parent.Parent.AddChild(new ContainerAction
                    {
                        Name = scaleOutShareStepName,
                        Title = scaleOutShareStepTitle
                    });

                    ssParent.Name = scaleOutShareStepName;
                    Parent.StepActionMap.Add(System.Tuple.Create(pageParent, ssParent));

                    this.InsertTemplate(ssParent.NameKey, Resources.ScaleoutShare_fragment);
                }

                if (config.ShareSelected)
                {
                    var shareParent = parent.Parent.AddChild(new ContainerAction
                    {
                        Name = shareStepName,
                        Title = shareStepTitle
                    });

                    shareParent.Name = shareStepName;
                    Parent.StepActionMap.Add(System.Tuple.Create(pageParent, shareParent));

                    this.InsertTemplate(shareParent.NameKey, Resources.Share_fragment);
                    // Also inserts the file server fragment for the NFS share, which starts its
                    // own nested template change and rebinds methods once.
                    _shareTemplate.UpdateFileServerMethod(shareParent.NameKey, config.ShareConfiguration);
                }

                // Rebinds all methods so the steps from the inserted fragments get their code.
                Parent.SetMethods();

            }
            finally
            {
                nodeParent.EndTemplateChange();
            }
        }
    }
}
