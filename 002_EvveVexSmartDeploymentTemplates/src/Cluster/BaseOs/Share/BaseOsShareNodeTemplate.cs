/*
 * Template for one node of a base-OS share cluster. It passes its step registration to a node
 * fragment built over itself. Its metadata combines the cluster-node resource fragment with the
 * share-node one, in that order.
 */
using EvveVex.SmartDeployment.Templates.BaseOs;

namespace EvveVex.SmartDeployment.Templates.Cluster.BaseOs.Share
{
	public class BaseOsShareNodeTemplate : ActionTemplate<BaseOsShareNodeConfiguration>
	{
       
        protected readonly BaseOsNodeTemplateFragment BaseOsNodeTemplate;
      
		public BaseOsShareNodeTemplate()
		{
			BaseOsNodeTemplate = new BaseOsNodeTemplateFragment(this);
        }

		public override string[] Meta => ApplyFragments(Resources.BaseOsClusterNode_partial, Resources.BaseOsShareNode_partial);

		public override void SetMethods()
		{
            BaseOsNodeTemplate.CreateClusterNode();
        }
    }
}
