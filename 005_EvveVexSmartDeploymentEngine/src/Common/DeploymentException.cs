using System;

namespace EvveVex.SmartDeployment.Common
{
    /// <summary>
    /// A deployment that cannot go on because its configuration or inventory is wrong; the message
    /// tells the user what to correct.
    /// </summary>
    public class DeploymentException : Exception
    {
        public DeploymentException(string message)
            : base(message)
        {
        }
    }
}
