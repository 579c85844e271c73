using System;
using System.Collections.Generic;
using System.Linq;

namespace HomeSeerShared.Util
{
    /// <summary>
    /// A dictionary whose entries expire: an entry is kept for at least timeToLiveMin after it
    /// was set and is gone once that time has passed. Thread-safe.
    /// </summary>
    public class TimeoutDictionary<TKey, TValue>
    {
        private readonly object dictionaryLock = new object();
        private readonly Dictionary<TKey, (TValue Value, DateTime SetUtc)> entries = new Dictionary<TKey, (TValue, DateTime)>();
        private readonly IDateTimeProvider dateTimeProvider;
        private readonly TimeSpan timeToLive;

        public TimeoutDictionary(IDateTimeProvider dateTimeProvider, TimeSpan timeToLiveMin)
        {
            this.dateTimeProvider = dateTimeProvider ?? new UtcDateTimeProvider();
            timeToLive = timeToLiveMin;
        }

        /// <summary>
        /// True when the key is present and has not expired.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            lock (dictionaryLock)
            {
                return TryGetLive(key, out TValue value);
            }
        }

        /// <summary>
        /// Get throws KeyNotFoundException for a missing or expired key; set stores the value and
        /// starts its time to live again.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                lock (dictionaryLock)
                {
                    if (!TryGetLive(key, out TValue value))
                    {
                        throw new KeyNotFoundException();
                    }
                    return value;
                }
            }
            set
            {
                lock (dictionaryLock)
                {
                    RemoveExpired();
                    entries[key] = (value, dateTimeProvider.UtcNow);
                }
            }
        }

        private bool TryGetLive(TKey key, out TValue value)
        {
            if (entries.TryGetValue(key, out var entry))
            {
                if (!IsExpired(entry.SetUtc))
                {
                    value = entry.Value;
                    return true;
                }
                entries.Remove(key);
            }
            value = default(TValue);
            return false;
        }

        private bool IsExpired(DateTime setUtc)
        {
            return dateTimeProvider.UtcNow - setUtc > timeToLive;
        }

        private void RemoveExpired()
        {
            foreach (TKey key in entries.Where(e => IsExpired(e.Value.SetUtc)).Select(e => e.Key).ToList())
            {
                entries.Remove(key);
            }
        }
    }
}
