/*
 * Overrides SetMethods so that it makes a single call to UpdateTemplate.
 */
using EvveVex.SmartDeployment.Templates.Cluster.TwoShares;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public class TwoSharesTestTemplate : TwoSharesTemplate
  {
    public override void SetMethods()
    {
      UpdateTemplate();
    }
  }
}
