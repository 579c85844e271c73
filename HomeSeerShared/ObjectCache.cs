using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace HomeSeerShared
{
    /// <summary>
    /// A small cache of built objects by key. An entry is found only while it is not expired
    /// and was stored with the same change count; beyond the maximum the oldest entries go.
    /// Thread-safe.
    /// </summary>
    public class ObjectCache<T>
    {
        private class Entry
        {
            public T Value;
            public long ChangeCount;
            public DateTime StoredUtc;
            public long Sequence;
        }

        private readonly object cacheLock = new object();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly int maxEntries;
        private readonly TimeSpan timeout;
        private long sequence;

        public ObjectCache(CacheSettings settings)
            : this(settings.MaxEntries, settings.TimeoutSeconds)
        {
        }

        public ObjectCache(int maxEntries, long timeoutSeconds)
        {
            this.maxEntries = Math.Max(1, maxEntries);
            timeout = timeoutSeconds > 0 ? TimeSpan.FromSeconds(timeoutSeconds) : TimeSpan.MaxValue;
        }

        /// <summary>
        /// A key from the parts. Collections are expanded into their contents (sets and other
        /// unordered collections sorted), so two sets with the same members give the same key
        /// and different members different keys.
        /// </summary>
        public string BuildKey(params object[] parts)
        {
            StringBuilder key = new StringBuilder();
            foreach (object part in parts ?? new object[0])
            {
                AppendPart(key, part);
            }
            return key.ToString();
        }

        public bool Get(string key, long changeCount, out T value)
        {
            lock (cacheLock)
            {
                if (key != null && entries.TryGetValue(key, out Entry entry))
                {
                    if (DateTime.UtcNow - entry.StoredUtc > timeout)
                    {
                        entries.Remove(key);
                    }
                    else if (entry.ChangeCount == changeCount)
                    {
                        value = entry.Value;
                        return true;
                    }
                }
            }
            value = default(T);
            return false;
        }

        public void Put(string key, long changeCount, T value)
        {
            if (key == null)
            {
                return;
            }
            lock (cacheLock)
            {
                entries[key] = new Entry { Value = value, ChangeCount = changeCount, StoredUtc = DateTime.UtcNow, Sequence = ++sequence };
                while (entries.Count > maxEntries)
                {
                    string oldest = entries.OrderBy(e => e.Value.Sequence).First().Key;
                    entries.Remove(oldest);
                }
            }
        }

        /// <summary>
        /// Each part is written with its length, so parts cannot run into each other.
        /// </summary>
        private static void AppendPart(StringBuilder key, object part)
        {
            if (part == null)
            {
                key.Append("~;");
                return;
            }
            if (part is string text)
            {
                key.Append(text.Length).Append(':').Append(text).Append(';');
                return;
            }
            if (part is IEnumerable items)
            {
                List<string> rendered = new List<string>();
                foreach (object item in items)
                {
                    StringBuilder itemKey = new StringBuilder();
                    AppendPart(itemKey, item);
                    rendered.Add(itemKey.ToString());
                }
                if (!(part is IList))
                {
                    rendered.Sort(StringComparer.Ordinal);
                }
                key.Append('[').Append(rendered.Count).Append(':');
                foreach (string item in rendered)
                {
                    key.Append(item);
                }
                key.Append("];");
                return;
            }
            string value = part is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : part.ToString() ?? "";
            key.Append(value.Length).Append(':').Append(value).Append(';');
        }
    }
}
