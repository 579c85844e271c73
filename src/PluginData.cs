/*
 * Holds the plugin's shared state: the mappings, several caches, and global options loaded from
 * and saved to the "Defaults" section of the plugin's INI file. Account keeps one account's
 * credentials and string-valued settings, counting each stored change and raising a latch whose
 * getter returns and clears it. AccountState holds the accounts, sorted case-insensitively by id,
 * together with a task list and a cancellation source. AccountMappings maps account ids to their
 * Tuya device collections and caches lookups of single devices by id. Each collection is guarded
 * by locking that collection object.
 */
using HomeSeerShared.ApiCaches;
using HomeSeerShared.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static HomeSeerShared.HomeSeerSharedPluginBase;

namespace HSPI_RendarenTuya
{
    internal class PluginData : IDisposable
    {
        public const int HTML_CACHE_DEFAULT_ENTRY_COUNT = 256;
        public const long HTML_CACHE_DEFAULT_TIMEOUT_SECONDS = 300;

        readonly static internal TimeSpan DEVICE_FILTER_TIMEOUT = TimeSpan.FromSeconds(10);

        internal AccountState AccountState;
        internal AccountMappings AccountMappings;
        internal DeviceMappings DeviceMappings;

        internal bool DebugMode;
        internal bool RememberDeviceLocations;

        internal Dictionary<string, IList<Tuple<int, object, object>>> CachedDataPointsChanged;
        internal Dictionary<string, int> IniFileDeviceMappings;

        internal long DeviceConnectionChangedCount;
        internal TimeoutDictionary<int, IList<object>> RendarenLinksCache; //deviceRef -> Link (e.g. webpage/mjpeg) Info
        public static string Version = "1.x";

        internal bool GlobalDeleteLocalOnlyDevices;
        internal bool GlobalMqttOnly;
        internal bool GlobalUseEnergyApi;
        internal bool GlobalAutoRenameChildren;
        internal int GlobalLastStatusesToKeep;
        /// <summary>
        /// Reads each global option with its default as the INI fallback. An entry that exists but
        /// does not parse leaves false for a flag and 0 for the status count, because a failed
        /// TryParse writes the type's default. Any exception is swallowed, keeping whatever was
        /// read before it.
        /// </summary>
        public void ReadSettings(HSPI plugin)
        {
            try
            {
                bool.TryParse(plugin.HsApplication.GetINISetting("Defaults", ConfigPage.MQTT_ONLY, "false", plugin.IniFileName()), out this.GlobalMqttOnly);
                bool.TryParse(plugin.HsApplication.GetINISetting("Defaults", ConfigPage.USE_ENERGY_API, "true", plugin.IniFileName()), out this.GlobalUseEnergyApi);
                bool.TryParse(plugin.HsApplication.GetINISetting("Defaults", ConfigPage.AUTO_RENAME_CHILDREN, "true", plugin.IniFileName()), out this.GlobalAutoRenameChildren);
                bool.TryParse(plugin.HsApplication.GetINISetting("Defaults", ConfigPage.DELETE_LOCAL_ONLY_DEVICES, "false", plugin.IniFileName()), out this.GlobalDeleteLocalOnlyDevices);
                int defaultLastStatusesToKeep = 4;
                // This field is only set here; the constructor leaves it at 0.
                int.TryParse(plugin.HsApplication.GetINISetting("Defaults", ConfigPage.LAST_STATUSES_TO_KEEP, defaultLastStatusesToKeep.ToString(), plugin.IniFileName()), out this.GlobalLastStatusesToKeep);
                // An unknown level, or one equal to Int32.MinValue, which is the default that
                // Account.ResolveNullableLogLevelSetting returns, falls back to Info.
                if (!Enum.TryParse(plugin.HsApplication.GetINISetting("Defaults", ConfigPage.LOGGING_LEVEL, HomeSeerShared.HomeSeerSharedPluginBase.LogLevels.Info.ToString(), plugin.IniFileName()), out LogLevels logLevel) || (int)logLevel == Int32.MinValue)
                {
                    logLevel = HomeSeerShared.HomeSeerSharedPluginBase.LogLevels.Info;
                }
                plugin.LogLevel = logLevel;
            }
            catch { }
        }
        /// <summary>
        /// Saves the four flags and the plugin's current log level; any exception is swallowed.
        /// </summary>
        public void WriteSettings(HSPI plugin)
        {
            try
            {
                plugin.HsApplication.SaveINISetting("Defaults", ConfigPage.MQTT_ONLY, this.GlobalMqttOnly.ToString(), plugin.IniFileName());
                plugin.HsApplication.SaveINISetting("Defaults", ConfigPage.USE_ENERGY_API, this.GlobalUseEnergyApi.ToString(), plugin.IniFileName());
                plugin.HsApplication.SaveINISetting("Defaults", ConfigPage.AUTO_RENAME_CHILDREN, this.GlobalAutoRenameChildren.ToString(), plugin.IniFileName());
                plugin.HsApplication.SaveINISetting("Defaults", ConfigPage.DELETE_LOCAL_ONLY_DEVICES, this.GlobalDeleteLocalOnlyDevices.ToString(), plugin.IniFileName());
                plugin.HsApplication.SaveINISetting("Defaults", ConfigPage.LOGGING_LEVEL, plugin.LogLevel.ToString(), plugin.IniFileName());
            }
            catch { }
        }
        /// <summary>
        /// Convert Globals to "Token"-like value to automatically create new identifier for RendarenLinksCache
        /// </summary>
        public string GlobalsToCacheKey()
        {
            // Appends '1' for each set flag and ':' after every flag, so the key changes whenever
            // any flag changes. With the defaults (energy on, MQTT-only off, auto-rename on,
            // delete off) the key is "1::1::".
            StringBuilder builder = new StringBuilder();
            if (this.GlobalUseEnergyApi)
                builder.Append('1');
            builder.Append(':');
            if (this.GlobalMqttOnly)
                builder.Append('1');
            builder.Append(':');
            if (this.GlobalAutoRenameChildren)
                builder.Append('1');
            builder.Append(':');
            if (this.GlobalDeleteLocalOnlyDevices)
                builder.Append('1');
            builder.Append(':');
            return builder.ToString();
        }

