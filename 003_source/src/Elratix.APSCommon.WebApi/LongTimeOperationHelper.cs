/*
 * Runs at most one task per resource-and-operation key at a time and lets later callers share it,
 * either by waiting with a timeout or by awaiting. A scheduled task stays in a static dictionary
 * until it finishes. Its continuation then moves it into the web cache for one minute, so callers
 * arriving just after completion still get the result, and scheduling the key anew evicts that
 * cached copy. Callback-based operations park on a per-key semaphore object until
 * SetCallbackBasedOperationResult or CancelCallbackBasedOperation releases it from another
 * request. Keys join resource id and operation name with an underscore, and each TResult gets its
 * own static state.
 */
namespace Elratix.APSCommon.WebApi
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Caching;

    using Elratix.APSCommon.WebApi.Models;

    public static class LongTimeOperationHelper<TResult>
    {
        /// <summary>
        /// Holds running operations; every reader and writer here locks on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, Task<TResult>> Operations = new Dictionary<string, Task<TResult>>();
        /// <summary>
        /// Pending callback waiters by key, guarded by locking the dictionary; an entry lives from
        /// the first wait until the callback result is read.
        /// </summary>
        private static readonly Dictionary<string, CallbackResult> SyncObjects = new Dictionary<string, CallbackResult>();

        public static void ScheduleOperation<T>(T resource, string operationName, Func<T, Task<TResult>> operation)
            where T: APSResource
        { 
            ScheduleOperationInternal(resource.APS.Id, operationName, () => operation(resource));
        }

        public static void ScheduleOperation(string resourceId, string operationName, Func<Task<TResult>> operation)
        {
            ScheduleOperationInternal(resourceId, operationName, operation);
        }

        private static Task<TResult> ScheduleOperationInternal(string resourceId, string operationName, Func<Task<TResult>> operation)
        {
            // E.g. resource r1 and operation Sync give key r1_Sync.
            var operationKey = string.Format("{0}_{1}", resourceId, operationName);

            lock (Operations)
            {
                Task<TResult> operationTask;
                // A running operation for the key is returned as is and the new delegate is never
                // invoked, so duplicate requests share one task.
                if (Operations.TryGetValue(operationKey, out operationTask))
                {
                    return operationTask;
                }

                // The delegate runs inside the lock, so its synchronous part blocks every other
                // scheduling and lookup until it returns its task.
                operationTask = operation();

                operationTask = operationTask.ContinueWith(
                    t =>
                        {
                            // Reads the stored, wrapped task rather than t, so the cache holds the
                            // same task that callers already share. Taking the lock also keeps
                            // this from reading the entry before the scheduling call has added it
                            // and released the lock.
                            lock (Operations)
                            {
                                // Add completed operation to the cache to allow while performing other operations.
                                HttpRuntime.Cache.Add(
                                    GetWebCacheKey(operationKey),
                                    Operations[operationKey],
                                    null,
                                    DateTime.Now.AddMinutes(1),
                                    Cache.NoSlidingExpiration,
                                    CacheItemPriority.Normal,
                                    null);

                                // Once the entry is removed, lookups fall back to the cached copy,
                                // which expires one minute after completion.
                                Operations.Remove(operationKey);
                            }

                            // If the operation faulted, reading Result rethrows its error inside
                            // an AggregateException, so the shared task faults too.
                            return t.Result;
                        });

                Operations.Add(operationKey, operationTask);

                // Ensure that operation with currently scheduled is removed from Web Cache.
                HttpRuntime.Cache.Remove(GetWebCacheKey(operationKey));

                return operationTask;
            }
        }

        public static TResult WaitOperationResult(
            string resourceId,
            string operationName,
            Func<Task<TResult>> operation,
            TimeSpan timeout,
            Func<TResult> timeoutExpiredResult)
        {
            var operationTask = GetOperationTask(resourceId, operationName, operation);

            // Wait throws if the operation faulted rather than returning false; a timeout leaves
            // the operation running for later callers.
            if (operationTask.Wait(timeout))
            {
                return operationTask.Result;
            }
            else
            {
                return timeoutExpiredResult();
            }
        }

        public static async Task<TResult> WaitOperationResultAsync(string resourceId, string operationName, Func<Task<TResult>> operation, TimeSpan timeout, Func<TResult> timeoutExpiredResult)
        {
            var operationTask = GetOperationTask(resourceId, operationName, operation);

            var timeoutTask = Task.Delay(timeout);

            // WhenAny does not throw for a faulted operation; the fault surfaces when Result is
            // read below. The delay keeps running after the operation wins.
            var result = await Task.WhenAny(operationTask, timeoutTask);

            if (result == operationTask)
            {
                return operationTask.Result;
            }
            else
            {
                return timeoutExpiredResult();
            }
        }

        private static Task<TResult> GetOperationTask(string resourceId, string operationName, Func<Task<TResult>> operation)
        {
            var operationKey = string.Format("{0}_{1}", resourceId, operationName);

            lock (Operations)
            {
                Task<TResult> operationTask;
                // Lookup order is: running operation, then a result cached within the last minute,
                // then a fresh schedule with the given delegate.
                if (!Operations.TryGetValue(operationKey, out operationTask))
                {
                    operationTask = HttpRuntime.Cache[GetWebCacheKey(operationKey)] as Task<TResult>;
                }

                if (operationTask == null)
                {
                    operationTask = ScheduleOperationInternal(resourceId, operationName, operation);
                }

                return operationTask;
            }
        }

        public static void ScheduleCallbackBasedOperation(string resourceId, string operationName)
        {
            // The delegate only builds a waiter; nothing completes until a matching Set or Cancel
            // call arrives.
            var operation = GetCallbackBasedOperation(resourceId, operationName);

            ScheduleOperationInternal(resourceId, operationName, operation);
        }

        private static Func<Task<TResult>> GetCallbackBasedOperation(string resourceId, string operationName)
        {
            return new Func<Task<TResult>>(
                () =>
                    {
                        CallbackResult syncObject;
                        var syncObjectKey = string.Format("{0}_{1}", resourceId, operationName);

                        lock (SyncObjects)
                        {
                            // An existing waiter for the key is reused rather than replaced.
                            if (!SyncObjects.TryGetValue(syncObjectKey, out syncObject))
                            {
                                syncObject = new CallbackResult();
                                SyncObjects.Add(syncObjectKey, syncObject);
                            }
                        }

                        return syncObject.GetAsync().ContinueWith(
                            (task) =>
                            {
                                lock (SyncObjects)
                                {
                                    // The waiter is dropped and disposed after the result is read,
                                    // so a Set arriving afterwards finds nothing and has no
                                    // effect.
                                    SyncObjects.Remove(syncObjectKey);
                                }

                                syncObject.Dispose();

                                return task.Result;
                            });
                    });
        }

        public static TResult WaitCallbackBasedOperationResult(
            string resourceId, 
            string operationName,
            Func<Func<Task<TResult>>, Task<TResult>> checkOperation,
            TimeSpan timeout, 
            Func<TResult> timeoutExpiredResult)
        {
            // checkOperation is handed the delegate that builds a callback waiter and returns the
            // task to share; it may call that delegate or supply another task.
            return WaitOperationResult(
                resourceId,
                operationName,
                () => checkOperation(GetCallbackBasedOperation(resourceId, operationName)),
                timeout,
                timeoutExpiredResult);
        }

        public static async Task<TResult> WaitCallbackBasedOperationResultAsync(
            string resourceId,
            string operationName,
            Func<Func<Task<TResult>>, Task<TResult>> checkOperation,
            TimeSpan timeout,
            Func<TResult> timeoutExpiredResult)
        {
            return await WaitOperationResultAsync(
                resourceId,
                operationName,
                () => checkOperation(GetCallbackBasedOperation(resourceId, operationName)),
                timeout,
                timeoutExpiredResult);
        }

        /// <summary>
        /// Sets result for operation that is awaiting for callback.
        /// </summary>
        /// <param name="resourceId">Resource identifier.</param>
        /// <param name="operationName">Operation name.</param>
        /// <param name="result">The result.</param>
        public static void SetCallbackBasedOperationResult(string resourceId, string operationName, TResult result)
        {
            CallbackResult syncObject;
            var syncObjectKey = string.Format("{0}_{1}", resourceId, operationName);
            
            lock (SyncObjects)
            {
                // If no waiter is registered yet, the result is discarded; Set only reaches
                // callers already waiting.
                SyncObjects.TryGetValue(syncObjectKey, out syncObject);
            }

            if (syncObject != null)
            {
                syncObject.Set(result);
            }
        }

        /// <summary>
        /// Cancels callback based operation by setting error that should be raised in awaiting side.
        /// </summary>
        /// <param name="resourceId">Resource identifier.</param>
        /// <param name="operationName">Operation name.</param>
        /// <param name="error">The error.</param>
        public static void CancelCallbackBasedOperation(string resourceId, string operationName, Exception error)
        {
            CallbackResult syncObject;
            var syncObjectKey = string.Format("{0}_{1}", resourceId, operationName);
            
            lock (SyncObjects)
            {
                SyncObjects.TryGetValue(syncObjectKey, out syncObject);
            }

            if (syncObject != null)
            {
                syncObject.Cancel(error);
            }
        }

        private static string GetWebCacheKey(string operationKey)
        {
            // Prefixing with the closed generic type name keeps keys for different TResult types
            // apart in the shared web cache.
            return typeof (LongTimeOperationHelper<TResult>).FullName + operationKey;
        }

        private class CallbackResult : IDisposable
        {
            /// <summary>
            /// Starts at zero, so GetAsync waits until Set or Cancel releases it once.
            /// </summary>
            private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(0);
            private TResult _result;
            private Exception _error;

            public Task<TResult> GetAsync()
            {
                return _semaphore.WaitAsync().ContinueWith(
                    task =>
                        {
                            // An error set by Cancel wins over any result; it is thrown wrapped,
                            // so the caller's task faults.
                            if (this._error != null)
                            {
                                throw new CallbackWaitException(this._error);
                            }

                            return this._result;
                        });
            }

            public void Set(TResult result)
            {
                // The value is stored before Release, so the waiting continuation reads it.
                this._result = result;

                this._semaphore.Release();
            }

            public void Cancel(Exception error)
            {
                this._error = error;

                this._semaphore.Release();
            }

            public void Dispose()
            {
                this._semaphore.Dispose();
            }

            private class CallbackWaitException : Exception
            {
                /// <summary>
                /// Keeps the cancel error's message and carries the error itself as the inner
                /// exception.
                /// </summary>
                public CallbackWaitException(Exception innerException)
                    : base(innerException.Message, innerException)
                {
                }
            }
        }
    }
}
