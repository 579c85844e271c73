// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a one-to-one map
// usable from either side. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace TuyaSmart.Util
{
    /// <summary>
    /// A one-to-one map. Reverse is the same map seen from the values: both share the same two
    /// dictionaries, so a change through either side shows in both.
    /// </summary>
    public class BiDirectionalDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> forward;
        private readonly Dictionary<TValue, TKey> backward;

        public BiDirectionalDictionary()
        {
            forward = new Dictionary<TKey, TValue>();
            backward = new Dictionary<TValue, TKey>();
            Reverse = new BiDirectionalDictionary<TValue, TKey>(backward, forward, this);
        }

        private BiDirectionalDictionary(Dictionary<TKey, TValue> forward, Dictionary<TValue, TKey> backward, BiDirectionalDictionary<TValue, TKey> reverse)
        {
            this.forward = forward;
            this.backward = backward;
            Reverse = reverse;
        }

        public BiDirectionalDictionary<TValue, TKey> Reverse { get; }

        public ICollection<TKey> Keys
        {
            get { return forward.Keys; }
        }

        public TValue this[TKey key]
        {
            get { return forward[key]; }
        }

        /// <summary>
        /// Throws ArgumentException when the key or the value is already there.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (forward.ContainsKey(key))
            {
                throw new ArgumentException($"The key {key} is already present");
            }
            if (backward.ContainsKey(value))
            {
                throw new ArgumentException($"The value {value} is already present");
            }
            forward.Add(key, value);
            backward.Add(value, key);
        }

        public bool ContainsKey(TKey key)
        {
            return forward.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return forward.TryGetValue(key, out value);
        }

        /// <summary>
        /// Removes the key and its value; false when the key is not there.
        /// </summary>
        public bool Remove(TKey key)
        {
            if (!forward.TryGetValue(key, out TValue value))
            {
                return false;
            }
            forward.Remove(key);
            backward.Remove(value);
            return true;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return forward.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