        internal readonly long ParentDeviceStatusPairVersion = 6;
        internal readonly long ChildDeviceStatusPairVersion = 52;
        internal int TuyaSynchronizationMinutes = 10;
        internal int TuyaAcceleratedSynchronizationMinutesWhileLinking = 5;
        internal int TuyaSynchronizationLoopDelaySeconds = 30;
        internal int EnergyDeviceFlushMinutes = 15;
        [NonSerialized]
        protected readonly DisposeService<PluginData> DisposeService;
        [NonSerialized]
        internal LinksApiCache RendarenLinks;

        internal readonly string androidAccessId = "YOUR_ACCESS_ID";
        internal readonly string androidAccessKey = "YOUR_ACCESS_KEY";

        /// <summary>
        /// Starts every mapping and cache empty and sets the flags to the same defaults
        /// ReadSettings falls back to. AccountState stays null.
        /// </summary>
        internal PluginData()
        {
            // Dispose() calls DisposeService.Dispose(true); the callback given here only sets
            // DeviceMappings to null.
            DisposeService = new DisposeService<PluginData>(
                this,
                plugin =>
                {
                    DeviceMappings = null;
                });
            AccountState = null;
            AccountMappings = new AccountMappings();
            DeviceMappings = new DeviceMappings();
            DebugMode = false;
            RememberDeviceLocations = true;
            CachedDataPointsChanged = new Dictionary<string, IList<Tuple<int, object, object>>>();
            IniFileDeviceMappings = new Dictionary<string, int>();
            DeviceConnectionChangedCount = 0;
            // Built with a UTC clock and a timeToLiveMin of one minute, while RendarenLinks below
            // uses a five-minute time to live.
            RendarenLinksCache = new(new UtcDateTimeProvider(), timeToLiveMin: TimeSpan.FromMinutes(1));
            GlobalMqttOnly = false;
            GlobalUseEnergyApi = true;
            GlobalAutoRenameChildren = true;
            GlobalDeleteLocalOnlyDevices = false;
            RendarenLinks = new LinksApiCache(timeToLive: TimeSpan.FromMinutes(5));
        }
        public void Dispose()
        {
            DisposeService.Dispose(true);
        }
    }

