/*
 * Reboot settings: the server to operate on, whether to skip waiting for boot, and an optional
 * request time.
 */
using System;

namespace EvveVex.SmartDeployment.Templates.Config
{
    public interface IRebootConfiguration
    {
        StorableConnectionData OperationalServer { get; set; }

        bool NotWaitUntilBoot { get; set; }

        DateTime? RebootRequestTime { get; set; }
    }
}
