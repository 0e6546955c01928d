/*
 * Update availability states; Unknown is zero, so it is the default value.
 */
namespace EvveVex.SmartDeployment.Templates.Update
{
    public enum UpdateAvailability
    {
        Unknown = 0,
        Available = 1,
        NotAvailable = 2,
        NotSupported = 3
    }
}
