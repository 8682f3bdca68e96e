// Stand-in for the maker's Braroro.Mizar.TC.Libs.Abstractions.Util types.
using System;
using System.Collections.Concurrent;

namespace Braroro.Mizar.TC.Libs.Abstractions.Util
{
    /// <summary>
    /// Due time and period of a task's timer.
    /// </summary>
    public class TimerOptions
    {
        /// <summary>
        /// Gets or sets the delay before the first tick.
        /// </summary>
        public TimeSpan DueTime { get; set; }

        /// <summary>
        /// Gets or sets the time between ticks.
        /// </summary>
        public TimeSpan Period { get; set; }
    }

    /// <summary>
    /// One lock per key, so work on different keys runs in parallel.
    /// </summary>
    public class MultipleLock
    {
        private readonly ConcurrentDictionary<object, object> locks = new ConcurrentDictionary<object, object>();

        /// <summary>
        /// Runs the action holding the lock of the key.
        /// </summary>
        public void Lock<TKey>(TKey key, Action<TKey> action)
        {
            lock (this.locks.GetOrAdd(key, _ => new object()))
            {
                action(key);
            }
        }
    }
}
