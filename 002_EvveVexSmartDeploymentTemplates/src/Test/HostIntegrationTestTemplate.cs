using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.HostIntegration;
using System;
using System.Linq;
using System.Threading;
using static EvveVex.SmartDeployment.Engine.Model.OperationAction;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class HostIntegrationTestTemplate : HostIntegrationTemplate
    {
        public override void SetMethods()
        {
            // The one-second sleep blocks the calling thread so the connection check takes some
            // time before it succeeds.
            SetMethod("Validation^Host^Connection", delegate
            {
                Thread.Sleep(TimeSpan.FromSeconds(1));
                return OperationActionResult.Success;
            });

            SetMethod("Execution^GenerateExecutionFlow", delegate
            {
                Fragment.UpdateExecutionFlow();
                return OperationActionResult.Success;
            });

            // First throws InvalidOperationException if no node in the tree has the ENTRYPOINT
            // tag.
            foreach (NTree<Action> node in Actions.AllNodes.First(s => "ENTRYPOINT".Equals(s.Data.Tag)).AllNodes)
            {
                switch (node.Name)
                {
                    case "iSCSIInitiator":
                    case "Reboot":
                        {
                            // Each matching node is keyed by its own NameKey, so two nodes with
                            // the same name under different parents each get their own five-second
                            // handler.
                            SetMethod(node.NameKey, delegate
                            {
                                Thread.Sleep(TimeSpan.FromSeconds(5));
                                return OperationActionResult.Success;
                            }); break;
                        }

                    default: { continue; }
                }
            }
        }
    }
}
