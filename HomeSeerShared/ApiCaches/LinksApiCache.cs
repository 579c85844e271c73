using HomeSeerAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace HomeSeerShared.ApiCaches
{
    /// <summary>
    /// Device links kept by a linking plug-in, asked through HomeSeer's PluginFunction and kept
    /// for a time. When no plug-in answers there are no links.
    /// </summary>
    public class LinksApiCache
    {
        /// <summary>
        /// The plug-in asked for links.
        /// </summary>
        internal const string PLUGIN_NAME = "Links";
        internal const string PROC_GET_API_VERSION = "GetApiVersion";
        internal const string PROC_GET_CROSS_LINKED_PEERS = "GetCrossLinkedPeers";

        private readonly object cacheLock = new object();
        private readonly TimeSpan timeToLive;
        private readonly Dictionary<(int, bool, bool), (IList<object> Peers, DateTime ReadUtc)> peers = new Dictionary<(int, bool, bool), (IList<object>, DateTime)>();
        private bool? exists;
        private DateTime existsReadUtc;

        public LinksApiCache(TimeSpan timeToLive)
        {
            this.timeToLive = timeToLive;
        }

        /// <summary>
        /// True when the links plug-in answers.
        /// </summary>
        public bool RendarenLinksExists(IHSApplication hs)
        {
            lock (cacheLock)
            {
                DateTime now = DateTime.UtcNow;
                if (exists == null || now - existsReadUtc > timeToLive)
                {
                    exists = hs?.PluginFunction(PLUGIN_NAME, "", PROC_GET_API_VERSION, new object[0]) != null;
                    existsReadUtc = now;
                }
                return exists.Value;
            }
        }

        /// <summary>
        /// The devices linked to deviceRef as { 1L, ISet&lt;int&gt; peers, bool do-not-cache },
        /// or null when the links plug-in does not answer.
        /// </summary>
        public IList<object> GetCrossLinkedPeers(IHSApplication hs, int deviceRef, bool includeIndirectLinks, bool controlLinksOnly)
        {
            var key = (deviceRef, includeIndirectLinks, controlLinksOnly);
            lock (cacheLock)
            {
                DateTime now = DateTime.UtcNow;
                if (peers.TryGetValue(key, out var cached) && now - cached.ReadUtc <= timeToLive)
                {
                    return cached.Peers;
                }

                object answer = hs?.PluginFunction(PLUGIN_NAME, "", PROC_GET_CROSS_LINKED_PEERS, new object[] { deviceRef, includeIndirectLinks, controlLinksOnly });
                IList<object> result = ToPeers(answer);
                if (result == null)
                {
                    peers.Remove(key);
                }
                else
                {
                    peers[key] = (result, now);
                }
                return result;
            }
        }

        private static IList<object> ToPeers(object answer)
        {
            if (!(answer is IList list) || list.Count < 3)
            {
                return null;
            }
            try
            {
                HashSet<int> refs = new HashSet<int>();
                if (list[1] is IEnumerable items)
                {
                    foreach (object item in items)
                    {
                        refs.Add(Convert.ToInt32(item, CultureInfo.InvariantCulture));
                    }
                }
                return new List<object>
                {
                    Convert.ToInt64(list[0], CultureInfo.InvariantCulture),
                    (ISet<int>)refs,
                    Convert.ToBoolean(list[2], CultureInfo.InvariantCulture),
                };
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                // An answer in another form counts as no answer.
                return null;
            }
        }
    }
}
