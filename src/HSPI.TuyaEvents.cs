/*
 * Mirrors Tuya account and device events onto HomeSeer devices: device loads and sync results
 * create, connect or delete devices, changed data points become HomeSeer values and strings, and
 * connection changes become a status value on each root device. Loading and sync both queue the
 * data point changes reported while devices are connected or created, then replay them through the
 * change handler once every device is processed. The per-account SaveNeededLatch set on a change
 * is read by the sync handler to decide whether devices must be saved. The sync, sync-failure and
 * internal shutdown handlers are marked Synchronized, so they lock this instance and never run at
 * the same time.
 */
using HomeSeerAPI;
using HomeSeerShared;
using Hspi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scheduler.Classes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using TuyaSmart.Cloud;
using TuyaSmart.Cloud.Model;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;
using TuyaSmart.Util;
using static HomeSeerShared.HomeSeerSharedPluginBase;

namespace HSPI_RendarenTuya
{
    public partial class HSPI : HomeSeerSharedPluginBase
    {
        #region HSPI Base Overridden Method Calls

        /// <summary>
        /// Runs when an account's device list has loaded, once for every Tuya device id in the
        /// collection.
        /// </summary>
        private void TuyaDevices_DevicesLoaded(object sender, ICollection<string> e)
        {
            // Drops the id-to-device lookup so later lookups see the freshly loaded devices.
            pluginData.AccountMappings.ClearIdToDeviceCache();

            // Changes reported while connecting or creating are collected here and applied only
            // after every device exists, so their HomeSeer mappings can be found.
            List<Tuple<TuyaDevice, IList<Tuple<int, object, object>>>> dataPointChangedQueue = new List<Tuple<TuyaDevice, IList<Tuple<int, object, object>>>>();

            foreach (var deviceId in e)
            {
                if (Shutdown)
                {
                    // Returning here skips both the queued changes and the cache save.
                    return;
                }
                ConnectOrCreateDevices(deviceId, ref dataPointChangedQueue);
            }

            foreach (var dataPointChanged in dataPointChangedQueue)
            {
                TuyaDevices_DeviceChangedEvent(dataPointChanged.Item1, dataPointChanged.Item2);
            }

            // Persists device info gathered while creating or connecting devices.
            DeviceInfoCache.SaveToCache();
        }

        private void TuyaDevices_ExceptionOccured(object sender, Exception e)
        {
            TuyaDevices tuyaDevices = sender as TuyaDevices;

            // Logs the exception against the id of the account that raised it.
            Utilities.WriteExceptionLog(this, e, "{0}", tuyaDevices.TuyaClient.AccountId);

            // Clears the id-to-device lookup so the next lookup rebuilds it.
            pluginData.AccountMappings.ClearIdToDeviceCache();
        }

        /// <summary>
        /// Waits only on a failed response, so callers can retry after a pause. The value is in
        /// seconds, so 5 waits 5000 ms. A zero or negative value returns false at once.
        /// </summary>
        private static async Task<bool> CheckResponse(ResponseMessage response, int delaySeconds)
        {
            if (!response.IsSuccessful())
            {
                if (delaySeconds > 0)
                {
                    await Task.Delay(delaySeconds * 1000).ConfigureAwait(false);
                }
                return false;
            }
            return true;
        }

        public override void ShutdownIO()
        {
            // Order matters: accounts are saved and every root device is marked as stopped before
            // the shared shutdown stops monitoring.
            SaveAccounts();
            UpdateAllDeviceConnectionStatus(true);
            ShutdownIO(false);
        }

