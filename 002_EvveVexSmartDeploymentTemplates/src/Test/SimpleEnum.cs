/*
 * Two-member enum in the test namespace: Zero is 0 and One is 1.
 */
namespace EvveVex.SmartDeployment.Templates.Test
{
    public enum SimpleEnum
    {
        Zero,
        One
    }
}
