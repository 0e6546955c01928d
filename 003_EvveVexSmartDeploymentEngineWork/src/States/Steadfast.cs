/*
 * Generic save/restore and mount counting shared by engine objects. A state type S turns an owner
 * O into a fresh snapshot and applies itself back to it. Mount and Unmount nest: only the
 * outermost call runs the hooks, renews Version and opens or closes the gate that CompareVersion
 * waits on. FireEvent raises events only while mounted.
 */
using System;
using System.Threading;

namespace EvveVex.SmartDeployment.Engine.Workflow.States
{
    public interface IState<O, S>
        where S : IState<O, S>
    {
        S ToState(O obj);

        void FromState(O obj);
    }

    public abstract class Stateable<O, S>
        where O : Stateable<O, S>
        where S : IState<O, S>, new()
    {
        private ManualResetEvent _mountState = new ManualResetEvent(false);
        private int? _mountCounter;

        /// <summary>
        /// False before the first Mount, because a null counter does not compare as greater than
        /// zero.
        /// </summary>
        public bool IsMounted => _mountCounter > 0;
        public Guid Version;

        protected void FireEvent(Delegate ev, params object[] args)
        {
            if (IsMounted && ev != null)
                ev.DynamicInvoke(args);
        }

        /// <summary>
        /// Blocks while unmounted, then tells whether the given version was taken during the
        /// current mount; each outermost Mount issues a new one.
        /// </summary>
        public bool CompareVersion(Guid version)
        {
            _mountState.WaitOne();
            return version == this.Version;
        }

        public void Mount(bool isFull = true)
        {
            if (!_mountCounter.HasValue)
                _mountCounter = 0;

            if (_mountCounter == 0)
            {
                BeforeMount(isFull);
                _mountCounter++;
                Version = Guid.NewGuid();
                _mountState.Set();
                AfterMount(isFull);
            }
            else
                _mountCounter++;
        }

        public void Unmount(bool isFull = true)
        {
            // An Unmount before any Mount still runs the unmount hooks once.
            if (!_mountCounter.HasValue)
                _mountCounter = 1;

            if (_mountCounter == 1)
            {//Last time we call it!
                _mountState.Reset();
                BeforeUnmount(isFull);
                _mountCounter--;
                AfterUnmount(isFull);
            }
            else
                _mountCounter--;
        }

        public S ToState()
        {
            return new S().ToState(this as O);
        }

        public void FromState(S state)
        {
            state.FromState(this as O);
        }

        protected virtual void BeforeUnmount(bool isFull) { }
        protected virtual void AfterUnmount(bool isFull) { }
        protected virtual void BeforeMount(bool isFull) { }
        protected virtual void AfterMount(bool isFull) { }
    }
}
