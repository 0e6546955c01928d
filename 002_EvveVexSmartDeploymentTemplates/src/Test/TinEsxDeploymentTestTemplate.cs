/*
 * Overrides the ESX deployment template so the free-space validation always returns Success,
 * letting deployment tests continue whatever space is available.
 */
using EvveVex.SmartDeployment.Templates.Tin;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class TinEsxDeploymentTestTemplate : TinEsxDeploymentTemplate
    {
        protected override OperationActionResult ValidateFreeSpace(OperationAction parent)
        {
            return OperationActionResult.Success;
        }
    }
}
