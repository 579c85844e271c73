namespace HomeSeerShared
{
    /// <summary>
    /// Size and lifetime of an ObjectCache.
    /// </summary>
    public class CacheSettings
    {
        public CacheSettings(int maxEntries, long timeoutSeconds)
        {
            MaxEntries = maxEntries;
            TimeoutSeconds = timeoutSeconds;
        }

        public int MaxEntries { get; }

        /// <summary>
        /// How long an entry stays valid; 0 or less means no time limit.
        /// </summary>
        public long TimeoutSeconds { get; }
    }
}
