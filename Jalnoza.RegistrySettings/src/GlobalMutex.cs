/*
 * A named, system-wide mutex in the Global\ name space, held until the object Acquire returns is
 * disposed. Acquire waits up to the timeout and throws TimeoutException when the mutex can't be
 * had; a mutex abandoned by a dead process counts as acquired.
 */
using System;
using System.Threading;

namespace Jalnoza.GlobalMutex
{
    public sealed class GlobalMutex : IDisposable
    {
        private readonly Mutex _mutex;

        private GlobalMutex(Mutex mutex)
        {
            _mutex = mutex;
        }

        public static GlobalMutex Acquire(TimeSpan timeout, string name)
        {
            var mutex = new Mutex(false, "Global\\" + name);
            try
            {
                if (!mutex.WaitOne(timeout))
                {
                    throw new TimeoutException($"Could not acquire the mutex {name} within {timeout}");
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died while holding it; the wait still made it ours.
            }
            catch
            {
                mutex.Dispose();
                throw;
            }

            return new GlobalMutex(mutex);
        }

        public void Dispose()
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
