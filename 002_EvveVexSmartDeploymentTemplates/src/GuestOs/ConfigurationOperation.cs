/*
 * Guest OS edit operations. AddOrUpdate shares Add's value of 1, so the two cannot be told apart
 * at run time.
 */
namespace EvveVex.SmartDeployment.Templates.GuestOs
{
    public enum ConfigurationOperation
    {
        None,
        Add,
        Remove,
        Edit,
        AddOrUpdate = Add
    }
}
