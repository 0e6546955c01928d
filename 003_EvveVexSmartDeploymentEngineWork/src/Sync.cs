/*
 * Detects another running instance through a machine-wide named mutex.
 */
using System.Threading;

namespace EvveVex.SmartDeployment.Engine.Workflow
{
    public class Sync
    {
        private static string appGuid = "DCF0600F-F6E3-495C-9CEB-0616BDDB02D7";

        private Mutex mutex;

        internal void Start()
        {
        }

        internal void Stop()
        {
            if (mutex != null)
                mutex.Dispose();
        }

        public bool IsStarted
        {
            get
            {
                // Opens the Global mutex and tries to take it without waiting. True means another
                // holder has it; otherwise this instance holds it until Stop disposes it.
                mutex = new Mutex(false, "Global\\" + appGuid);
                return !mutex.WaitOne(0, false);
            }
        }
    }
}
