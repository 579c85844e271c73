using HomeSeerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scheduler;
using Scheduler.Classes;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static HomeSeerAPI.IPlugInAPI;

namespace HSPI_RendarenTuya
{
    /// <summary>
    /// HomeSeer plugin for connecting devices supported by Tuya to HomeSeer. This class is instantiated once by HS.
    /// </summary>
    public partial class HSPI : HomeSeerSharedPluginBase
    {
        internal PluginData pluginData;
        readonly internal string NAME = "Rendaren Tuya";
        readonly internal string FRIENDLY_NAME = "Rendaren Tuya";
        public readonly long getHomeSeerRootDevicesApiVersion = 1;
        public const int HTML_CACHE_DEFAULT_ENTRY_COUNT = 256;
        public const long HTML_CACHE_DEFAULT_TIMEOUT_SECONDS = 5 * 60;

        protected Dictionary<string, ISet<strTrigActInfo>> actionsByTag;

#pragma warning disable CA1051
        ConfigPage configPage;
#pragma warning restore CA1051

        /// <summary>
        /// A cache of Scheduler clsJQuery.jqMultiSelect controls built
        /// when rendering HTML pages for the UI
        /// </summary>
        [NonSerialized]
        static ObjectCache<clsJQuery.jqMultiSelect> mSelCache = new ObjectCache<clsJQuery.jqMultiSelect>(new CacheSettings(HTML_CACHE_DEFAULT_ENTRY_COUNT, HTML_CACHE_DEFAULT_TIMEOUT_SECONDS));

        /// <summary>
        /// Cached copy of the tags received from the host.
        /// </summary>
        internal HomeSeerShared.ApiCaches.TagsApiCache tagsApiCache;

        /// <summary>
        /// Constructor.
        /// </summary>
        public HSPI() : base(null, ReadDevicesEnum.PluginDevices, ReadControlsEnum.AllControls, false, true)
        {
            // Plug-in data and actions are created only when running inside the host's "HSPI_"
            // application domain. Any other load of this class leaves pluginData null.
            if (AppDomain.CurrentDomain.FriendlyName.StartsWith("HSPI_", StringComparison.OrdinalIgnoreCase))
            {
                pluginData = new PluginData();
                InitializeActions();
            }
        }

        /// <inheritdoc />
        protected override string GetName()
        {
            return NAME;
        }

        /// <inheritdoc />
        protected override bool GetHscomPort()
        {
            return false;
        }

        /// <inheritdoc />
        public override bool SupportsAddDevice()
        {
            return false;
        }

        /// <inheritdoc />
        public override bool SupportsConfigDevice()
        {
            return true;
        }

        /// <inheritdoc />
        public override bool SupportsConfigDeviceAll()
        {
            return false;
        }

        /// <inheritdoc />
        public override int AccessLevel()
        {
            return 1;
        }

        /// <inheritdoc />
        public override string InitIO(string port)
        {
            PluginData.Version = ApplicationInfo.FileVersion;

            IsLicensed = true;
            // A non-empty string from the base class is an error message for the host.
            // Initialization stops before the config page is registered.
            string retval = base.InitIO(port);
            if (!String.IsNullOrEmpty(retval))
                return retval;

            pluginData.DebugMode = false;

            configPage = new ConfigPage(this);
            this.RegisterWebPage(configPage.PageName, "Config", "", true);

            return String.Empty;
        }

        /// <inheritdoc />
        protected override void InitializationStatus(ReadDevicesStatusEnum readDevicesStatus, int deviceCount, int currentDeviceRef, string currentDeviceName)
        {

            // Setup runs once, after the host has finished reading devices, so DeviceInfoCache is
            // complete when the mappings are built.
            if (readDevicesStatus == ReadDevicesStatusEnum.FinishedDeviceRead)
            {
                if(!IsInitialized)
                {
                    pluginData.ReadSettings(this);

                    // Get the HomeSeer device references / addresses for Tuya devices
                    foreach (DeviceInfo deviceInfo in DeviceInfoCache.Devices)
                    {
                        if(IsVirtualDevice(deviceInfo))
                        {
                            // The type string is split at the first space only, and the remainder
                            // is used as the device type. "A B C" gives "B C"; a single word is
                            // used whole.
                            string[] typeInfo = deviceInfo.DeviceTypeString.Split(new char[] { ' ' }, 2);
                            pluginData.DeviceMappings.AddHomeSeerDevice(deviceInfo.ReferenceId, deviceInfo.Address, IsPowerTrackingDevice(deviceInfo), typeInfo.Length == 2 ? typeInfo[1] : typeInfo[0]);
                        }
                    }

                    // Expire after June
                    if (System.DateTime.Now.Year >= 2019 && System.DateTime.Now.Month > 6)
                    {
                        this.WriteWarningLog("This plugin has expired. Please contact the author for an updated version");
                    }
                    else
                    {
                        PreReadHomeSeerDevices();
                        StartAccounts();
                    }
                    this.WriteInfoLog($"{PluginData.Version} startup complete");
                }
            }
        }