    /// <summary>
    /// Parses typed values out of one string dictionary; ChangeCount rises with each stored change.
    /// </summary>
    internal class Account
    {
        /// <summary>
        /// Marked volatile so that a read on one thread sees the latest write from another.
        /// </summary>
        volatile bool _saveNeeded;
        public TuyaSmart.TuyaCredentials TuyaCredentials { get; private set; }
        private Dictionary<string, string> AccountConfiguration { get; set; }
        public long ChangeCount { get; private set; }
        /// <summary>
        /// A read returns the flag and clears it, so only the first read after it is raised sees
        /// true.
        /// </summary>
        public bool SaveNeededLatch
        {
            get { bool prev = _saveNeeded; _saveNeeded = false; return prev; }
            // The assigned value is ignored, and any assignment raises the flag.
            set { _saveNeeded = true;  }
        }
        internal Account(TuyaSmart.TuyaCredentials tuyaCredentials, Dictionary<string, string> accountConfiguration)
        {
            TuyaCredentials = tuyaCredentials;
            // The dictionary is copied, so later changes to the caller's dictionary do not reach
            // this account.
            AccountConfiguration = new Dictionary<string, string>(accountConfiguration);
            ChangeCount = 1;
            SaveNeededLatch = false;
        }
        public string AccountId
        {
            // Returns an empty string when there are no credentials.
            get { return (TuyaCredentials is null ? string.Empty : TuyaCredentials.AccountId); }
        }
        /// <summary>
        /// Bumps ChangeCount only when the key is new or its value differs; storing an identical
        /// value changes nothing.
        /// </summary>
        public void AddSetting(string key, string value)
        {
            lock (AccountConfiguration)
            {
                if (AccountConfiguration.TryGetValue(key, out string? oldValue))
                {
                    if (oldValue == value)
                        return;
                }
                AccountConfiguration[key] = value;
                ChangeCount++;
            }
        }
        public void AddSetting(string key, bool value)
        {
            AddSetting(key, value.ToString());
        }
        public void AddSetting(string key, long value)
        {
            AddSetting(key, value.ToString());
        }
        public string GetSetting(string key, string defaultValue = "")
        {
            lock (AccountConfiguration)
            {
                return AccountConfiguration.TryGetValue(key, out string? value) ? value : defaultValue;
            }
        }
        /// <summary>
        /// Accepts "true" or "false" in any case, and the numbers 0 and 1. Anything else, including
        /// a missing key read as "", yields defaultValue. Example: "1" gives true, "2" gives
        /// defaultValue.
        /// </summary>
        public bool GetBoolSetting(string key, bool defaultValue = false)
        {
            string value = GetSetting(key);
            if (bool.TryParse(value, out bool result))
            {
                return result;
            }
            if (Int32.TryParse(value, out int number))
            {
                if (number >= 0 && number <= 1)
                    return (number == 0 ? false : true);
            }
            return defaultValue;
        }
        /// <summary>
        /// A blank or missing value gives defaultValue, and so does any other unparsable text. "-1"
        /// gives null, "0" gives false and "1" gives true.
        /// </summary>
        public bool? GetNullableBoolSetting(string key, bool? defaultValue = null)
        {
            string value = GetSetting(key);
            if (String.IsNullOrWhiteSpace(value))
                return defaultValue;
            if (bool.TryParse(value, out bool result))
            {
                return result;
            }
            if (Int32.TryParse(value, out int number))
            {
                if (number >= -1 && number <= 1)
                    return (number == -1 ? (bool?)null : number == 0 ? false : true);
            }
            return defaultValue;
        }
        /// <summary>
        /// Enum.TryParse accepts case-sensitive member names and numeric strings, including numbers
        /// with no named member.
        /// </summary>
        public LogLevels? GetNullableLogLevelsSetting(string key, LogLevels? defaultValue = null)
        {
            string value = GetSetting(key);
            if (String.IsNullOrWhiteSpace(value))
                return defaultValue;
            if (Enum.TryParse<LogLevels>(value, out LogLevels result))
            {
                return result;
            }
            return defaultValue;
        }
        /// <summary>
        /// Returns long.MinValue when the key is missing or not a whole number, unless the caller
        /// passes another default.
        /// </summary>
        public long GetLongSetting(string key, long defaultValue = long.MinValue)
        {
            string value = GetSetting(key);
            return long.TryParse(value, out long result) ? result : defaultValue;
        }
        /// <summary>
        /// GetNullableBoolSetting is called without a default, so a missing, blank, unparsable or
        /// "-1" value all resolve to defaultValue.
        /// </summary>
        public bool ResolveNullableBoolSetting(string key, bool defaultValue = false)
        {
            bool? value = GetNullableBoolSetting(key);
            if (value is null)
                return defaultValue;
            return (bool)value;
        }
        /// <summary>
        /// The default, Int32.MinValue cast to LogLevels, is the value ReadSettings replaces with
        /// Info.
        /// </summary>
        public LogLevels ResolveNullableLogLevelSetting(string key, LogLevels defaultValue = (LogLevels)Int32.MinValue)
        {
            LogLevels? value = GetNullableLogLevelsSetting(key);
            if (value is null)
                return defaultValue;
            return (LogLevels)value;
        }
        /// <summary>
        /// Returns a copy, so callers can enumerate it while settings keep changing.
        /// </summary>
        public IList<KeyValuePair<string, string>> GetAllSettings()
        {
            lock (AccountConfiguration)
            {
                return new List<KeyValuePair<string, string>>(AccountConfiguration);
            }
        }
        /// <summary>
        /// ChangeCount rises even when the key was absent.
        /// </summary>
        public void RemoveSetting(string key)
        {
            lock (AccountConfiguration)
            {
                AccountConfiguration.Remove(key);
                ChangeCount++;
            }
        }
    }
    /// <summary>
    /// Holds the accounts in a sorted map keyed by id, together with a task list and a cancellation
    /// source.
    /// </summary>
    internal class AccountState
    {
        SortedDictionary<string, Account> AccountList { get; set; }
        internal List<Task> RunningTaskList { get; set; }
        internal CancellationTokenSource CancellationTokenSource { get; private set; }
        internal AccountState(SortedDictionary<string, Account> accountList)
        {
            // Copied with a case-insensitive ordinal comparer, so "ABC" and "abc" name the same
            // account and keys enumerate in that order.
            AccountList = new SortedDictionary<string, Account>(accountList, StringComparer.OrdinalIgnoreCase);
            RunningTaskList = new List<Task>();
            CancellationTokenSource = new CancellationTokenSource();
        }
        internal bool AccountExists(string? accountId)
        {
            if (string.IsNullOrEmpty(accountId))
                return false;

            lock (AccountList)
            {
                return AccountList.ContainsKey(accountId);
            }
        }
        /// <summary>
        /// Builds the id with TuyaCredentials.ToAccountId before checking it.
        /// </summary>
        internal bool AccountExists(int countryCode, string id)
        {
            return AccountExists(TuyaSmart.TuyaCredentials.ToAccountId(countryCode, id));
        }
        internal Account? GetAccountById(string? accountId)
        {
            lock (AccountList)
            {
                if (AccountList.TryGetValue(accountId, out Account? account))
                {
                    return account;
                }
                return null;
            }
        }
        internal IList<string> GetAccountIds()
        {
            lock (AccountList)
            {
                return (AccountList.Count > 0 ? new List<string>(AccountList.Keys) : new List<string>());
            }
        }
        /// <summary>
        /// Keeps the ids whose ENC_VERIFIED setting reads as true under GetBoolSetting, with false
        /// as the default. GetAccountById takes the AccountList lock again on the same thread,
        /// which C# allows.
        /// </summary>
        internal IList<string> GetVerifiedAccountIds()
        {
            lock (AccountList)
            {
                List<string> verifiedAccountIds = new List<string>();
                foreach (string accountId in AccountList.Keys)
                {
                    Account? account = GetAccountById(accountId);
                    if (account is not null && account.GetBoolSetting(ConfigPage.ENC_VERIFIED, defaultValue: false))
                    {
                        verifiedAccountIds.Add(accountId);
                    }
                }
                return verifiedAccountIds;
            }
        }
        internal IEnumerable<Account> GetAccounts()
        {
            lock (AccountList)
            {
                return (AccountList.Count > 0 ? new List<Account>(AccountList.Values) : new List<Account>());
            }
        }

