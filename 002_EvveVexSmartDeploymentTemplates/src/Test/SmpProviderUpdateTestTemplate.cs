/*
 * Reduces the SMP provider update template to a single handler that builds the execution flow and
 * reports success. The base SetMethods does not run.
 */
using EvveVex.SmartDeployment.Templates.SMP;
using EvveVex.SmartDeployment.Engine.Model;
using static EvveVex.SmartDeployment.Engine.Model.OperationAction;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class SmpProviderUpdateTestTemplate : SmpProviderUpdateTemplate
    {
        public override void SetMethods()
        {           
            // The handler does not check what GenerateExecutionFlow produced; it always returns
            // Success.
            SetMethod("Provider^GenerateExecutionFlow", delegate
            {
                GenerateExecutionFlow();
                return OperationActionResult.Success;
            });
        }
    }
}
