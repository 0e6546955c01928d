/*
 * Subclasses VimGuestOsTemplate with an empty public parameterless constructor and nothing else.
 */
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.Templates.Test
{
  public class VimGuestOsTestTemplate : VimGuestOsTemplate
  {
    public VimGuestOsTestTemplate()
    {
    }
  }
}
