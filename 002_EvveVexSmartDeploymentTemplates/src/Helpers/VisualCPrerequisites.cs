/*
 * Holds the Visual C++ 2015 runtime version constants, the versions required by the products, and
 * the x64 and x86 upgrade codes. It also builds a display name from an upgrade code and an
 * optional version. The name starts from the resource format filled with 2015. It adds an
 * architecture suffix when the code matches one of the two known codes, then the version limited
 * to three parts.
 */
using System;
using EvveVex.SmartDeployment.Common.Entity;

namespace EvveVex.SmartDeployment.Templates.Helpers
{
    public static class VisualCPrerequisites
    {
        public static readonly Version VisualC2015Version = new Version("14.0.23026.0");
        public static readonly Version VisualC2015U1Version = new Version("14.0.23506.0");
        public static readonly Version VisualC2015U2Version = new Version("14.0.23918.0");
        public static readonly Version VisualC2015U3Version = new Version("14.0.24210.0");

        /// <summary>
        /// Both product requirements point to Update 3, so raising one means changing only its
        /// alias.
        /// </summary>
        public static readonly Version SsvVisualC2015Version = VisualC2015U3Version;
        public static readonly Version WikVisualC2015Version = VisualC2015U3Version;

        public static readonly Guid VisualC2015X64UpgradeCode = new Guid("C146EF48-4D31-3C3D-A2C5-1E91AF8A0A9B");
        public static readonly Guid VisualC2015X86UpgradeCode = new Guid("F899BAD3-98ED-308E-A905-56B5338963FF");

        public static String GetDisplayName(Guid upgradeCode, Version version = null)
        {
            String result = String.Format(Resources.VisualCNameFormat, 2015);

            String arch = "";
            // An upgrade code that matches neither constant adds no architecture suffix.
            if (upgradeCode == VisualC2015X64UpgradeCode)
            {
                arch = "(x64)";
            }
            else if(upgradeCode == VisualC2015X86UpgradeCode)
            {
                arch = "(x86)";
            }
            if (!String.IsNullOrWhiteSpace(arch))
            {
                result = String.Format("{0} {1}", result, arch);
            }
            if (version != null)
            {
                // ToString(3) drops the revision. For example, x64 with 14.0.24210.0 gives "<name>
                // (x64) - 14.0.24210".
                return String.Format("{0} - {1}", result, version.ToString(3));
            }
            return result;
        }
    }
}