        /// <summary>
        /// First choice is the first account in sorted order whose VOL_NEWACCOUNT setting is
        /// anything other than "false". That setting is then removed, so each new account is picked
        /// only once. Failing that, it returns requestedAccount as passed, if it exists ignoring
        /// case. Otherwise it returns the first account, or "" when there are none. Example: with
        /// "a" and "b", where "b" is flagged, it gives "b"; a second call gives the requested
        /// account or "a". Each account's settings lock is taken while AccountList is held.
        /// </summary>
        internal string GetConfiguringOrFirstAccountId(string requestedAccount)
        {
            lock (AccountList)
            {
                string firstAccountId = string.Empty;
                foreach (KeyValuePair<string, Account> entry in AccountList)
                {
                    if (firstAccountId == string.Empty) //Return first (oldest) account by default (if new account is not detected).
                    {
                        firstAccountId = entry.Key;
                    }
                    if (entry.Value.GetSetting(ConfigPage.VOL_NEWACCOUNT, "false") != "false")
                    {
                        entry.Value.RemoveSetting(ConfigPage.VOL_NEWACCOUNT);
                        return entry.Key;
                    }
                }
                return (string.IsNullOrEmpty(requestedAccount) ? firstAccountId : (AccountList.ContainsKey(requestedAccount ?? "") ? requestedAccount : firstAccountId));
            }
        }
        /// <summary>
        /// Keyed by the credentials' account id. If that id already exists, ignoring case, the
        /// stored account stays and false is returned.
        /// </summary>
        internal bool AddAccount(Account account)
        {
            lock (AccountList)
            {
                if (AccountList.ContainsKey(account.TuyaCredentials.AccountId))
                {
                    return false;
                }
                AccountList[account.TuyaCredentials.AccountId] = account;
                return true;
            }
        }
        /// <summary>
        /// A null id is looked up as "".
        /// </summary>
        internal bool RemoveAccount(string? accountId)
        {
            lock (AccountList)
            {
                return AccountList.Remove(accountId ?? "");
            }
        }
    }
    /// <summary>
    /// Maps account ids to their Tuya device collections; one lock on AccountMap guards both
    /// dictionaries.
    /// </summary>
    internal class AccountMappings
    {
        /// <summary>
        /// This class is no longer coupled by the locks to DeviceMappings.
        /// Therefore, it is prone to deadlock by locking the two in different orders. 
        /// Avoid adding/removing account mappings inside the device loops.
        /// </summary>
        private readonly Dictionary<string, TuyaSmart.Device.TuyaDevices> AccountMap;
        /// <summary>
        /// Caches both hits and misses of GetTuyaDeviceById, storing null for a missing id. Adding
        /// or removing an account mapping empties the whole cache.
        /// </summary>
        private readonly Dictionary<string, TuyaSmart.Device.TuyaDevice> IdToDeviceCache;
        internal AccountMappings()
        {
            AccountMap = new Dictionary<string, TuyaSmart.Device.TuyaDevices>(StringComparer.OrdinalIgnoreCase);
            IdToDeviceCache = new Dictionary<string, TuyaSmart.Device.TuyaDevice>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Refuses an account id already present, ignoring case, and keeps the existing devices.
        /// </summary>
        internal bool AddAccountMapping(string accountId, TuyaSmart.Device.TuyaDevices tuyaDevices)
        {
            lock (AccountMap)
            {
                if (AccountMap.ContainsKey(accountId))
                    return false;
                AccountMap[accountId] = tuyaDevices;
                ClearIdToDeviceCache();
                return true;
            }
        }
        internal bool RemoveAccountMapping(string? accountId)
        {
            if (accountId is null)
                return false;
            lock (AccountMap)
            {
                bool removed = AccountMap.Remove(accountId);
                if (removed)
                    ClearIdToDeviceCache();
                return removed;
            }
        }
        internal TuyaSmart.Device.TuyaDevices? GetTuyaDevices(string? accountId)
        {
            if (accountId is null)
                return null;
            lock (AccountMap)
            {
                TuyaSmart.Device.TuyaDevices? tuyaDevices = null;
                // TryGetValue leaves null when the id is absent.
                _ = AccountMap.TryGetValue(accountId, out tuyaDevices);
                return tuyaDevices;
            }
        }

        /// <summary>
        /// Clearing the cache while holding the lock prevents a caller from restoring
        /// a deleted device back into the cache during a tuya rescan.
        /// </summary>
        internal void ClearIdToDeviceCache()
        {
            lock (AccountMap)
            {
                IdToDeviceCache.Clear();
            }
        }
        /// <summary>
        /// Searches the accounts in dictionary order and returns the first device found. The result
        /// is cached even when null, so an id missed now stays missed until ClearIdToDeviceCache
        /// runs. A blank id returns null without being cached.
        /// </summary>
        internal TuyaSmart.Device.TuyaDevice? GetTuyaDeviceById(string tuyaDeviceId)
        {
            if (string.IsNullOrWhiteSpace(tuyaDeviceId))
                return null;
            lock (AccountMap)
            {
                if (IdToDeviceCache.ContainsKey(tuyaDeviceId))
                {
                    return IdToDeviceCache[tuyaDeviceId];
                }
                TuyaSmart.Device.TuyaDevice? tuyaDevice = null;
                foreach (TuyaSmart.Device.TuyaDevices tuyaDevices in AccountMap.Values)
                {
                    tuyaDevice = tuyaDevices.GetDeviceById(tuyaDeviceId);
                    if (tuyaDevice is not null)
                        break;
                }
                IdToDeviceCache[tuyaDeviceId] = tuyaDevice;
                return tuyaDevice;
            }
        }
    }
}