        protected override void PluginExiting()
        {
            // Only the shared shutdown runs on exit, with no account save, no status update and no
            // energy device write.
            ShutdownIO(true);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ShutdownIO(bool pluginExiting)
        {
            // The base shutdown runs first, then settings are written and monitoring stops last.
            base.ShutdownIO();

            pluginData.WriteSettings(this);
            // Energy devices are written only on a normal shutdown, not when the plugin is
            // exiting.
            if (pluginExiting != true)
            {
                pluginData.DeviceMappings.WriteAllEnergyDevices(HS, true);
            }

            StopMonitoring();
        }

        /// <summary>
        /// Maps each changed data point (index, new value, old value) onto its HomeSeer device. The
        /// type of the data point decides how the value is written.
        /// </summary>
        private void TuyaDevices_DeviceChangedEvent(object sender, IList<Tuple<int, object, object>> dataPointsChanged)
        {
            var device = sender as TuyaDevice;
            // The account may be missing, so it is null-checked here and again before energy
            // tracking.
            var account = pluginData.AccountState.GetAccountById(device.AccountId);
            if (account != null)
            {
                // Marks the account dirty so the next successful sync saves its devices even if
                // the sync reported nothing new.
                account.SaveNeededLatch = true;
            }

            foreach (var dataPoint in dataPointsChanged)
            {
                try
                {
                    var dataPointIndex = dataPoint.Item1;

                    // Looks up the HomeSeer device built for this Tuya device and data point
                    // index; a value below 1 means none is mapped yet.
                    var devId = pluginData.DeviceMappings.GetHomeSeerDevice(BuildTuyaDeviceAndDataPointId(device.Id, dataPointIndex));

                    //There is no device with this data point
                    if (devId < 1)
                    {
                        // Unmapped changes are kept per Tuya device id so they are not lost. The
                        // dictionary is locked because change events can arrive on other threads.
                        lock (pluginData.CachedDataPointsChanged)
                        {
                            if (!pluginData.CachedDataPointsChanged.TryGetValue(device.Id, out var cachedChanges))
                            {
                                // Entries are evicted only when a new device id is added. The
                                // check runs before the add, so the dictionary can briefly hold
                                // one entry more than MAX_CACHED_DEVICES.
                                while (pluginData.CachedDataPointsChanged.Count > MAX_CACHED_DEVICES)
                                {
                                    pluginData.CachedDataPointsChanged.Remove(pluginData.CachedDataPointsChanged.First().Key);
                                }
                                cachedChanges = pluginData.CachedDataPointsChanged[device.Id] = new List<Tuple<int, object, object>>();
                            }
                            ((List<Tuple<int, object, object>>)cachedChanges).AddRange(dataPointsChanged);
                            // Drops the earliest entries from the front so each device keeps at
                            // most MAX_CACHED_DATAPOINTS changes.
                            while (cachedChanges.Count > MAX_CACHED_DATAPOINTS)
                            {
                                cachedChanges.RemoveAt(0);
                            }
                        }
                        continue;
                    }

                    // Data points the device does not describe are skipped silently.
                    if (device.TuyaDeviceDataPoints.Contains(dataPoint.Item1))
                    {
                        var tuyaDataPoint = device.TuyaDeviceDataPoints[dataPoint.Item1];
                        var value = dataPoint.Item2;
                        var oldValue = dataPoint.Item3;
                        // A null value is swapped for a placeholder so the branches below can call
                        // ToString. For example, a null Boolean gets "Unknown", fails
                        // bool.TryParse and writes int.MinValue, and a null Colour becomes
                        // "000000", which writes 0.
                        if (value == null)
                        {
                            switch (tuyaDataPoint.DataPointType)
                            {
                                case TuyaDeviceDataPointTypeEnum.Value:
                                    value = double.MinValue;
                                    break;
                                case TuyaDeviceDataPointTypeEnum.String:
                                    value = String.Empty;
                                    break;
                                case TuyaDeviceDataPointTypeEnum.Colour:
                                    value = "000000";
                                    break;
                                case TuyaDeviceDataPointTypeEnum.Bitmap:
                                    value = double.MinValue;
                                    break;
                                case TuyaDeviceDataPointTypeEnum.Raw:
                                    value = String.Empty;
                                    break;
                                default:
                                    value = "Unknown";
                                    break;
                            }
                        }

                        if (tuyaDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Colour)
                        {
                            try
                            {
                                // Only the first six hex characters are used, e.g. "ff0000…" gives
                                // 0xFF0000 = 16711680 as the value and "ff0000" as the string. A
                                // shorter string makes Substring throw an
                                // ArgumentOutOfRangeException, which the ArgumentException handler
                                // catches, so nothing is written.
                                var hexString = value.ToString().Substring(0, 6);
                                uint hexInt = Convert.ToUInt32(hexString, 16);
                                // Colour writes always trigger, and the string is set with reset
                                // false.
                                SetDeviceValueAndFilter(devId, hexInt, true);
                                SetDeviceString(devId, hexString, false);
                            }
                            catch(ArgumentException) { }
                            catch(FormatException) { }
                            catch(OverflowException) { }
                        }
                        else if (tuyaDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Raw)
                        {
                            // Compares the new text with the old value through object Equals, so a
                            // non-string old value always counts as a change.
                            bool changeOrTrigger = !value.ToString().Equals(oldValue);
                            // A blank value or this literal is shown as value 1, "Not Scheduled".
                            // Anything else is value 2, "Scheduled".
                            if (string.IsNullOrWhiteSpace(value.ToString()) || string.Equals(value.ToString(),"QVA="))
                            {
                                SetDeviceValueAndFilter(devId, 1, changeOrTrigger);
                                SetDeviceString(devId, "Not Scheduled", changeOrTrigger);
                            }
                            else
                            {
                                SetDeviceValueAndFilter(devId, 2, changeOrTrigger);
                                SetDeviceString(devId, "Scheduled", changeOrTrigger);
                            }
                        }
                        else if (tuyaDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.String)
                        {
                            // String data points always carry value 1, and the text goes in the
                            // device string. The trigger flag is set only when the text differs
                            // from the old value.
                            bool changeOrTrigger = !value.ToString().Equals(oldValue);
                            SetDeviceValueAndFilter(devId, 1, changeOrTrigger);
                            SetDeviceString(devId, value.ToString(), changeOrTrigger);
                        }
                        else if (tuyaDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Boolean)
                        {
                            if (bool.TryParse(value.ToString(), out var valueBool))
                            {
                                // True maps to 255 and false to 0. Text that is not a boolean
                                // writes int.MinValue.
                                SetDeviceValueAndFilter(devId, valueBool ? 255 : 0, true);
                            }
                            else
                            {
                                SetDeviceValueAndFilter(devId, int.MinValue, true);
                            }
                        }
                        else if (tuyaDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Bitmap)
                        {
                            if (ulong.TryParse(value.ToString(), out var valueU64))
                            {
                                // For these products' Error bitmap, a nonzero value is reduced to
                                // the single highest-priority bit, checking bit 7 down to bit 1.
                                // For example, 80 (bits 6 and 4) becomes 64. A value with only bit
                                // 0, or only bits above 7, becomes 1.
                                if ( tuyaDataPoint.Code == "Error" &&
                                     iViewVacuumDevices.Contains(device.ProductId) &&
                                     valueU64 != 0)
                                {
                                    if ((valueU64 & (1 << 7)) != 0)
                                    {
                                        valueU64 = (1 << 7);  // Bin
                                    }
                                    else if ((valueU64 & (1 << 6)) != 0)
                                    {
                                        valueU64 = (1 << 6);   // Brush Jammed
                                    }
                                    else if ((valueU64 & (1 << 5)) != 0)
                                    {
                                        valueU64 =  (1 << 5);   // Bump
                                    }
                                    else if ((valueU64 & (1 << 4)) != 0)
                                    {
                                        valueU64 =  (1 << 4);   // Cliff
                                    }
                                    else if ((valueU64 & (1 << 3)) != 0)
                                    {
                                        valueU64 =  (1 << 3);  // Drop
                                    }
                                    else if ((valueU64 & (1 << 2)) != 0)
                                    {
                                        valueU64 =  (1 << 2);  // Wall Sensor
                                    }
                                    else if ((valueU64 & (1 << 1)) != 0)
                                    {
                                        valueU64 =  (1 << 1);    //Motor overheated
                                    }
                                    else
                                    {
                                        valueU64 =  (1);    //Unknown
                                    }
                                }
                                SetDeviceValueAndFilter(devId, valueU64, true);
                            }
                            else
                            {
                                // A value that cannot be parsed as an unsigned 64-bit number, such
                                // as a negative number or the double.MinValue placeholder, writes
                                // int.MinValue.
                                SetDeviceValueAndFilter(devId, int.MinValue, true);
                            }
                        }
                        else if (double.TryParse(value.ToString(), out double valueNative))
                        {
                            SetDeviceValueAndFilter(devId, valueNative, true);

                            if (IsPowerTrackingDevice(tuyaDataPoint))
                            {
                                if (account != null)
                                {
                                    // The account setting falls back to the global energy API
                                    // setting when unset.
                                    bool useEnergyApi = account.ResolveNullableBoolSetting(ConfigPage.USE_ENERGY_API, pluginData.GlobalUseEnergyApi);

                                    if (useEnergyApi == true)
                                    {
                                        // The power reading is divided by 100 for the energy
                                        // device, so 1234 is recorded as 12.34.
                                        pluginData.DeviceMappings.UpdateEnergyDevice(HS, devId, (valueNative / 100.0), false);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Values that are not numeric are first matched to a control label,
                            // but only for data points whose mode includes write access.
                            if (tuyaDataPoint.Mode.Contains("w"))
                            {
                                string valueEqControlString = null;
                                if (value is bool b)
                                {
                                    // Booleans are matched against the "On" and "Off" labels.
                                    valueEqControlString = b ? "On" : "Off";
                                }
                                else
                                {
                                    valueEqControlString = value.ToString();
                                }

                                if (valueEqControlString == null)
                                {
                                    continue;
                                }

                                var deviceInfo = DeviceInfoCache.GetOrAddDevice(devId);
                                if (deviceInfo == null)
                                {
                                    continue;
                                }

                                // The label must match exactly, including case. On a match the
                                // control's value is written and the enum lookup is skipped.
                                var foundControl = GetSingleControl(deviceInfo, valueEqControlString);
                                if (foundControl != null)
                                {
                                    SetDeviceValueAndFilter(devId, foundControl.ControlValue, true);
                                    continue;
                                }
                            }

                            // If no control matched, an enum data point writes the value's
                            // position in EnumValues. For example, "mid" in ["low","mid","high"]
                            // writes 1, and a value not in the list writes nothing.
                            if (tuyaDataPoint is TuyaDeviceEnumDataPoint enumDataPoint)
                            {
    
                                int index = enumDataPoint.EnumValues.IndexOf(value.ToString());
                                if (index >= 0)
                                {
                                    SetDeviceValueAndFilter(devId, index, true);
                                }
                            }

                        }

                    }
                }
                catch (Exception ex)
                {
                    /* Swallow this exception because the Tuya API is notifying us of device state changes for a disconnected device; the batch goes on */
                    if (!ex.Message.Contains("disconnected"))
                    {
                        // Each data point has its own try, so one failure is logged and the loop
                        // goes on with the next data point.
                        Utilities.WriteExceptionLog(this, ex, "DeviceChangedEvent for device {0}", device.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Swallows every exception from setting the value, so callers never see HomeSeer failures.
        /// </summary>
        internal void SetDeviceValueAndFilter(int deviceRef, double value, bool trigger)
        {
            try
            {
                SetDeviceValue(deviceRef, value, trigger);
            }
            catch{ }
        }

        /// <summary>
        /// Overrides the base method to swallow every exception, including for callers outside this
        /// file.
        /// </summary>
        public override void SetDeviceString(int deviceRef, string st,bool reset)
        {
            try
            {
                base.SetDeviceString(deviceRef, st, reset);
            }
            catch{ }
        }
        
        /// <summary>
        /// Returns the first single-range control whose label equals the name exactly, or null when
        /// there is none or deviceInfo is null.
        /// </summary>
        private CAPI.CAPIControl GetSingleControl(DeviceInfo deviceInfo, string name)
        {
            if (deviceInfo == null)
            {
                return null;
            }
            // Controls are read through the device info with a 30-minute TimeSpan argument.
            var deviceControls = deviceInfo.GetControls(HS, TimeSpan.FromMinutes(30));
            foreach (var cpiControl in deviceControls.SingleRangeControls)

            {
                if (cpiControl.SingleRangeEntry && (0==string.Compare(cpiControl.Label, name,false)) )
                {
                    return cpiControl;
                }
            }
            return null;
        }

        protected override void OnDeviceDeleted(int deviceRef)
        {
            // The Tuya mapping is removed before the base class handles the deletion.
            pluginData.DeviceMappings.RemoveHomeSeerDevice(deviceRef);
            base.OnDeviceDeleted(deviceRef);
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Synchronized locks this instance, so a sync result, a sync failure and the internal
        /// shutdown never overlap.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void TuyaDevices_Synchronized(object sender, Tuple<bool, string> syncResult)
        {
            TuyaDevices tuyaDevices = sender as TuyaDevices;

            var loggingLevel = GetAccountLoggingLevel(tuyaDevices);

            try
            {
                (IList<string> needConnectOrCreate, IList<string> needDelete) resynchState = pluginData.DeviceMappings.GetDeviceDifferences(tuyaDevices);

                if (resynchState.needConnectOrCreate.Count > 0 || resynchState.needDelete.Count > 0)
                {
                    Utilities.WriteInfoLog(this, loggingLevel, "Synchronization complete for account {0}. Need to connect or create {1} device(s) and remove {2} device(s)",
                                                                  tuyaDevices.TuyaClient.AccountId,
                                                                  resynchState.needConnectOrCreate.Count,
                                                                  resynchState.needDelete.Count);

                    // Deletions run before creations, and queued changes are applied only after
                    // every device has been connected or created.
                    foreach (var devIdDel in resynchState.needDelete)
                    {
                        DeleteDevices(tuyaDevices, devIdDel);
                    }

                    List<Tuple<TuyaDevice, IList<Tuple<int, object, object>>>> dataPointChangedQueue = new List<Tuple<TuyaDevice, IList<Tuple<int, object, object>>>>();

                    foreach (var deviceId in resynchState.needConnectOrCreate)
                    {
                        if (Shutdown)
                        {
                            // Returning on shutdown skips the queued changes, the sync data save
                            // and the device save.
                            return;
                        }
                        ConnectOrCreateDevices(deviceId, ref dataPointChangedQueue);
                    }

                    foreach (var dataPointChanged in dataPointChangedQueue)
                    {
                        TuyaDevices_DeviceChangedEvent(dataPointChanged.Item1, dataPointChanged.Item2);
                    }


                    DeviceInfoCache.SaveToCache(TimeSpan.FromMinutes(5));
                }
                else if (tuyaDevices.SynchronizationSuccessCount == 1 || ((int) loggingLevel >= (int)LogLevels.Debug && (int)loggingLevel < Int32.MaxValue))
                {
                    Utilities.WriteInfoLog(this, "Synchronization complete for account {0}. Total HomeSeer devices {1} Root Tuya devices {2}",
                                                                 tuyaDevices.TuyaClient.AccountId,
                                                                 pluginData.DeviceMappings.TotalHomeSeerDeviceCount,
                                                                 pluginData.DeviceMappings.TotalTuyaDeviceCount);
                }


                SaveSyncData(tuyaDevices, syncResult.Item2);

                var acct =  pluginData.AccountState.GetAccountById(tuyaDevices.TuyaClient.AccountId);
                // Devices are saved when the sync reports a change or when a change event has set
                // the account's latch since the last save.
                SaveDevices(tuyaDevices,  syncResult.Item1 || ((acct != null) && acct.SaveNeededLatch));

				// Status and graphic pair upgrades are checked only once, after the account's
				// first successful sync.
				if(tuyaDevices.SynchronizationSuccessCount == 1)
				{
					CheckIfPairsNeedUpdating(tuyaDevices);
				}

                // Refreshes every root device's connection status after each successful sync.
                UpdateAllDeviceConnectionStatus(false);

            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, loggingLevel, ex, "TuyaDevices_Synchronized");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void TuyaDevices_SynchronizationFailed(object sender, long failureCount)
        {
            TuyaDevices tuyaDevices = sender as TuyaDevices;

            var loggingLevel = GetAccountLoggingLevel(tuyaDevices);

            try
            {
                Utilities.WriteWarningLog(this, loggingLevel, "Synchronization for account {0} failed. Failure count {1}", tuyaDevices.TuyaClient.AccountId, failureCount);
                // Only a failure count of zero starts a new sync, and the handler blocks on Result
                // until it finishes.
                if (failureCount == 0)
                {
                    var _ = tuyaDevices.SyncDevices(LoadSyncData(tuyaDevices)).Result;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, loggingLevel, ex, "TuyaDevices_SynchronizationFailed");
            }
        }

        private void TuyaDevices_DeviceConnectionChangedEvent(object sender, bool e)
        {
            // Counts connection changes before refreshing the one device's status.
            pluginData.DeviceConnectionChangedCount++;
            UpdateDeviceConnectionStatus(sender as TuyaDevice);
        }

        private void UpdateAllDeviceConnectionStatus(bool isShutdown = false)
        {
          
            var devices = pluginData.DeviceMappings.GetRootDevices();

            foreach(var device in devices)
            {
                // On shutdown each root device shows PluginStopped with an empty string. A device
                // already showing Removing keeps its value, and errors are ignored device by
                // device.
                if(isShutdown)
                {
                    var devId = pluginData.DeviceMappings.GetHomeSeerDevice(device);
                    if (devId >= 1)
                    {

                        try
                        {
                            if (HS.DeviceValue(devId) != (int)TuyaDeviceConnectionState.Removing)
                            {
                                SetDeviceValueAndFilter(devId, (int)TuyaDeviceConnectionState.PluginStopped, true);
                            }
                            SetDeviceString(devId, String.Empty, false);
                        }
                        catch { }
                    }
                }
                else
                {
                    // Otherwise status is recomputed from the live Tuya device; a device that
                    // cannot be found is ignored there.
                    UpdateDeviceConnectionStatus(GetTuyaDeviceById(device));
                }
            }
        }

        private TuyaDevice GetTuyaDeviceById(string tuyaDeviceId)
        {
            return pluginData.AccountMappings.GetTuyaDeviceById(tuyaDeviceId);
        }

        /// <summary>
        /// Returns (null, null) when the Tuya device is not found or an exception occurs, and
        /// (device, null) when the mapped data point index is not on the device.
        /// </summary>
        private (TuyaDevice TuyaDevice, TuyaDeviceDataPoint TuyaDataPoint) GetTuyaDeviceAndDataPointForHomeSeerDevice(int deviceRef)
        {
            try
            {
                var devInfo = pluginData.DeviceMappings.GetTuyaDevice(deviceRef);

                var tdevice = GetTuyaDeviceById(devInfo.tuyaDeviceId);

                if (tdevice == null)
                {
                    return (null, null);
                }

                if (!tdevice.TuyaDeviceDataPoints.Contains(devInfo.dataPointIndex))
                {
                    return (tdevice, null);
                }

                    var dataPoint = tdevice.TuyaDeviceDataPoints[devInfo.dataPointIndex];

                    return (tdevice, dataPoint);

            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "GetDataPointForHomeSeerDevice:{0}", deviceRef);
            }

            return (null, null);
        }

        /// <summary>
        /// A data point counts as a power reading only when it is a Value type with code
        /// "cur_power".
        /// </summary>
        protected bool IsPowerTrackingDevice(TuyaDeviceDataPoint tuyaDataPoint)
        {
            if (tuyaDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Value &&
               tuyaDataPoint.Code == "cur_power")
            {
                return true;

            }

            return false;
        }

        protected bool IsPowerTrackingDevice(DeviceInfo deviceInfo)
        {
            // This overload tests the HomeSeer device type string instead, with a case-sensitive
            // suffix match.
            if (deviceInfo.DeviceTypeString.EndsWith("cur_power", StringComparison.Ordinal))
            {
                return true;
            }
            return false;
        }



        internal void UpdateDeviceConnectionStatus(TuyaDevice tuyaDevice)
        {
            if (tuyaDevice == null)
            {
                return;
            }

            try
            {
                var devId = pluginData.DeviceMappings.GetHomeSeerDevice(tuyaDevice.Id);
                if (devId < 1)
                {
                    return;
                }
                // Checks run in priority order: pending factory reset, no account (Orphaned), TCP,
                // MQTT, then offline.
                if (configPage != null && configPage.FactoryResetContainsDevice(tuyaDevice))
                {
                    SetDeviceValueAndFilter(devId, (int)TuyaDeviceConnectionState.Removing, true);
                    SetDeviceString(devId, "(Scheduled for Deletion)", false);
                }
                else if (tuyaDevice.AccountId == null)
                {
                    SetDeviceValueAndFilter(devId, (int)TuyaDeviceConnectionState.Orphaned, true);
                    SetDeviceString(devId, String.Empty, false);
                }
                else if (tuyaDevice.IsTcpOnline)
                {
                    SetDeviceValueAndFilter(devId, (int)TuyaDeviceConnectionState.TCP, true);
                    // The TCP status string always includes the IP address, while the MQTT string
                    // includes it only when one is known.
                    SetDeviceString(devId, $"TCP {tuyaDevice.IpAddress}", false);
                }
                else if (tuyaDevice.IsMqttOnline)
                {
                    SetDeviceValueAndFilter(devId, (int)TuyaDeviceConnectionState.MQTT, true);
                    var ipAddress = tuyaDevice.IpAddress;
                    if (!String.IsNullOrEmpty(ipAddress))
                    {
                        SetDeviceString(devId, $"MQTT ({ipAddress})", false);
                    }
                    else
                    {
                        SetDeviceString(devId, $"MQTT", false);
                    }
                }
                else
                {
                    var devInfo = DeviceInfoCache.GetDeviceInfo(devId);
                    // Offline is written only when the device info is missing or its current value
                    // is nonzero, so a value already at 0 is left unchanged.
                    if (devInfo == null || Math.Abs(devInfo.GetValue(HS) - 0.0) > Double.Epsilon)
                    {
                        SetDeviceValueAndFilter(devId, (int)TuyaDeviceConnectionState.Offline, true);
                        SetDeviceString(devId, String.Empty, false);
                    }
                }
            }
            catch (NullReferenceException) { }
            catch (Exception e)
            {
                // "Client is not connected" errors are ignored. Any other error is logged and
                // thrown again to the caller.
                if (!e.Message.StartsWith("Client is not connected", StringComparison.OrdinalIgnoreCase))
                {
                    var loggingLevel = GetAccountLoggingLevel(tuyaDevice.TuyaDevices);

                    Utilities.WriteExceptionLog(this, loggingLevel, e, "UpdateDeviceConnectionStatus");
                    throw e;
                }
            }
        }

		/// <summary>
		/// Rebuilds status and graphic pairs when the stored per-account version is behind the
		/// plugin's version. Parent devices and child devices are tracked separately in the INI
		/// file.
		/// </summary>
		void CheckIfPairsNeedUpdating(TuyaDevices tuyaDevices)
		{
            try
            {
                long lastVersionProcessed = 0;

                string accountSettingsKeyParent = "ParentDeviceStatusPairVersion_" + tuyaDevices.TuyaClient.AccountId;

                // A missing or unreadable setting leaves the version at 0, which triggers an
                // upgrade whenever the plugin's version is above 0.
                long.TryParse(HS.GetINISetting("Settings", accountSettingsKeyParent, "", IniFileName()), out lastVersionProcessed);

                // Upgrades when the stored version is lower, or when it differs by more than 10
                // either way. With a current version of 5, stored 3 or 20 upgrades and stored 7
                // does not.
                if (lastVersionProcessed < pluginData.ParentDeviceStatusPairVersion || Math.Abs(lastVersionProcessed - pluginData.ParentDeviceStatusPairVersion) > 10)
                {
                    if (pluginData.DeviceMappings.GetRootDevices().Any())
                    {
                        Utilities.WriteInfoLog(this, "Upgrading root deviice status and graphic pairs to latest version");

                        var all_devices = new List<int>(pluginData.DeviceMappings.GetAllDevices());
                        foreach (var devId in all_devices)
                        {
                            var deviceInfo = DeviceInfoCache.GetDeviceInfo(devId);
                            if (deviceInfo != null)
                            {
                                // Devices whose Device_Type is Int32.MinValue are handled in this
                                // parent pass, and all others in the child pass below.
                                if (deviceInfo.DeviceTypeInfo.Device_Type == Int32.MinValue)
                                {
                                    UpdateDevicePairs(tuyaDevices, devId);
                                }
                            }
                        }

                        HS.SaveEventsDevices();
                    }

                    // The version is recorded even when there are no root devices, so the check is
                    // not repeated until the plugin's version changes.
                    HS.SaveINISetting("Settings", accountSettingsKeyParent, pluginData.ParentDeviceStatusPairVersion.ToString(), IniFileName());
                }


                lastVersionProcessed = 0;
                // The child key is built from a different prefix, so the two versions are stored
                // independently.
                string accountSettingsKeyChild = "ChildDeviceStatusPairVersion" + tuyaDevices.TuyaClient.AccountId;

                long.TryParse(HS.GetINISetting("Settings", accountSettingsKeyChild, "", IniFileName()), out lastVersionProcessed);

                if (lastVersionProcessed < pluginData.ChildDeviceStatusPairVersion || Math.Abs(lastVersionProcessed - pluginData.ChildDeviceStatusPairVersion) > 10)
                {
                    if (pluginData.DeviceMappings.GetRootDevices().Any())
                    {
                        Utilities.WriteInfoLog(this, "Upgrading child device status and graphic pairs to latest version");

                        var all_devices = new List<int>(pluginData.DeviceMappings.GetAllDevices());
                        foreach (var devId in all_devices)
                        {
                            var deviceInfo = DeviceInfoCache.GetDeviceInfo(devId);
                            if (deviceInfo != null)
                            {
                                // Only devices whose Device_Type is not Int32.MinValue are handled
                                // here.
                                if (deviceInfo.DeviceTypeInfo.Device_Type != Int32.MinValue)
                                {
                                    UpdateDevicePairs(tuyaDevices, devId);
                                }
                            }
                        }

                        HS.SaveEventsDevices();
                    }

                    HS.SaveINISetting("Settings", accountSettingsKeyChild, pluginData.ChildDeviceStatusPairVersion.ToString(), IniFileName());
                }
            }
            catch (Exception e)
            {
                Utilities.WriteExceptionLog(this, e, "CheckIfPairsNeedUpdating");
            }
        }

        private void UpdateDevicePairs(TuyaDevices tuyaDevices, int deviceRef)
        {
            var deviceInfo = DeviceInfoCache.GetDeviceInfo(deviceRef);
            if (deviceInfo == null)
            {
                return;
            }
            var devInfo = GetTuyaDeviceAndDataPointForHomeSeerDevice(deviceRef);
            if (devInfo.TuyaDevice == null)
            {
                return;
            }

            // Existing value-status and value-graphic pairs are cleared before rebuilding.
            HS.DeviceVSP_ClearAll(deviceRef, true);
            HS.DeviceVGP_ClearAll(deviceRef, true);

            if (deviceInfo.DeviceTypeInfo.Device_Type == Int32.MinValue)
            {
                // Devices whose Device_Type is Int32.MinValue also get their connection status
                // pairs recreated before the data point pairs.
                CreateRootConnectionStatusDevices(deviceRef);
            }

            // CreateDevicePairs reports whether pairs were created, and the SHOW_VALUES flag is
            // set or cleared to match that, changing only when it differs.
            var withPairs = CreateDevicePairs(deviceRef, devInfo.TuyaDevice.ProductId, devInfo.TuyaDataPoint);

            DeviceClass device = (DeviceClass)HS.GetDeviceByRef(deviceRef);
            var showsValues = device.MISC_Check(null, Enums.dvMISC.SHOW_VALUES);

            if (withPairs != showsValues)
            {
                if (withPairs)
                {
                    device.MISC_Set(HS, Enums.dvMISC.SHOW_VALUES);
                }
                else
                {
                    device.MISC_Clear(HS, Enums.dvMISC.SHOW_VALUES);
                }
            }
        }



        #endregion
    }
}