        /// <summary>
        /// Determines if the HomeSeer device is a virtual device
        /// </summary>
        private bool IsVirtualDevice(DeviceInfo deviceInfo, string addressToVerify = null)
        {
            // Null is not a virtual device
            if (deviceInfo == null)
                return false;

            // With an address given, the match is case-insensitive against the Tuya prefix plus
            // that address. Without one, any non-empty address owned by this plug-in counts.
            if (addressToVerify != null)
                return (deviceInfo.InterfaceName == NAME) && (string.Compare(DeviceMappings.TUYA_ADDRESS_PREFIX + addressToVerify, deviceInfo.Address, true) == 0);
            else
                return (deviceInfo.InterfaceName == NAME) && !string.IsNullOrEmpty(deviceInfo.Address);
        }

        /// <summary>
        /// Stop any tasks (normally called when HomeSeer is shutting down)
        /// </summary>
        private void StopMonitoring()
        {

            // Cancel all running tasks
            if (pluginData.AccountState != null)
            {
                // Cancel is signalled before waiting. Otherwise WaitAll would block on loops that
                // only exit on cancellation.
                pluginData.AccountState.CancellationTokenSource.Cancel();

                // Wait for all cancellable tasks
                if (pluginData.AccountState.RunningTaskList.Count > 0)
                {
                    // Exceptions from the awaited tasks surface here as one aggregate. They are
                    // logged so that shutdown and restart still continue.
                    try
                    {
                        Task.WaitAll(pluginData.AccountState.RunningTaskList.ToArray());
                    }
                    catch (Exception ex)
                    {
                        Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
                    }
                }
            }
        }

