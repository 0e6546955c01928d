/*
 * Command-line switch strings for an after-reboot run and unattended mode.
 */
namespace EvveVex.SmartDeployment.Engine.Workflow
{
    public static class CommandParameter
    {
        public const string AfterReboot = "-r";
        public const string Unattended = "-unattended";
    }
}
