/*
 * Hands out one shared, reference-counted object per key, so callers asking for the same key get
 * the same instance, which they can lock on and must dispose once per request. All counting and
 * dictionary changes happen under a single root lock. An entry leaves the dictionary when its
 * count returns to zero, so a later request for that key creates a fresh object.
 */
namespace Elratix.APSCommon.WebApi
{
    using System;
    using System.Collections.Generic;

    public class LockHelper<T>
    {
        private readonly object _rootLockObject = new object();
        private readonly Dictionary<T, LockItem> _lockObjects = new Dictionary<T, LockItem>();

        public IDisposable GetLockObject(T key)
        {
            LockItem result;

            lock (_rootLockObject)
            {
                if (!this._lockObjects.TryGetValue(key, out result))
                {
                    result = new LockItem(this, key);
                    this._lockObjects.Add(key, result);
                }
                else
                {
                    // Called only while the root lock is held, so the counter needs no lock of its
                    // own.
                    result.Increase();
                }
            }

            return result;
        }

        private class LockItem : IDisposable
        {
            private readonly LockHelper<T> _helper;
            private readonly T _lockObject;
            private int _counter;

            public LockItem(LockHelper<T> helper, T lockObject)
            {
                this._helper = helper;
                this._lockObject = lockObject;
                this._counter = 1;
            }

            public void Increase()
            {
                this._counter++;
            }

            public void Dispose()
            {
                lock (this._helper._rootLockObject)
                {
                    if (--this._counter == 0)
                    {
                        this._helper._lockObjects.Remove(this._lockObject);
                    }
                }
            }
        }
    }
}
