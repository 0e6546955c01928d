/*
 * Test template with one "Properties" step whose action fails twice and then succeeds, counted in
 * a static field.
 */
using System;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates.BaseOs;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public class SimpleTemplate : MetaConfigurationTemplate<BaseOs.Configuration>
  {
    /// <summary>
    /// Static, so the count carries across instances and runs. The first two calls throw (i = 1,
    /// then 2), and the third returns Success (i = 3).
    /// </summary>
    private static int i;

    public SimpleTemplate()
    {
    }

    public override string[] Meta
    {
      get
      {
        return new string[] { Resources.Simple };
      }
    }

    public override void SetMethods()
    {
      SetMethodWithCheck("Properties", delegate (OperationAction parent)
      {
        ++i;

        if (i < 3) throw new Exception("Unknown");

        // The second delegate returns Skip while i is zero or less, which is only before any call,
        // and Success after that.
        return OperationActionResult.Success;
      }, delegate (OperationAction parent) { return i <= 0 ? OperationActionResult.Skip : OperationActionResult.Success; });
    }
  }
}
