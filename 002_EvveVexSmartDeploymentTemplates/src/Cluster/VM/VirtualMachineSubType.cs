/*
 * VM generation choices whose values equal the generation number. No member has value 0, so the
 * default value matches neither.
 */
namespace EvveVex.SmartDeployment.Templates.Cluster.VM
{
    public enum VirtualMachineSubType
    {
        Generation1 = 1,
        Generation2 = 2
    }
}
