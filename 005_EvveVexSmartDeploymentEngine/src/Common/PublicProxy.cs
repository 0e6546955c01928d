using System;
using System.Collections.Concurrent;

namespace EvveVex.SmartDeployment.Common
{
    /// <summary>
    /// The connections that stay open for the whole run (proxies to remote services); the engine
    /// closes them all when it stops.
    /// </summary>
    public static class PublicProxy
    {
        private static readonly ConcurrentQueue<IDisposable> _proxies = new ConcurrentQueue<IDisposable>();

        public static void Register(IDisposable proxy)
        {
            _proxies.Enqueue(proxy);
        }

        public static void DisconnectAll()
        {
            while (_proxies.TryDequeue(out var proxy))
                proxy.Dispose();
        }
    }
}
