/*
 * Windows engine that adds nothing to EngineBase beyond passing the depot through.
 */
using EvveVex.SmartDeployment.Engine.Model.Depot;

namespace EvveVex.SmartDeployment.Engine.Workflow
{
    public class WinEngine : EngineBase
    {
        public WinEngine(TemplateDepot depot) :
            base(depot)
        {
        }
    }
}