        /// <summary>
        /// Fetch all of the HomeSeer devices from before on Tuya devices to migrate for faster startups
        /// </summary>
        internal void PreReadHomeSeerDevices()
        {
            try
            {
                foreach (string row in HsApplication.GetINISectionEx("Devices", DataFileName()))
                {
                    // The row is split at the first '=' only, so values may themselves contain
                    // '='.
                    string[] splitRow = row.Split(new char[] { '=' }, 2);
                    if (splitRow.Length == 2 && !string.IsNullOrWhiteSpace(splitRow[0]))
                    {
                        // Rows whose value is not an integer are skipped. A repeated key keeps the
                        // last reference read.
                        if (Int32.TryParse(splitRow[1], out int deviceRef))
                            pluginData.IniFileDeviceMappings[splitRow[0]] = deviceRef;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Starts the threads for each Tuya account
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void StartAccounts()
        {
            this.WriteInfoLog($"Starting monitoring for all validated accounts");

            // Dump out any existing workers
            StopMonitoring();

            // Load all accounts
            AccountState accountState = new AccountState(LoadAccounts());

            // Set the thread synchronized list of accounts before their tasks start
            lock (pluginData)
            {
                // The new state is published before any of its tasks runs, since ManageDevices reads
                // it at once (loaded devices, login), under the same lock other readers take. The old
                // state is not replaced until its workers were stopped.
                pluginData.AccountState = accountState;
            }

            HashSet<string> accountIdsStarted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Account account in accountState.GetAccounts())
            {
                // Accounts without the verified flag are never started. The flag defaults to false
                // when it is absent.
                if (account.GetBoolSetting(ConfigPage.ENC_VERIFIED, false) == false)
                {
                    this.WriteWarningLog($"Account {account.AccountId} must be validated by resetting its password before it can be used");
                    continue;
                }

                {
                    // Ensure each account is started just once
                    if (!accountIdsStarted.Contains(account.AccountId))
                    {
                        accountIdsStarted.Add(account.AccountId);
                        // Each account runs on its own long-running task. They all share one
                        // token, so a single Cancel in StopMonitoring stops every account. The
                        // list keeps the account's work itself, so StopMonitoring waits for its end.
                        Task<Task> task = Task.Factory.StartNew(() => ManageDevices(account, accountState.CancellationTokenSource.Token), accountState.CancellationTokenSource.Token, TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning, TaskScheduler.Default);
                        accountState.RunningTaskList.Add(task.Unwrap());
                    }
                }
            }
        }

        /// <summary>
        /// Load all of the accounts from the INI file
        /// </summary>
        SortedDictionary<string, Account> LoadAccounts()
        {
            SortedDictionary<string, Account> accounts = new SortedDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

            foreach (string row in HS.GetINISectionEx("Accounts", IniFileName()))
            {
                try
                {
                    // Each row is "accountId=value". The value is Base64 text of data encrypted
                    // with a key derived from that account ID.
                    string[] splitRow = row.Split(new char[] { '=' }, 2);
                    if (splitRow.Length == 2)
                    {
                        string accountId = splitRow[0];
                        string storedValue = splitRow[1];
                        if (!string.IsNullOrWhiteSpace(storedValue))
                        {
                            string byteString = TuyaSmart.Util.Base64.DecodeFrom64(storedValue);
                            string encryptKey = GetEncryptionKeyStringForIniFile(accountId);
                            string storageString = HS.DecryptString(byteString, encryptKey, "");

                            var tuyaCreds = TuyaSmart.TuyaCredentials.FromStorageString(storageString);
                            // An account whose stored credentials cannot be parsed is skipped
                            // entirely, including its settings section.
                            if (tuyaCreds != null)
                            {
                                Dictionary<string, string> settings = new Dictionary<string, string>();

                                // Get all of the account settings
                                foreach (string settingRow in HS.GetINISectionEx(accountId, IniFileName()))
                                {
                                    string[] data = settingRow.Split(new char[] { '=' }, 2);
                                    if (data.Length == 2 && !string.IsNullOrWhiteSpace(data[0]) && !string.IsNullOrWhiteSpace(data[1]))
                                    {
                                        // Keys beginning "Enc" are decrypted with the same
                                        // per-account key. SaveAccounts writes encrypted keys with
                                        // the "Enc_" prefix, so those round-trip.
                                        if (data[0].StartsWith("Enc", StringComparison.Ordinal))
                                        {
                                            // Encrypted settings are stored individually encrypted
                                            string decode64 = TuyaSmart.Util.Base64.DecodeFrom64(data[1]);
                                            string decrypted = HS.DecryptString(decode64, encryptKey, "");
                                            // A repeated key keeps its last value.
                                            settings[data[0]] = decrypted;
                                        }
                                        else
                                        {
                                            settings[data[0]] = data[1];
                                        }
                                    }
                                }

                                // A duplicate account ID (case-insensitive) throws here. Like a
                                // row that cannot be decoded, it is logged and the next row is read.
                                accounts.Add(accountId, new Account(tuyaCreds, settings));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
                }
            }

            return accounts;
        }

        internal bool SaveAccounts()
        {
            try
            {
                // Read inside the try: while accounts were never started (AccountState is null)
                // the error is logged and the stored accounts are left as they are.
                IEnumerable<Account> accounts = pluginData.AccountState.GetAccounts();
                // The section is cleared before rewriting, so accounts no longer in memory
                // disappear from the file.
                HS.ClearINISection("Accounts", IniFileName());
                foreach (var account in accounts)
                {
                    // Store the main credentials
                    string data = account.TuyaCredentials.ToStorageString();
                    string encryptKey = GetEncryptionKeyStringForIniFile(account.AccountId);

                    HS.SaveINISetting("Accounts", account.AccountId, GetEncryptedStringForIniFile(data, encryptKey), IniFileName());
                    // Each account's own section is cleared too, so settings removed in memory are
                    // not left behind.
                    HS.ClearINISection(account.AccountId, IniFileName());

                    // Store all of the other details
                    foreach (var setting in account.GetAllSettings())
                    {
                        // Settings with a "Vol_" prefix are runtime-only and are never persisted.
                        // Blank keys and values are also dropped, so an empty setting reads back
                        // as absent.
                        if (!string.IsNullOrWhiteSpace(setting.Key) && !string.IsNullOrWhiteSpace(setting.Value) && !setting.Key.StartsWith("Vol_", StringComparison.Ordinal))
                        {
                            if (setting.Key.StartsWith("Enc_", StringComparison.Ordinal))
                                HS.SaveINISetting(account.AccountId, setting.Key, GetEncryptedStringForIniFile(setting.Value, encryptKey), IniFileName());
                            else
                                HS.SaveINISetting(account.AccountId, setting.Key, setting.Value, IniFileName());
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
            }

            return false;
        }

        string GetEncryptionKeyStringForIniFile(string accountId)
        {
            // The key is the SHA-1 of the account ID plus the access ID. Changing either makes the
            // stored credentials, settings and cache files unreadable. The byte form below must
            // use the same input.
            return Sha1Utils.SHA1HashStringForUTF8String(accountId + pluginData.androidAccessId);
        }

        /// <summary>
        /// Combine the Account ID + Android Access ID to create a unique encryption key
        /// </summary>
        byte[] GetEncryptionKeyBytesForIniFile(string accountId)
        {
            return Sha1Utils.SHA1HashBytesForUTF8String(accountId + pluginData.androidAccessId);
        }

        /// <summary>
        /// Encrypt and Base64 Encode a string for saving to INI file
        /// </summary>
        string GetEncryptedStringForIniFile(string value, string key)
        {
            return TuyaSmart.Util.Base64.EncodeTo64(HS.EncryptString(value, key));
        }

        protected override void OnDeviceModified(int deviceRef, DeviceChange deviceChanges)
        {
            base.OnDeviceModified(deviceRef, deviceChanges);

            // We only care about main data changes
            if ((deviceChanges & (DeviceChange.Location1 | DeviceChange.Location2 | DeviceChange.Name)) == DeviceChange.None)
                return;

            var tuyaDeviceIndex = pluginData.DeviceMappings.GetTuyaDevice(deviceRef);
            // Only root devices are handled. Child data-point devices carry a non-root index and
            // are ignored.
            if (tuyaDeviceIndex.tuyaDeviceId != null && tuyaDeviceIndex.dataPointIndex == DeviceMappings.ROOT_DEVICE)
            {
                var changedDevice = DeviceInfoCache.GetOrAddDevice(deviceRef);
                if (changedDevice == null)
                    return;

                // Save them to INI in case HomeSeer crashes
                StringBuilder builder = new StringBuilder();
                // Each part is Base64 encoded so commas in names or locations cannot break the
                // comma-separated value.
                builder.Append(TuyaSmart.Util.Base64.EncodeTo64(changedDevice.Name.Trim())).Append(',');
                builder.Append(TuyaSmart.Util.Base64.EncodeTo64(changedDevice.Location1.Trim())).Append(',');
                builder.Append(TuyaSmart.Util.Base64.EncodeTo64(changedDevice.Location2.Trim()));
                HS.SaveINISetting("DeviceLocation", tuyaDeviceIndex.tuyaDeviceId, builder.ToString(), IniFileName());

                // If the name or location changed for the device, then push into the child devices
                if ((deviceChanges & (DeviceChange.Name | DeviceChange.Location1 | DeviceChange.Location2)) != DeviceChange.None)
                    RenameChildDevices(changedDevice, tuyaDeviceIndex.tuyaDeviceId, deviceChanges);
            }
        }

        /// <summary>
        /// When the device is renamed or moved, we need to rename or move all of the child devices
        /// </summary>
        private void RenameChildDevices(DeviceInfo changedDevice, string tuyaDeviceId, DeviceChange deviceChanges)
        {
            var tuyaDevice = GetTuyaDeviceById(tuyaDeviceId);
            if (tuyaDevice == null)
                return;

            var account = pluginData.AccountState.GetAccountById(tuyaDevice.AccountId);
            if (account == null)
                return;

            // The per-account setting wins when set; otherwise the global default applies.
            if (account.ResolveNullableBoolSetting(ConfigPage.AUTO_RENAME_CHILDREN, pluginData.GlobalAutoRenameChildren))
            {
                int eventCount = 0;
                foreach (TuyaSmart.Device.DataPoints.TuyaDeviceDataPoint dataPoint in tuyaDevice.TuyaDeviceDataPoints)
                {
                    // Negative indexes have no child device and are skipped.
                    if (dataPoint.DataPointIndex < 0)
                        continue;

                    var tuyaDeviceAndDataPointId = BuildTuyaDeviceAndDataPointId(tuyaDevice.Id, dataPoint.DataPointIndex);
                    var childDevice = DeviceInfoCache.GetDeviceInfo(pluginData.DeviceMappings.GetHomeSeerDevice(tuyaDeviceAndDataPointId));
                    if (childDevice == null)
                        continue;

                    try
                    {
                        var updateDevice = HS.GetDeviceByRef(childDevice.ReferenceId) as DeviceClass;
                        if (updateDevice == null)
                            continue;

                        // If the device name has changed
                        if ((deviceChanges & DeviceChange.Name) != DeviceChange.None)
                        {
                            // A child is named after its parent and data point code, e.g. "Lamp"
                            // with code "switch_1" gives "Lamp switch_1". The equality check
                            // avoids rewriting names that are unchanged.
                            string newName = $"{changedDevice.Name} {dataPoint.Code}";
                            if (!newName.Equals(childDevice.Name))
                            {
                                updateDevice.set_Name(HS, newName);
                                eventCount++;
                            }
                        }

                        // If the device is moved into a new location
                        if ((deviceChanges & DeviceChange.Location1) != DeviceChange.None)
                        {
                            if (!changedDevice.Location1.Equals(childDevice.Location1))
                            {
                                updateDevice.set_Location(HS, changedDevice.Location1);
                                eventCount++;
                            }
                        }
                        if ((deviceChanges & DeviceChange.Location2) != DeviceChange.None)
                        {
                            if (!changedDevice.Location2.Equals(childDevice.Location2))
                            {
                                updateDevice.set_Location2(HS, changedDevice.Location2);
                                eventCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one child is logged and the loop moves on to the next
                        // child.
                        Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name + ":set_*");
                    }
                }

                // Device data is saved only if at least one child was actually changed.
                if (eventCount > 0)
                {
                    try
                    {
                        HS?.SaveEventsDevices();
                    }
                    catch (Exception ex)
                    {
                        Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name + ":SaveEventsDevices");
                    }
                }
            }
        }

        /// <summary>
        /// Manage synchronization for a Tuya account
        /// </summary>
        private async Task ManageDevices(Account account, CancellationToken cancellationToken)
        {
            try
            {
                this.WriteInfoLog($"ManageDevices starting for account {account.AccountId}");
                // The client's device ID is stable per account because it is derived from a hash
                // of the account ID.
                string deviceId = "HomeSeer_" + Sha1Utils.SHA1HashStringForUTF8String(account.AccountId);

                // My market key
                using (TuyaSmart.TuyaClient tuyaClient = new TuyaSmart.TuyaClient(TuyaSmart.TuyaClient.AccessKeyTypeEnum.Market, pluginData.androidAccessId, pluginData.androidAccessKey, account.TuyaCredentials.Region, deviceId, account.TuyaCredentials, UserLogin))
                {
                    using (TuyaSmart.Device.TuyaDevices tuyaDevices = new TuyaSmart.Device.TuyaDevices(tuyaClient, cancellationToken))
                    {

                        // Record this Tuya Client
                        if (!pluginData.AccountMappings.AddAccountMapping(account.AccountId, tuyaDevices))
                        {
                            this.WriteWarningLog($"ManageDevices error adding account mapping for {account.AccountId}, aborting");
                            return;
                        }

                        try
                        {
                            tuyaDevices.AutoCreateDevices = false;

                            // Intercept errors and writes them to the log
                            tuyaDevices.ExceptionOccured += TuyaDevices_ExceptionOccured;

                            // Get events so we can update device information when appropriate
                            tuyaDevices.DeviceChangedEvent += TuyaDevices_DeviceChangedEvent;
                            tuyaDevices.DevicesSynchronized += TuyaDevices_Synchronized;
                            tuyaDevices.DevicesSynchronizationFailed += TuyaDevices_SynchronizationFailed;
                            tuyaDevices.DeviceConnectionChangedEvent += TuyaDevices_DeviceConnectionChangedEvent;

                            // Logging for device events
                            tuyaDevices.DevicesAdded += TuyaDevices_DevicesAdded;
                            tuyaDevices.DevicesRemoved += TuyaDevices_DevicesRemoved;
                            tuyaDevices.DevicesLoaded += TuyaDevices_DevicesLoaded;

                            // Pre-load devices that we saved and hopefully those that are likely in our HomeSeer plug-in already
                            LoadDevices(tuyaDevices);

                            // Callback to find a Tuya device by TuyaId via lookup table to speed up processing
                            tuyaDevices.TuyaNetwork.GetDeviceByIdCallback = GetTuyaDeviceById;

                            // Login before starting network services. Check to see if an update is required
                            TuyaSmart.Cloud.Model.ResponseMessage loginResult = await UserLogin(tuyaClient, cancellationToken).ConfigureAwait(false);
                            // UserLogin retries until it succeeds, so failure here means
                            // cancellation or that the account is missing from AccountState.
                            if (!loginResult.IsSuccessful())
                            {
                                this.WriteWarningLog($"Account {tuyaClient.AccountId} login error {loginResult.GetErrorCode()}:{loginResult.GetErrorMsg()}");
                                return;
                            }

                            // Start UDP and TCP listening
                            this.WriteInfoLog($"Starting Network Listener");
                            tuyaDevices.TuyaNetwork.StartListener();

                            try
                            {
                                // No need to start synchronizing our devies with Tuya until we've started our own TCP and UDP listeners - we need to mitigate a race condition
                                // Note - this may not be required at all
                                this.WriteInfoLog($"Initial ManageDevices synchronization delay");
                                // Listeners are started before this wait, so the first cloud
                                // synchronization runs only after 2 × 60 × 1000 = 120,000 ms (two
                                // minutes) of local listening. A cancel during it ends the worker.
                                await Task.Delay(2 * 60 * 1000, cancellationToken).ConfigureAwait(false);

                                // Do an initial synchronization right away
                                this.WriteInfoLog($"Initial Synchronization start");
                                var syncResult = await tuyaDevices.SyncDevices().ConfigureAwait(false);
                                this.WriteInfoLog($"Initial Synchronization complete {syncResult.deviceCount} devices. Cloud only {syncResult.createdDevices} Local Only {syncResult.unlinkedDevices} Syncronization Count {syncResult.synchronizationCount}");

                                // Save when we last flushed the devices with cached energy data values - only do this if there's no change to a device in the time period
                                DateTime lastEnergyDataFlush = DateTime.Now;
                                DateTime lastSync = DateTime.UtcNow;

                                while (!cancellationToken.IsCancellationRequested)
                                {
                                    try
                                    {
                                        TimeSpan durationExpired;
                                        // Each pass sleeps for the loop delay. Sync and energy
                                        // flush only act once their own intervals have elapsed, so
                                        // the loop delay is the smallest possible gap between
                                        // either action.
                                        await Task.Delay(pluginData.TuyaSynchronizationLoopDelaySeconds * 1000, cancellationToken).ConfigureAwait(false);

                                        // Minutes converted to seconds, so 15 minutes gives 900 s,
                                        // to compare with elapsed TotalSeconds below.
                                        int syncIntervalSeconds = pluginData.TuyaSynchronizationMinutes * 60;
                                        // A missing setting defaults to 0, which FromBinary turns
                                        // into DateTime.MinValue. The elapsed time is then huge,
                                        // so acceleration never applies to accounts that have
                                        // never linked.
                                        var lastSmartLinkActivity = DateTime.FromBinary(account.GetLongSetting(ConfigPage.VOL_LASTSMARTLINKUTC, 0));
                                        // While a smart-link happened within the accelerated
                                        // window, the sync interval drops to the loop delay, so
                                        // every pass syncs. For example, with a 10 s loop delay
                                        // and a 30 min sync setting, the interval goes from 1800 s
                                        // to 10 s.
                                        if ((DateTime.UtcNow - lastSmartLinkActivity).TotalMinutes < pluginData.TuyaAcceleratedSynchronizationMinutesWhileLinking)
                                            syncIntervalSeconds = pluginData.TuyaSynchronizationLoopDelaySeconds;

                                        // Main synchronization from the Tuya Cloud
                                        durationExpired = DateTime.UtcNow - lastSync;
                                        // The interval is measured from the end of the last sync,
                                        // so a slow sync pushes the next one later rather than
                                        // stacking calls.
                                        if (durationExpired.TotalSeconds >= syncIntervalSeconds)
                                        {
                                            syncResult = await tuyaDevices.SyncDevices().ConfigureAwait(false);
                                            lastSync = DateTime.UtcNow;
                                        }

                                        // ENERGY DEVICES - Send Watts and Hours to HomeSeer in the form of an energy device for reporting on the Energy Page
                                        if (account.ResolveNullableBoolSetting(ConfigPage.USE_ENERGY_API, pluginData.GlobalUseEnergyApi))
                                        {
                                            // Energy timing uses local time, and
                                            // lastEnergyDataFlush is also set from local time, so
                                            // the two values stay consistent with each other. Sync
                                            // timing uses UTC throughout.
                                            durationExpired = DateTime.Now - lastEnergyDataFlush;
                                            // With EnergyDeviceFlushMinutes of 5, energy devices
                                            // are written at most once per 5 minutes. The actual
                                            // gap is rounded up to whole loop delays.
                                            if (durationExpired.TotalMinutes >= pluginData.EnergyDeviceFlushMinutes)
                                            {
                                                pluginData.DeviceMappings.WriteAllEnergyDevices(HS, false);
                                                lastEnergyDataFlush = DateTime.Now;
                                            }
                                        }
                                    }
                                    catch (TaskCanceledException)
                                    {
                                        /* Task was canceled, do nothing */
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        Utilities.WriteExceptionLog(this, ex, "ManageDevices main loop");
                                    }
                                }

                                // Save all device cache data
                                SaveDevices(tuyaDevices, account.SaveNeededLatch);
                            }
                            finally
                            {
                                // Stop any running listeners before existing to avoid resource leaks.
                                tuyaDevices.TuyaNetwork.StopListener();
                            }
                        }
                        finally
                        {
                            // Remove this Tuya Client from our list
                            pluginData.AccountMappings.RemoveAccountMapping(account.AccountId);
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                /* Task was canceled, do nothing */
                return;
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "ManageDevices");
            }
            finally
            {
                this.WriteInfoLog($"ManageDevices stopping for account {account.AccountId}");
            }
        }

        /// <summary>
        /// Attempts to login to Tuya cloud services until successful or cancelled
        /// </summary>
        private async Task<TuyaSmart.Cloud.Model.ResponseMessage> UserLogin(TuyaSmart.TuyaClient tuyaClient, CancellationToken cancellationToken)
        {
            Account account = pluginData.AccountState.GetAccountById(tuyaClient.AccountId);
            if (account == null)
            {
                this.WriteWarningLog($"UserLogin could not locate account {tuyaClient.AccountId}");
                return TuyaSmart.Cloud.Model.ResponseMessage.GetErrorResponse("Error", "UserLogin could not locate account");
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                TuyaSmart.Cloud.Model.ResponseMessage result = await tuyaClient.UserLogin().ConfigureAwait(false);
                if (result.IsSuccessful())
                {
                    // The time is stored as ToBinary text, to be read back with FromBinary like
                    // the smart-link setting.
                    account.AddSetting(ConfigPage.LAST_LOGIN, DateTime.UtcNow.ToBinary().ToString());
                    account.AddSetting(ConfigPage.VOL_LASTLOGINERROR, string.Empty);
                    this.WriteInfoLog($"UserLogin {account.AccountId} success");
                    return result;
                }
                else
                {
                    account.AddSetting(ConfigPage.VOL_LASTLOGINERROR, $"{DateTime.Now} {result.GetErrorCode()}:{result.GetErrorMsg()}");
                    this.WriteWarningLog($"UserLogin {tuyaClient.AccountId} failed with error {result.GetErrorCode()}:{result.GetErrorMsg()}");
                }

                // Delay for 30 seconds and TRY again
                await Task.Delay(30 * 1000, cancellationToken).ConfigureAwait(false);

            }

            return TuyaSmart.Cloud.Model.ResponseMessage.GetErrorResponse("Cancelled", "A cancellation request was received");
        }

        /// <summary>
        /// Loads cached devices from disk based on data from previous runs.
        /// </summary>
        private List<string> LoadDevices(TuyaSmart.Device.TuyaDevices tuyaDevices)
        {
            string cachePath = BuildDeviceCacheFileName(tuyaDevices);

            try
            {
                if (File.Exists(cachePath))
                {
                    byte[] encryptKey = GetEncryptionKeyBytesForIniFile(tuyaDevices.TuyaClient.AccountId);
                    using (FileStream fileStream = File.OpenRead(cachePath))
                    {
                        // Layering is file, then AES, then GZip; SaveDevices writes in the mirror
                        // order. Both must change together.
                        using (Stream crypto = AesCryptoStream.CreateDecryptionStream(encryptKey, fileStream))
                        {
                            using (GZipStream fileContents = new GZipStream(crypto, CompressionMode.Decompress, false))
                            {
                                // A null result from the library becomes the shared empty list, so
                                // callers never get null.
                                return tuyaDevices.LoadDevices(fileContents) ?? EMPTY_STRING_LIST;
                            }
                        }
                    }
                }
            }
            catch (System.Security.Cryptography.CryptographicException) { }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
            }

            return EMPTY_STRING_LIST;
        }

        /// <summary>
        /// Saves cached devices to disk.
        /// </summary>
        private bool SaveDevices(TuyaSmart.Device.TuyaDevices tuyaDevices, bool hasChanged)
        {
            string cachePath = BuildDeviceCacheFileName(tuyaDevices);

            // If no change was needed, and the file exists, return immediately
            if (!hasChanged && File.Exists(cachePath))
                return false;

            try
            {
                byte[] encryptKey = GetEncryptionKeyBytesForIniFile(tuyaDevices.TuyaClient.AccountId);
                // FileMode.Create truncates any existing cache before the new content is written.
                using (FileStream fileStream = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (Stream crypto = AesCryptoStream.CreateEncryptionStream(encryptKey, fileStream))
                    {
                        using (GZipStream fileContents = new GZipStream(crypto, CompressionMode.Compress, false))
                        {
                            tuyaDevices.SaveDevices(fileContents);
                            // Returning inside the using blocks still disposes GZip, then AES,
                            // then the file, which flushes the final blocks.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
            }

            return false;
        }

        /// <summary>
        /// Loads cached Synchronization data from disk based on data from previous runs.
        /// </summary>
        private string LoadSyncData(TuyaSmart.Device.TuyaDevices tuyaDevices)
        {
            string cachePath = BuildSyncCacheFileName(tuyaDevices);

            try
            {
                if (File.Exists(cachePath))
                {
                    using (FileStream fileStream = File.OpenRead(cachePath))
                    {
                        using (Stream crypto = AesCryptoStream.CreateDecryptionStream(GetEncryptionKeyBytesForIniFile(tuyaDevices.TuyaClient.AccountId), fileStream))
                        {
                            using (GZipStream fileContents = new GZipStream(crypto, CompressionMode.Decompress, false))
                            {
                                using (StreamReader reader = new StreamReader(fileContents))
                                {
                                    return reader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
            }

            // Null, not an empty string, means no usable sync cache.
            return null;
        }

        /// <summary>
        /// Saves cached Synchronization data to disk.
        /// </summary>
        private bool SaveSyncData(TuyaSmart.Device.TuyaDevices tuyaDevices, string rawJson)
        {
            string cachePath = BuildSyncCacheFileName(tuyaDevices);

            try
            {
                using (FileStream fileStream = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (Stream crypto = AesCryptoStream.CreateEncryptionStream(GetEncryptionKeyBytesForIniFile(tuyaDevices.TuyaClient.AccountId), fileStream))
                    {
                        using (GZipStream fileContents = new GZipStream(crypto, CompressionMode.Compress, false))
                        {
                            using (StreamWriter writer = new StreamWriter(fileContents))
                            {
                                writer.Write(rawJson);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, MethodInfo.GetCurrentMethod().Name);
            }

            return false;
        }


        /// <summary>
        /// Build the file path to store cached devices
        /// </summary>
        private string BuildDeviceCacheFileName(TuyaSmart.Device.TuyaDevices tuyaDevices)
        {
            return DeviceInfoCache.BuildCacheFileName("Data", tuyaDevices.TuyaClient.AccountId, "tuyadevices.dat", true);
        }

        /// <summary>
        /// Build the file path to store cached Synchronization data
        /// </summary>
        private string BuildSyncCacheFileName(TuyaSmart.Device.TuyaDevices tuyaDevices)
        {
            return DeviceInfoCache.BuildCacheFileName("Data", tuyaDevices.TuyaClient.AccountId, "tuyasync.dat", true);
        }

        /// <summary>
        /// Notified when a device is added by the Tuya libraries
        /// </summary>
        private void TuyaDevices_DevicesAdded(object sender, ICollection<string> e)
        {
            // The sender is the TuyaDevices instance that raised the event; each account wires its
            // own instance.
            var tuyaDevices = sender as TuyaSmart.Device.TuyaDevices;
            this.WriteInfoLog($"Synchronization for {tuyaDevices.TuyaClient.AccountId} adding {e.Count} devices");

            // Remove cached id to device lookups
            pluginData.AccountMappings.ClearIdToDeviceCache();
        }

        /// <summary>
        /// Notified when a device is removed by the Tuya libraries
        /// </summary>
        private void TuyaDevices_DevicesRemoved(object sender, ICollection<string> e)
        {
            var tuyaDevices = sender as TuyaSmart.Device.TuyaDevices;
            this.WriteInfoLog($"Synchronization for {tuyaDevices.TuyaClient.AccountId} removing {e.Count} devices");
            // Each removed Tuya device has its devices deleted before the lookup cache is cleared.
            foreach (string tuyaDeviceId in e)
                DeleteDevices(tuyaDevices, tuyaDeviceId);

            // Remove cached id to device lookups
            pluginData.AccountMappings.ClearIdToDeviceCache();
        }
    }
}
