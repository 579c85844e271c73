/*
 * Links each Tuya device to HomeSeer devices: one parent device for the Tuya device and one child
 * device per data point. Each is looked up first in the in-memory DeviceMappings, then in the
 * INI-file cache and HomeSeer's address index, and is created only when none of these find it.
 * CreateParentDevice and CreateChildDevice set the HomeSeer device properties, then call
 * CreateDevicePairs, which picks control and status builders by data point type, code and product
 * id. DeviceChanged compares HomeSeer's stored value with a data point's current value, so values
 * that changed while the device was offline can be replayed. DeleteDevices removes the mappings
 * and, when the parent's value is Removing and the delete setting allows it, also deletes the
 * HomeSeer devices.
 */
using HomeSeerAPI;
using HomeSeerAPI.DeviceTypeInfo_m;
using HomeSeerShared;
using HomeSeerShared.ControlTypes;
using Newtonsoft.Json;
using Scheduler.Classes;
using System;
using System.Collections.Generic;
using System.Linq;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;
using TuyaSmart.Discovery;
using TuyaSmart.Network;
using TuyaSmart.Response;
using TuyaSmart.Util;

namespace HSPI_RendarenTuya
{
    public partial class HSPI : HomeSeerSharedPluginBase
	{
        /// <summary>
        /// Finds or creates the parent HomeSeer device for a Tuya device and one child per data
        /// point, and records all of them in the mappings. Changes to replay are appended to
        /// initialDevicesState. Returns false when the Tuya device is unknown, the parent cannot be
        /// obtained, or an exception is logged.
        /// </summary>
        private bool ConnectOrCreateDevices(string tuyaDeviceId, ref List<Tuple<TuyaDevice, IList<Tuple<int, object, object>>>> initialDevicesState)
        {
            // Any exception is logged, and the method then returns false, just as it does for an
            // unknown device or a missing parent.
            try
            {
                TuyaDevice tuyaDevice = this.GetTuyaDeviceById(tuyaDeviceId);
                if (tuyaDevice == null)
                {
                    Utilities.WriteWarningLog(this, "ConnectOrCreateDevices could not find Tuya device {0}", tuyaDeviceId);
                    return false;
                }
                // The bare id is the key in DeviceMappings. The HomeSeer address is this id with
                // TUYA_ADDRESS_PREFIX in front, which is what FindHomeSeerDevice and
                // CreateParentDevice use.
                string rootAddress = this.BuildTuyaDeviceAndDataPointId(tuyaDeviceId, DeviceMappings.ROOT_DEVICE);
                List<int> homeSeerDevices = new List<int>();
                int homeSeerDevice = this.pluginData.DeviceMappings.GetHomeSeerDevice(rootAddress);
                // A mapped reference is kept only when IsVirtualDevice accepts its cached device
                // info for this address. Otherwise it is reset to -1, so the slower INI and
                // HomeSeer lookup runs.
                if (!IsVirtualDevice(this.DeviceInfoCache.GetOrAddDevice(homeSeerDevice), rootAddress))
                {
                    homeSeerDevice = -1;
                }
                if (homeSeerDevice == -1)
                {
                    // FindHomeSeerDevice can return 0 as well as -1. A 0 skips creation here and
                    // then fails the positive check below, so the method returns false.
                    homeSeerDevice = this.FindHomeSeerDevice(DeviceMappings.TUYA_ADDRESS_PREFIX + rootAddress);
                    if (homeSeerDevice == -1)
                    {
                        // The root data point is passed only when the device has one. A null makes
                        // CreateDevicePairs return false, so the parent gets no value flags.
                        TuyaDeviceDataPoint rootDp = tuyaDevice.TuyaDeviceDataPoints.Contains(DeviceMappings.ROOT_DEVICE) ? tuyaDevice.TuyaDeviceDataPoints[DeviceMappings.ROOT_DEVICE] : null;
                        (string deviceName, string deviceLocation1, string deviceLocation2) = this.GetDefaultDeviceLocation(tuyaDevice);
                        // CreateParentDevice returns 0 on failure. StoreHomeSeerDeviceMapping
                        // ignores a 0, and the positive check below then makes the method return
                        // false.
                        homeSeerDevice = this.CreateParentDevice(deviceName, tuyaDevice.ProductId, deviceLocation1, deviceLocation2, tuyaDeviceId, rootDp);
                        this.StoreHomeSeerDeviceMapping(DeviceMappings.TUYA_ADDRESS_PREFIX + rootAddress, homeSeerDevice);
                        this.HS.SaveEventsDevices();
                    }
                }
                // From here on the parent reference is positive, so the parent and its children
                // can be registered.
                if (homeSeerDevice > 0)
                {
                    // The parent is registered with power tracking off and ROOT_DEVICE_STRING as
                    // its code.
                    this.pluginData.DeviceMappings.AddHomeSeerDevice(homeSeerDevice, rootAddress, false, ROOT_DEVICE_STRING);
                    homeSeerDevices.Add(homeSeerDevice);
                    // Each entry is (data point index, value, value) and will be replayed through
                    // initialDevicesState.
                    List<Tuple<int, object, object>> changes = new List<Tuple<int, object, object>>();
                    foreach (TuyaDeviceDataPoint tuyaDeviceDataPoint in tuyaDevice.TuyaDeviceDataPoints)
                    {
                        // Data points with a negative index get no child device.
                        if (tuyaDeviceDataPoint.DataPointIndex >= 0)
                        {
                            string deviceAndDataPointId = this.BuildTuyaDeviceAndDataPointId(tuyaDeviceId, tuyaDeviceDataPoint.DataPointIndex);
                            int childDevice = this.pluginData.DeviceMappings.GetHomeSeerDevice(deviceAndDataPointId);
                            // This uses the same validation as the parent: a mapped child that
                            // fails IsVirtualDevice is treated as unmapped.
                            if (!IsVirtualDevice(this.DeviceInfoCache.GetOrAddDevice(childDevice), deviceAndDataPointId))
                            {
                                childDevice = -1;
                            }
                            if (childDevice == -1)
                            {
                                childDevice = this.FindHomeSeerDevice(DeviceMappings.TUYA_ADDRESS_PREFIX + deviceAndDataPointId);
                                if (childDevice == -1)
                                {
                                    // CreateChildDevice returns -1 when the parent is missing or
                                    // not owned by this plugin, or after an exception. The
                                    // positive check below then skips the child.
                                    childDevice = this.CreateChildDevice(homeSeerDevice, tuyaDeviceId, tuyaDevice.ProductId, tuyaDeviceDataPoint);
                                    this.StoreHomeSeerDeviceMapping(DeviceMappings.TUYA_ADDRESS_PREFIX + deviceAndDataPointId, childDevice);
                                    this.HS.SaveEventsDevices();
                                }
                            }
                            if (childDevice > 0)
                            {
                                // The child is registered with its power-tracking flag and its
                                // data point code, so later lookups by address find this
                                // reference.
                                this.pluginData.DeviceMappings.AddHomeSeerDevice(childDevice, deviceAndDataPointId, this.IsPowerTrackingDevice(tuyaDeviceDataPoint), tuyaDeviceDataPoint.Code);
                                homeSeerDevices.Add(childDevice);
                                // The comparison runs only while the Tuya device is not connected.
                                // Once it is connected, its own status reports supply the values.
                                if (!tuyaDevice.IsConnected)
                                {
                                    // value could have changed while we were offline
                                    if (DeviceChanged(DeviceInfoCache.GetDeviceInfo(childDevice), tuyaDeviceDataPoint))
                                    {
                                        lock (changes)
                                        {
                                            // The current value fills both value slots of the
                                            // tuple.
                                            changes.Add(new Tuple<int, object, object>(tuyaDeviceDataPoint.DataPointIndex, tuyaDeviceDataPoint.CurrentValue, tuyaDeviceDataPoint.CurrentValue));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // This warms the device info cache for the parent and every linked child, so
                    // later lookups do not have to query HomeSeer.
                    foreach (int h in homeSeerDevices)
                    {
                        DeviceInfoCache.GetOrAddDevice(h);
                    }
                    this.SetTuyaDeviceToHomeSeerDeviceSettings(tuyaDevice);
                    // The plugin-wide history length is copied onto the device each time it is
                    // connected.
                    tuyaDevice.LastStatusesToKeep = this.pluginData.GlobalLastStatusesToKeep;
                    // Only a non-empty change list is queued, so a device with nothing to replay
                    // adds no entry.
                    if (changes.Count > 0)
                    {
                        initialDevicesState.Add(new Tuple<TuyaDevice, IList<Tuple<int, object, object>>>(tuyaDevice, changes));
                    }
                    // Values cached for this device while it was unlinked are moved into
                    // initialDevicesState and then removed, so each is replayed once. They are
                    // queued after the offline changes found above.
                    lock (this.pluginData.CachedDataPointsChanged)
                    {
                        if (this.pluginData.CachedDataPointsChanged.ContainsKey(tuyaDevice.Id))
                        {
                            initialDevicesState.Add(new Tuple<TuyaDevice, IList<Tuple<int, object, object>>>(tuyaDevice, this.pluginData.CachedDataPointsChanged[tuyaDevice.Id]));
                            this.pluginData.CachedDataPointsChanged.Remove(tuyaDevice.Id);
                        }
                    }
                    // True means a positive parent was found or created. It does not mean every
                    // child was.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "ConnectOrCreateDevices");
            }
            return false;
        }

        /// <summary>
        /// Find the HomeSeer device associated with a give Tuya device and data point.
        /// Search file cache, in-memory cache and then searches HomeSeer.
        /// If a device is found in HomeSeer it this will be added
        /// to the file and in-memory caches.
        /// </summary>
        /// <param name="tuyaDeviceAddress">The Tuya device address</param>
        /// <returns>The HomeSeer reference id of the device</returns>
        private int FindHomeSeerDevice(string tuyaDeviceAddress)
        {
            try
            {
                // Does it exist in the prior-search cache
                int deviceRef;
                if (this.pluginData.IniFileDeviceMappings.TryGetValue(tuyaDeviceAddress, out deviceRef))
                {
                    // A cached entry is trusted only if HomeSeer still has a device at that
                    // reference whose interface name matches this plugin exactly and whose address
                    // matches ignoring case. A stale entry falls through to the HomeSeer search.
                    DeviceInfo deviceInfo = this.DeviceInfoCache.GetOrAddDevice(deviceRef, TimeSpan.FromMinutes(1));
                    if ((deviceInfo != null) && string.Equals(deviceInfo.InterfaceName, this.Name, StringComparison.Ordinal) && string.Equals(deviceInfo.Address, tuyaDeviceAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        return deviceRef;
                    }
                }

                // Does it exist in HomeSeer? Value can be 0 so check
                // for less than zero to determine failure
                deviceRef = HS.DeviceExistsAddressFull(tuyaDeviceAddress, false);
                // Only positive references are cached and remembered. A 0 or negative result is
                // returned unchanged to the caller.
                if (deviceRef > 0)
                {
                    this.DeviceInfoCache.GetOrAddDevice(deviceRef, TimeSpan.FromMinutes(1)); 
                    StoreHomeSeerDeviceMapping(tuyaDeviceAddress, deviceRef);
                }
                return deviceRef;
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "FindHomeSeerDevice:{0}", tuyaDeviceAddress);
            }
            // -1 is returned only after an exception.
            return -1;
        }

        /// <summary>
        /// Stores the HomeSeer reference id of a device to the plugin's ini file cache.
        /// This is used for faster access on subsequent lookups. The cache is not
        /// guarenteed and should only be used as a fast lookup. If the cached reference
        /// refers to a different device than the one associated to the Tuya
        /// device / data point then the cache entry will be ignored.
        /// </summary>
        /// <param name="tuyaDeviceAddress">The Tuya device address</param>
        /// <param name="homeSeerDeviceRef">The HomeSeer reference id</param>
        private void StoreHomeSeerDeviceMapping(string tuyaDeviceAddress, int homeSeerDeviceRef)
        {
            // A blank address or a reference below 1 is ignored, so the failure values 0 and -1
            // are never written to the file.
            if (string.IsNullOrWhiteSpace(tuyaDeviceAddress) || (homeSeerDeviceRef < 1))
            {
                return;
            }
            // A failure to write is only logged. Callers cannot tell whether the cache entry was
            // stored.
            try
            {
                // Save reference to INI file
                this.HsApplication.SaveINISetting("Devices", tuyaDeviceAddress, homeSeerDeviceRef.ToString(), this.DataFileName());
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "StoreHomeSeerDeviceMapping:{0}:{1}", tuyaDeviceAddress, homeSeerDeviceRef);
            }
        }

        /// <summary>
        /// Returns true when the HomeSeer value of the device differs from the data point's current
        /// value, and the comparison depends on the value's type. Missing device info counts as
        /// changed, a null data point value counts as unchanged, and a type not listed here always
        /// counts as changed.
        /// </summary>
        private bool DeviceChanged(DeviceInfo deviceInfo, TuyaDeviceDataPoint tuyaDeviceDataPoint)
        {
            if (deviceInfo == null)
            {
                return true;
            }

            // HomeSeer stores a double. For the integer cases below it is truncated, so a HomeSeer
            // value of 5.7 and a data point value of 5 compare as equal.
            double homeSeerValue = HS.DeviceValueEx(deviceInfo.ReferenceId);
            if (tuyaDeviceDataPoint.CurrentValue == null)
            {
                return false;
            }
            if (tuyaDeviceDataPoint.CurrentValue is ulong)
            {
                // The double is cast to ulong and subtracted. Any nonzero difference counts as a
                // change, for example 5.0 against 5UL gives 0, which is unchanged.
                return ((ulong)homeSeerValue - (ulong)tuyaDeviceDataPoint.CurrentValue != 0);
            }
            if (tuyaDeviceDataPoint.CurrentValue is long)
            {
                return Math.Abs((long)homeSeerValue - (long)tuyaDeviceDataPoint.CurrentValue) > 0;
            }
            if (tuyaDeviceDataPoint.CurrentValue is int)
            {
                return Math.Abs((int)homeSeerValue - (int)tuyaDeviceDataPoint.CurrentValue) > 0;
            }
            if (tuyaDeviceDataPoint.CurrentValue is string)
            {
                // Strings are compared against the device string in HomeSeer, not its numeric
                // value, and the comparison is case-sensitive.
                return !string.Equals(HS.DeviceString(deviceInfo.ReferenceId), (string)tuyaDeviceDataPoint.CurrentValue, StringComparison.Ordinal);
            }
            if (tuyaDeviceDataPoint.CurrentValue is bool)
            {
                // A HomeSeer value of 0 matches false and any nonzero value matches true. For
                // example, 0 against true is a change, and 3 against true is not.
                return (((int)homeSeerValue == 0) && ((bool)tuyaDeviceDataPoint.CurrentValue)) ||
                    (((int)homeSeerValue != 0) && (!(bool)tuyaDeviceDataPoint.CurrentValue));
            }

            return true;
        }

        /// <summary>
        /// Returns the name and the two locations for a new parent device.
        /// </summary>
        private (string deviceName, string deviceLocation1, string deviceLocation2) GetDefaultDeviceLocation(TuyaDevice tuyaDevice)
        {
            // A remembered location must be three comma-separated Base64 parts: name, location 1
            // and location 2. For example, a stored value with only two parts is ignored and the
            // defaults below are used.
            if (this.pluginData.RememberDeviceLocations)
            {
                string existingLocation = this.HS.GetINISetting("DeviceLocation", tuyaDevice.Id, "", this.IniFileName());
                if (!string.IsNullOrWhiteSpace(existingLocation))
                {
                    string[] parts = existingLocation.Split(',');
                    if (parts.Length == 3)
                    {
                        return (Base64.DecodeFrom64(parts[0]), Base64.DecodeFrom64(parts[1]), Base64.DecodeFrom64(parts[2]));
                    }
                }
            }

            string deviceLocation1 = null;
            string deviceLocation2 = null;
            // The account's location settings are the defaults. A blank setting, or no account at
            // all, falls back to the plugin NAME.
            Account account = this.pluginData.AccountState.GetAccountById(tuyaDevice.AccountId);
            if(account != null)
            {
                deviceLocation1 = account.GetSetting(ConfigPage.LOCATION1, "");
                deviceLocation2 = account.GetSetting(ConfigPage.LOCATION2, "");
            }
            if (string.IsNullOrWhiteSpace(deviceLocation1))
            {
                deviceLocation1 = this.NAME;
            }
            if (string.IsNullOrWhiteSpace(deviceLocation2))
            {
                deviceLocation2 = this.NAME;
            }
            // When the remembered value is not used, the device name is the Tuya device name with
            // whitespace trimmed.
            return (tuyaDevice.Name.Trim(), deviceLocation1, deviceLocation2);
        }

        /// <summary>
        /// Unlinks a Tuya device from HomeSeer. Mappings are removed first, then ownership and the
        /// parent's Removing value are checked, and only then is factory-reset handling done and
        /// the HomeSeer devices optionally deleted.
        /// </summary>
        private bool DeleteDevices(TuyaDevices tuyaDevices, string tuyaDeviceId)
        {
            Utilities.WriteInfoLog(this, "Delinking Tuya device {0}", tuyaDeviceId);
            TuyaDevice tuyaDevice = this.GetTuyaDeviceById(tuyaDeviceId);
            Account account = this.pluginData.AccountState.GetAccountById(tuyaDevices.TuyaClient.AccountId);
            int homeSeerDeviceRef = this.pluginData.DeviceMappings.GetHomeSeerDevice(tuyaDeviceId);
            ISet<int> associatedDevices = pluginData.DeviceMappings.GetHomeSeerDevices(tuyaDeviceId);
            // With no mappings nothing is changed, and false is returned.
            if (associatedDevices == null)
            {
                return false;
            }
            // This takes a snapshot, so the removal loop and the later deletion do not depend on
            // the mapping's own set while it is being changed.
            associatedDevices = new HashSet<int>(associatedDevices);
            foreach (int d in associatedDevices)
            {
                this.pluginData.DeviceMappings.RemoveHomeSeerDevice(d);
            }

            // verify the device is owned by this plugin
            if (!string.Equals(this.DeviceInfoCache.GetDeviceInfo(homeSeerDeviceRef).InterfaceName, this.Name, StringComparison.Ordinal))
            {
                Utilities.WriteErrorLog(this, "DeleteDevices attempted to delete a device not owned by this plugin");
                return false;
            }
            try
            {
                // Deletion only goes ahead when the parent device's value is Removing; for any
                // other value the mappings have already been removed above, but the HomeSeer
                // devices and the factory-reset handling are left alone and false is returned.
                if (this.HS.DeviceValue(homeSeerDeviceRef) != (int)TuyaDeviceConnectionState.Removing)
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "DeleteDevices:DeviceValue:{0}", homeSeerDeviceRef);
                return false;
            }

            // Factory-reset handling runs only once the parent's value is Removing.
            this.configPage.FactoryResetDeviceDeleted(tuyaDevice);

            // delete the HomeSeer device if required
            if ((account == null ? this.pluginData.GlobalDeleteLocalOnlyDevices : account.ResolveNullableBoolSetting(ConfigPage.DELETE_LOCAL_ONLY_DEVICES, this.pluginData.GlobalDeleteLocalOnlyDevices)) && 
                (homeSeerDeviceRef > 0))
            {
                try
                {
                    Utilities.WriteInfoLog(this, "Deleting HomeSeer device {0} and all child devices", homeSeerDeviceRef);
                    // Every snapshotted reference is deleted, so the parent and all of its
                    // children go together.
                    foreach (int r in associatedDevices)
                    {
                        this.HS.DeleteDevice(r);
                    }
                    this.HS.SaveEventsDevices();
                }
                catch (Exception ex)
                {
                    // Deletion errors are only logged, and true is still returned.
                    Utilities.WriteExceptionLog(this, ex, "DeleteDevices:{0}", homeSeerDeviceRef);
                }
            }
            // True means the mappings were removed and the parent was in the Removing state,
            // whether or not any HomeSeer device was deleted.
            return true;
        }

        /// <summary>
        /// Creates the HomeSeer root device for a Tuya device. It returns the new reference, or 0
        /// when HomeSeer gives no positive reference or an exception is logged.
        /// </summary>
        private int CreateParentDevice(string deviceName, string productId, string defaultLocation1, string defaultLocation2, string deviceId, TuyaDeviceDataPoint tuyaDeviceDataPoint)
        {
            try
            {
                int deviceRef = this.HS.NewDeviceRef(deviceName);
                if (deviceRef > 0)
                {
                    DeviceClass device = (DeviceClass)this.HS.GetDeviceByRef(deviceRef);
                    device.set_Device_Type_String(this.HS, this.NAME + " " + ROOT_DEVICE_STRING);
                    DeviceTypeInfo deviceType = new DeviceTypeInfo();
                    deviceType.Device_API = DeviceTypeInfo.eDeviceAPI.Plug_In;
                    // int.MinValue is the device type of the root device. Child devices use their
                    // data point type instead.
                    deviceType.Device_Type = int.MinValue;
                    device.set_DeviceType_Set(this.HS, deviceType);
                    device.set_Interface(this.HS, this.NAME);
                    device.set_InterfaceInstance(this.HS, this.InstanceFriendlyName());
                    // The address is the prefix plus the root id, the same string that
                    // FindHomeSeerDevice searches for.
                    device.set_Address(this.HS, DeviceMappings.TUYA_ADDRESS_PREFIX + this.BuildTuyaDeviceAndDataPointId(deviceId, DeviceMappings.ROOT_DEVICE));
                    device.set_Last_Change(this.HS, DateTime.Now);
                    device.set_Location(this.HS, defaultLocation1);
                    device.set_Location2(this.HS, defaultLocation2);
                    device.set_Relationship(this.HS, Enums.eRelationship.Parent_Root);
                    // The connection status devices are created before the value pairs, and
                    // whether they exist does not depend on the root data point.
                    CreateRootConnectionStatusDevices(deviceRef);
                    // The display and voice flags are set only when CreateDevicePairs reports that
                    // pairs were created for the root data point.
                    if (this.CreateDevicePairs(deviceRef, productId, tuyaDeviceDataPoint))
                    {
                        device.MISC_Set(HS, Enums.dvMISC.SHOW_VALUES);
                        device.MISC_Set(this.HS, Enums.dvMISC.AUTO_VOICE_COMMAND);
                        device.MISC_Clear(this.HS, Enums.dvMISC.SET_DOES_NOT_CHANGE_LAST_CHANGE);
                    }
                    Utilities.WriteInfoLog(this, "CreateParentDevice {0} success", this.BuildTuyaDeviceAndDataPointId(deviceId, DeviceMappings.ROOT_DEVICE));
                    return deviceRef;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "CreateParentDevice");
            }
            return 0;
        }

        /// <summary>
        /// Creates one child device for a data point under an existing parent. It returns the new
        /// reference, or -1 when the parent is missing or belongs to another interface, when
        /// HomeSeer gives no positive reference, or after an exception.
        /// </summary>
        private int CreateChildDevice(int parentDeviceRef, string deviceId, string productId, TuyaDeviceDataPoint tuyaDeviceDataPoint)
        {
            try
            {
                DeviceClass parentDevice = (DeviceClass)this.HS.GetDeviceByRef(parentDeviceRef);
                if ((parentDevice == null) || (parentDevice.get_Interface(null) != this.NAME))
                {
                    return -1;
                }
                // The child name is the parent name followed by the data point code.
                string deviceName = parentDevice.get_Name(this.HS) + " " + tuyaDeviceDataPoint.Code;
                int deviceRef = this.HS.NewDeviceRef(deviceName);
                if (deviceRef > 0)
                {
                    DeviceClass device = (DeviceClass)this.HS.GetDeviceByRef(deviceRef);
                    device.set_Device_Type_String(this.HS, this.NAME + " " + tuyaDeviceDataPoint.Code);
                    DeviceTypeInfo deviceType = new DeviceTypeInfo();
                    deviceType.Device_API = DeviceTypeInfo.eDeviceAPI.Plug_In;
                    // The data point type is stored as the device type, so each child records
                    // which kind of data point it represents.
                    deviceType.Device_Type = (int)tuyaDeviceDataPoint.DataPointType;
                    device.set_DeviceType_Set(this.HS, deviceType);
                    device.set_Interface(this.HS, this.NAME);
                    device.set_InterfaceInstance(this.HS, this.InstanceFriendlyName());
                    device.set_Address(this.HS, DeviceMappings.TUYA_ADDRESS_PREFIX + this.BuildTuyaDeviceAndDataPointId(deviceId, tuyaDeviceDataPoint.DataPointIndex));
                    device.set_Last_Change(this.HS, DateTime.Now);
                    // Children take their locations from the parent, not from the account
                    // defaults.
                    device.set_Location(this.HS, parentDevice.get_Location(null));
                    device.set_Location2(this.HS, parentDevice.get_Location2(null));
                    device.set_Relationship(this.HS, Enums.eRelationship.Child);
                    // Children do not write to the log and are left out of voice commands. The
                    // root device is the one with voice commands turned on.
                    device.MISC_Set(this.HS, Enums.dvMISC.NO_LOG);
                    device.MISC_Clear(this.HS, Enums.dvMISC.AUTO_VOICE_COMMAND);
                    // The child is linked to the parent before its pairs are created.
                    parentDevice.AssociatedDevice_Add(this.HS, deviceRef);
                    if (CreateDevicePairs(deviceRef, productId, tuyaDeviceDataPoint))
                    {
                        device.MISC_Set(HS, Enums.dvMISC.SHOW_VALUES);
                    }
                    if (this.IsPowerTrackingDevice(tuyaDeviceDataPoint))
                    {
                        // Power-tracking data points are also registered as generic energy meters.
                        this.HS.Energy_SetEnergyDevice(deviceRef, EnergyAPIModule.enumEnergyDevice.Generic_meter);
                    }
                    Utilities.WriteInfoLog(this, "CreateChildDevice {0} success", this.BuildTuyaDeviceAndDataPointId(deviceId, tuyaDeviceDataPoint.DataPointIndex));
                    return deviceRef;
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "CreateChildDevice");
            }
            return -1;
        }

      
        /// <summary>
        /// Adds the value/status pairs for a data point to a device and returns whether the device
        /// should show values. A null data point, a Raw point, or a data point whose class does not
        /// match its type adds nothing and returns false.
        /// </summary>
        private bool CreateDevicePairs(int deviceRef, string productId, TuyaDeviceDataPoint tuyaDeviceDataPoint)
        {
            if (tuyaDeviceDataPoint == null)
            {
                return false;
            }

            bool withPairs = false;
            switch (tuyaDeviceDataPoint.DataPointType)
            {
                case TuyaDeviceDataPointTypeEnum.Command:
                    TuyaDeviceCommandDataPoint tuyaDeviceCommandDataPoint = tuyaDeviceDataPoint as TuyaDeviceCommandDataPoint;
                    // The Command case uses a cast that is not checked for null before it is
                    // passed on. The builder's result decides the flag.
                    withPairs = this.CreateCommandControls(deviceRef, tuyaDeviceCommandDataPoint);
                    break;
                case TuyaDeviceDataPointTypeEnum.Raw:
                    break;
                case TuyaDeviceDataPointTypeEnum.Boolean:
                    // For booleans the flag is whether the Mode contains "w" (writable). The on
                    // and off pairs are created even for read-only points, but those points then
                    // return false.
                    withPairs = tuyaDeviceDataPoint.Mode.Contains("w");
                    if (tuyaDeviceDataPoint.Code == "PIR")
                    {
                        this.CreateNoMotionControl(deviceRef, withPairs, 1, 1);
                        this.CreateMotionControl(deviceRef, withPairs, 1, 2);
                    }
                    else if (tuyaDeviceDataPoint.Code == "basic_flip")
                    {
                        this.CreateOffControl(deviceRef, withPairs, 1, 1, "Normal", "/images/HomeSeer/status/off.gif");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "Invert Video", "/images/HomeSeer/status/on.gif");
                    }
                    else if ((tuyaDeviceDataPoint.Code == "open") && iViewVacuumDevices.Contains(productId))
                    {
                        this.CreateOffControl(deviceRef, withPairs, 1, 1, "Pause", "/images/HomeSeer/status/off.gif");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "On", "/images/HomeSeer/status/on.gif");
                    }
                    else if ((tuyaDeviceDataPoint.Code == "fullgo") && iViewVacuumDevices.Contains(productId))
                    {
                        this.CreateOffControl(deviceRef, withPairs, 1, 1, "Stop", "/images/HomeSeer/status/off.gif");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "Full Cleaning", "/images/HomeSeer/status/on.gif");
                    }
                    else if (tuyaDeviceDataPoint.Code == "ptz_stop")
                    {
                        // For these status-like codes the off state is never a control, whatever
                        // the mode, and only the on state follows the writable flag.
                        this.CreateOffControl(deviceRef, false, 1, 1, "Stopped", "/images/HomeSeer/status/off.gif");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "Stop", "/images/HomeSeer/status/on.gif");
                    }
                    else if (tuyaDeviceDataPoint.Code == "sd_format")
                    {
                        this.CreateOffControl(deviceRef, false, 1, 1, "Ok", "/images/HomeSeer/status/ok.png");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "Format SD Card", "/images/HomeSeer/status/counters.png");
                    }
                    else if (tuyaDeviceDataPoint.Code == "energy")
                    {
                        this.CreateOffControl(deviceRef, false, 1, 1, "Battery Powered", "/images/HomeSeer/status/battery_100.png");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "USB Powered", "/images/HomeSeer/status/electricity.gif");
                    }
                    else if (tuyaDeviceDataPoint.Code == "TamperedAlarm")
                    {
                        this.CreateOffControl(deviceRef, false, 1, 1, "Not Tampered", "/images/HomeSeer/status/ok.png");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "Tampered", "/images/HomeSeer/status/alarm.png");
                    }
                    else
                    {
                        this.CreateOffControl(deviceRef, withPairs, 1, 1, "Off", "/images/HomeSeer/status/off.gif");
                        this.CreateOnControl(deviceRef, withPairs, 1, 2, "On", "/images/HomeSeer/status/on.gif");
                    }
                    break;

