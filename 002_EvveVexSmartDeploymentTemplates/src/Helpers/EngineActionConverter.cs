/*
 * Converts engine outcomes into OperationActionResult values. FromResultState maps a plain
 * ResultState, and FromClusterTestResult maps the aggregate result of a cluster test.
 */
using EvveVex.SmartDeployment.Actions;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Common.Entity;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class EngineActionConverter
    {
        public static OperationActionResult FromResultState(ResultState state)
        {
            // Failed is the default, so every state other than Success maps to Failed, including
            // any value that is added later.
            OperationActionResult operationActionResult = OperationActionResult.Failed;
            switch (state)
            {
                case ResultState.Success:
                    operationActionResult = OperationActionResult.Success;
                    break;
            }

            return operationActionResult;
        }

        public static OperationActionResult FromClusterTestResult(ClusterTestResult result)
        {
            switch(result.AggregateResult)
            {
                case AggregateResult.Succeeded:
                    return OperationActionResult.Success;
                case AggregateResult.SucceededWithWarnings:
                    return OperationActionResult.Warning;
            }

            // Every aggregate result other than Succeeded and SucceededWithWarnings, such as a
            // failure or an unlisted value, ends up here.
            return OperationActionResult.Failed;
        }
    }
}
