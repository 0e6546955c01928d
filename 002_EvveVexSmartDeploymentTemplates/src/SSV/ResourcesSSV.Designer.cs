using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace EvveVex.SmartDeployment.Templates.SSV
{
  [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
  [DebuggerNonUserCode]
  internal class ResourcesSSV
  {
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal ResourcesSSV()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
      get
      {
        if (resourceMan == null)
          resourceMan = new ResourceManager("EvveVex.SmartDeployment.Templates.SSV.ResourcesSSV", typeof(ResourcesSSV).Assembly);

        return resourceMan;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
      get { return resourceCulture; }
      set { resourceCulture = value; }
    }

    internal static string EvveVex_Executive_CoreLogging_dll
    {
      get { return ResourceManager.GetString("EvveVex_Executive_CoreLogging_dll", resourceCulture); }
    }

    internal static string HAPair
    {
      get { return ResourceManager.GetString("HAPair", resourceCulture); }
    }

    internal static string HAPairAdd
    {
      get { return ResourceManager.GetString("HAPairAdd", resourceCulture); }
    }

    internal static string ServerSide
    {
      get { return ResourceManager.GetString("ServerSide", resourceCulture); }
    }

    internal static string ServerSideAdd
    {
      get { return ResourceManager.GetString("ServerSideAdd", resourceCulture); }
    }

    internal static string SSVInstall
    {
      get { return ResourceManager.GetString("SSVInstall", resourceCulture); }
    }

    internal static string VDiskAdd
    {
      get { return ResourceManager.GetString("VDiskAdd", resourceCulture); }
    }
  }
}