                case TuyaDeviceDataPointTypeEnum.Value:
                    TuyaDeviceValueDataPoint tuyaDeviceValueDataPoint = tuyaDeviceDataPoint as TuyaDeviceValueDataPoint;
                    if (tuyaDeviceValueDataPoint != null)
                    {
                        // Known codes get a specific builder, with a unit label, a numeric factor
                        // and an image for the plain value statuses. Any other code gets a value
                        // status with no unit and a factor of 1.
                        switch (tuyaDeviceDataPoint.Code)
                        {
                            case "add_ele":
                                withPairs = this.CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, "kWh", 100, "counters.png");
                                break;
                            case "battery":
                                withPairs = this.CreateBatteryStatus(deviceRef, tuyaDeviceValueDataPoint);
                                break;
                            case "bright_value":
                                withPairs = this.CreateBrightValueControls(deviceRef, tuyaDeviceValueDataPoint);
                                break;
                            case "countdown":
                                withPairs = this.CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, null, 1, "counters.png");
                                break;
                            case "cur_current":
                                withPairs = this.CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, "amps", 1000, "electricity.gif");
                                break;
                            case "cur_power":
                                withPairs = this.CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, "watts", 100, "electricity.gif");
                                break;
                            case "cur_voltage":
                                withPairs = this.CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, "volts", 10, "electricity.gif");
                                break;
                            case "sd_format_state":
                                withPairs = this.CreateSdFormatStateControls(deviceRef, tuyaDeviceValueDataPoint);
                                break;
                            case "sd_status":
                                withPairs = this.CreateSdStatusControls(deviceRef, tuyaDeviceValueDataPoint);
                                break;
                            // "temp_value" uses the same builder as "bright_value".
                            case "temp_value":
                                withPairs = this.CreateBrightValueControls(deviceRef, tuyaDeviceValueDataPoint);
                                break;
                            default:
                                withPairs = this.CreateValueStatus(deviceRef, tuyaDeviceValueDataPoint, null, 1, "counters.png");
                                break;
                        }
                    }
                    break;
                case TuyaDeviceDataPointTypeEnum.String:
                    TuyaDeviceStringDataPoint tuyaDeviceStringDataPoint = tuyaDeviceDataPoint as TuyaDeviceStringDataPoint;
                    if (tuyaDeviceStringDataPoint != null)
                    {
                        withPairs = this.CreateStringControls(deviceRef, tuyaDeviceStringDataPoint);
                    }
                    break;
                case TuyaDeviceDataPointTypeEnum.Enum:
                    TuyaDeviceEnumDataPoint tuyaDeviceEnumDataPoint = tuyaDeviceDataPoint as TuyaDeviceEnumDataPoint;
                    if (tuyaDeviceEnumDataPoint != null)
                    {
                        // Enum codes use dedicated builders. The "direction" and "mode" codes are
                        // vacuum-specific only for products in iViewVacuumDevices, and every other
                        // code uses the generic enum builder.
                        switch (tuyaDeviceDataPoint.Code)
                        {
                            case "Alarmtype":
                                withPairs = this.CreateAlarmtypeControls(deviceRef, tuyaDeviceEnumDataPoint);
                                break;
                            case "BatteryStatus":
                                withPairs = this.CreateBatteryStatusControls(deviceRef, tuyaDeviceEnumDataPoint);
                                break;
                            case "countdown":
                                withPairs = this.CreateCountdownControls(deviceRef, tuyaDeviceEnumDataPoint);
                                break;
                            case "decibel_sensitivity":
                                withPairs = this.CreateDecibelSensitivityControls(deviceRef, tuyaDeviceEnumDataPoint);
                                break;
                            case "direction":
                                if (iViewVacuumDevices.Contains(productId))
                                {
                                    withPairs = this.CreateVacuumDirectionalControls(deviceRef, tuyaDeviceEnumDataPoint);
                                }
                                else
                                {
                                    withPairs = this.CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, null, null, null);
                                }
                                break;
                            case "lightmode":
                                withPairs = this.CreateLightmodeControls(deviceRef, tuyaDeviceEnumDataPoint);
                                break;
                            case "mode":
                                if (iViewVacuumDevices.Contains(productId))
                                {
                                    withPairs = this.CreateVacuumModeControls(deviceRef, tuyaDeviceEnumDataPoint);
                                }
                                else
                                {
                                    withPairs = this.CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, null, null, null);
                                }
                                break;
                            case "motion_sensitivity":
                                withPairs = this.CreateMotionSensitivityControls(deviceRef, tuyaDeviceEnumDataPoint);
                                break;
                            case "ptz_control":
                                withPairs = this.CreatePtzControls(deviceRef, tuyaDeviceEnumDataPoint);
                                break;
                            default:
                                withPairs = this.CreateEnumControls(deviceRef, tuyaDeviceEnumDataPoint, null, null, null);
                                break;
                        }
                    }
                    break;
                case TuyaDeviceDataPointTypeEnum.Colour:
                    TuyaDeviceRgbHsvDataPoint tuyaDeviceRgbHsvDataPoint = tuyaDeviceDataPoint as TuyaDeviceRgbHsvDataPoint;
                    if (tuyaDeviceRgbHsvDataPoint != null)
                    {
                        withPairs = this.CreateColorControls(deviceRef, tuyaDeviceRgbHsvDataPoint);
                    }
                    break;
                case TuyaDeviceDataPointTypeEnum.Bitmap:
                    TuyaDeviceBitmapDataPoint tuyaDeviceBitmapDataPoint = tuyaDeviceDataPoint as TuyaDeviceBitmapDataPoint;
                    if (tuyaDeviceBitmapDataPoint != null)
                    {
                        // Only two bitmap cases get pairs: "Error" on vacuum products, and "fault"
                        // with exactly one bit. Every other bitmap returns false.
                        if ((tuyaDeviceBitmapDataPoint.Code == "Error") && iViewVacuumDevices.Contains(productId))
                        {
                            withPairs = this.CreateVacuumErrorStatus(deviceRef, tuyaDeviceBitmapDataPoint);
                        }
                        else if ((tuyaDeviceBitmapDataPoint.Code == "fault") && (tuyaDeviceBitmapDataPoint.BitCount == 1))
                        {
                            withPairs = this.CreateFaultStatus(deviceRef, tuyaDeviceBitmapDataPoint);
                        }
                    }
                    break;
                case TuyaDeviceDataPointTypeEnum.Schedule:
                    TuyaDeviceScheduleDataPoint tuyaDeviceScheduleDataPoint = tuyaDeviceDataPoint as TuyaDeviceScheduleDataPoint;
                    if (tuyaDeviceScheduleDataPoint != null)
                    {
                        withPairs = this.CreateScheduleControls(deviceRef, tuyaDeviceScheduleDataPoint);
                    }
                    break;
            }
            
            // Callers set SHOW_VALUES only when this is true.
            return withPairs;
        }
    }
}
