using HomeSeerAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HomeSeerShared.ApiCaches
{
    /// <summary>
    /// The device tags kept by a tagging plug-in, asked through HomeSeer's PluginFunction and
    /// kept for a time. When no plug-in answers there are no tags.
    /// </summary>
    public class TagsApiCache
    {
        /// <summary>
        /// The plug-in asked for tags.
        /// </summary>
        internal const string PLUGIN_NAME = "Tags";
        internal const string PROC_GET_TAGS_AND_DEVICES = "GetTagsAndDevices";

        private readonly object cacheLock = new object();
        private readonly TimeSpan timeToLive;
        private Dictionary<string, ISet<int>> tags;
        private long changeCount;
        private DateTime readUtc;

        public TagsApiCache(TimeSpan timeToLive)
        {
            this.timeToLive = timeToLive;
        }

        /// <summary>
        /// Each tag with the references of its devices (a copy), and the tag owner's change
        /// count. An empty dictionary and 0 when no plug-in answers.
        /// </summary>
        public Dictionary<string, ISet<int>> GetTagsAndDevices(IHSApplication hs, bool forceRefresh, out long changeCount)
        {
            lock (cacheLock)
            {
                Refresh(hs, forceRefresh);
                changeCount = this.changeCount;
                return tags.ToDictionary(t => t.Key, t => (ISet<int>)new HashSet<int>(t.Value), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The references of the devices with the tag (compared ignoring case); never null.
        /// </summary>
        public IEnumerable<int> GetDevicesForTag(IHSApplication hs, string tag, bool forceRefresh)
        {
            lock (cacheLock)
            {
                Refresh(hs, forceRefresh);
                if (tag != null && tags.TryGetValue(tag, out ISet<int> devices))
                {
                    return devices.ToList();
                }
                return new List<int>();
            }
        }

        /// <summary>
        /// Asks again when forced, never asked or older than the time to live. The answer is a
        /// list of { change count, dictionary of tag to device references }.
        /// </summary>
        private void Refresh(IHSApplication hs, bool forceRefresh)
        {
            DateTime now = DateTime.UtcNow;
            if (!forceRefresh && tags != null && now - readUtc <= timeToLive)
            {
                return;
            }

            Dictionary<string, ISet<int>> newTags = new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase);
            long newChangeCount = 0;
            object answer = hs?.PluginFunction(PLUGIN_NAME, "", PROC_GET_TAGS_AND_DEVICES, new object[0]);
            if (answer is IList list && list.Count >= 2 && list[1] is IDictionary dictionary)
            {
                try
                {
                    newChangeCount = Convert.ToInt64(list[0], CultureInfo.InvariantCulture);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        string tag = entry.Key as string;
                        if (String.IsNullOrEmpty(tag))
                        {
                            continue;
                        }
                        HashSet<int> devices = new HashSet<int>();
                        if (entry.Value is IEnumerable refs)
                        {
                            foreach (object r in refs)
                            {
                                devices.Add(Convert.ToInt32(r, CultureInfo.InvariantCulture));
                            }
                        }
                        newTags[tag] = devices;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    // An answer in another form counts as no answer.
                    newTags.Clear();
                    newChangeCount = 0;
                }
            }

            tags = newTags;
            changeCount = newChangeCount;
            readUtc = now;
        }
    }
}
