/*
 * Caches a value pulled from a getter and calls a callback only when a refresh finds the value
 * changed.
 */
using System;

namespace EvveVex.SmartDeployment.Engine.Workflow.Sinks
{
    public class SinkableProperty<T>
    {
        public T Data
        {
            get
            {
                // A first read pulls the value without raising the event; only Update notifies.
                if (!_init)
                {
                    _data = _getData();
                    _init = true;
                }
                return _data;
            }
            private set
            {
                // A value that was never initialised always fires the event. For a reference T, a
                // null _data is compared without throwing.
                if (!_init || !object.Equals(_data, value))
                {
                    _data = value;
                    _init = true;
                    _event();
                }
            }
        }

        private bool _init;
        private T _data;
        private Func<T> _getData;
        private Action _event;

        public SinkableProperty(Func<T> getData, Action evt)
        {
            _getData = getData;
            _event = evt;
        }

        public void Update()
        {
            // Example: the cache holds false and the getter gives false, so nothing fires; the
            // getter gives true, so the event fires once.
            Data = _getData();
        }

        public void Reset()
        {
            // Only clears the flag: the next read re-pulls the value quietly, and the next Update
            // always fires.
            _init = false;
        }
    }
}
