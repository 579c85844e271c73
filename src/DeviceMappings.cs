/*
 * Keeps the two-way link between Tuya addresses and HomeSeer device refs under one lock. An
 * address is a device id, optionally followed by ':' and a data point index. It also keeps indexes
 * from bare device id, and from data point code, to sets of refs. AddHomeSeerDevice and
 * RemoveHomeSeerDevice keep these indexes in step, while the lookup methods read them for status
 * updates, control and discovery; GetDeviceDifferences compares the local device ids with one
 * account's cloud list. Refs registered as energy devices also get a list of pending readings,
 * which UpdateEnergyDevice grows and sends to HomeSeer in batches, and WriteAllEnergyDevices
 * flushes.
 */
using HomeSeerAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using TuyaSmart.Util;
using EnergyData = HomeSeerAPI.EnergyAPIModule.EnergyData;
using enumEnergyDirection = HomeSeerAPI.EnergyAPIModule.enumEnergyDirection;
using enumEnergyDevice = HomeSeerAPI.EnergyAPIModule.enumEnergyDevice;

namespace HSPI_RendarenTuya
{
    /// <summary>
    /// This class combines the Cloud Integrations Device ID which in the case of Tuya device is tuya-deviceId:dataPointIndex with the HomeSeer Device Reference.
    /// </summary>
    /// <remarks>This map is good enough for relatively small amount of devices, but will not scale when the number of devices grows few order of magnitude larger.
    /// Current sizes of all structures:
    /// Dictionary&lt;string, ISet&lt;int&gt;&gt;  count * (avg(string length)          + 32 (Hash Entry data) + 4 * 32 (HasSet&lt;int&gt; structure)).
    /// Dictionary&lt;int, IList&lt;EnergyData&gt;&gt; count * (sizeof(IList&lt;EnergyData&gt;) + 32 (Hash Entry data) + 96 (List&lt;EnergyData&gt; structure)).
    /// BiDirectionalDictionary&lt;string, int&gt;    count * (avg(string length)          + 64 (Hash Entry data)).
    /// </remarks>
    internal class DeviceMappings
    {
        /// <summary>
        /// GetTuyaDevice reports this data point index for an address with no ':' part.
        /// </summary>
        internal static int ROOT_DEVICE = int.MinValue;
        internal static readonly string TUYA_ADDRESS_PREFIX = "Tuya_";

        /// <summary>
        /// Guards all four collections. AddHomeSeerDevice and RemoveHomeSeerDevice take EnergyMap's
        /// own lock while already holding this one, whereas UpdateEnergyDevice takes only
        /// EnergyMap's lock.
        /// </summary>
        private readonly object DataLock;

        /// <summary>
        /// Maps a bare Tuya device id, compared case-insensitively, to every ref mapped to any of
        /// its data points. An id is removed once its set empties, so the key count is the number
        /// of Tuya devices.
        /// </summary>
        private Dictionary<string, ISet<int>> LocalTuyaDeviceIdentifiers;
        /// <summary>
        /// Maps a data point code, compared case-insensitively, to the refs registered with that
        /// code.
        /// </summary>
        private Dictionary<string, ISet<int>> LocalTuyaDevicesByDataPointCode;
        /// <summary>
        /// Maps each full address to one ref; its Reverse view answers ref to address.
        /// </summary>
        private BiDirectionalDictionary<string, int> DeviceMap;

        private Dictionary<int, IList<EnergyData>> EnergyMap; //Cache of energy entries for HomeSeer device(ref)

        internal DeviceMappings()
        {
            DataLock = new object();
            LocalTuyaDeviceIdentifiers = new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase);
            LocalTuyaDevicesByDataPointCode = new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase);
            DeviceMap = new BiDirectionalDictionary<string, int>();
            EnergyMap = new Dictionary<int, IList<EnergyData>>();
        }

        /// <summary>
        /// Counts distinct device ids, not addresses: "abc:1" and "abc:2" count once.
        /// </summary>
        public int TotalTuyaDeviceCount
        {
            get
            {
                lock (DataLock)
                    return LocalTuyaDeviceIdentifiers.Keys.Count;
            }
        }
        public int TotalHomeSeerDeviceCount
        {
            get
            {
                lock (DataLock)
                    return DeviceMap.Reverse.Keys.Count;
            }
        }

        /// <summary>
        /// Registers a ref, or moves it to a new address, and refreshes every index for it.
        /// Example: "Tuya_abc:3" becomes "abc:3", and any other ref holding "abc:3" loses that
        /// pairing. The ref is then added under device id "abc", under dataPointCode if that is not
        /// null or empty, and gets an empty energy list if isEnergyDevice is true and it has none
        /// yet.
        /// </summary>
        internal void AddHomeSeerDevice(int homeSeerDeviceRef, string tuyaDeviceIdWithDataPoint, bool isEnergyDevice, string dataPointCode)
        {
            // The prefix match is case-sensitive, so "tuya_abc:3" is stored with its prefix.
            if (tuyaDeviceIdWithDataPoint.StartsWith(TUYA_ADDRESS_PREFIX, StringComparison.InvariantCulture))
                tuyaDeviceIdWithDataPoint = tuyaDeviceIdWithDataPoint.Substring(TUYA_ADDRESS_PREFIX.Length);
            lock (DataLock)
            {
                // A ref being re-pointed to a new address is first taken off its old device id,
                // which is dropped once its last ref is gone, as in RemoveHomeSeerDevice.
                if (DeviceMap.Reverse.TryGetValue(homeSeerDeviceRef, out string? oldAddress))
                {
                    string oldDeviceId = oldAddress.Split(':')[0];
                    if (LocalTuyaDeviceIdentifiers.TryGetValue(oldDeviceId, out ISet<int>? oldRefs) && oldRefs.Remove(homeSeerDeviceRef) && oldRefs.Count == 0)
                        LocalTuyaDeviceIdentifiers.Remove(oldDeviceId);
                }
                if (DeviceMap.ContainsKey(tuyaDeviceIdWithDataPoint))
                {
                    if (DeviceMap[tuyaDeviceIdWithDataPoint] != homeSeerDeviceRef)
                    {
                        // Both sides are cleared first, so neither this address nor this ref is
                        // present when the new pair is added.
                        DeviceMap.Remove(tuyaDeviceIdWithDataPoint);
                        DeviceMap.Reverse.Remove(homeSeerDeviceRef);
                        DeviceMap.Add(tuyaDeviceIdWithDataPoint, homeSeerDeviceRef);
                    }
                }
                else
                {
                    // A ref being re-pointed to a new address loses its old address here.
                    DeviceMap.Reverse.Remove(homeSeerDeviceRef); //Remove any existing tuyaDeviceIdWithDataPoint mapping
                    DeviceMap.Add(tuyaDeviceIdWithDataPoint, homeSeerDeviceRef);
                }
                // For "abc:3" this gives "abc"; an address without ':' is its own device id.
                string tuyaDeviceId = tuyaDeviceIdWithDataPoint.Split(':')[0];
                if (!LocalTuyaDeviceIdentifiers.ContainsKey(tuyaDeviceId))
                {
                    LocalTuyaDeviceIdentifiers.Add(tuyaDeviceId, new HashSet<int>());
                }
                LocalTuyaDeviceIdentifiers[tuyaDeviceId].Add(homeSeerDeviceRef);
                // DataPoint Code mapping
                if (!string.IsNullOrEmpty(dataPointCode))
                {
                    if (!LocalTuyaDevicesByDataPointCode.ContainsKey(dataPointCode))
                    {
                        LocalTuyaDevicesByDataPointCode.Add(dataPointCode, new HashSet<int>());
                    }
                    LocalTuyaDevicesByDataPointCode[dataPointCode].Add(homeSeerDeviceRef);
                }

                if (isEnergyDevice)
                {
                    lock (EnergyMap)
                    {
                        // An existing list is kept, so registering the same ref again does not
                        // lose pending readings.
                        if (!EnergyMap.ContainsKey(homeSeerDeviceRef))
                        {
                            EnergyMap.Add(homeSeerDeviceRef, new List<EnergyData>());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for an unknown ref. Otherwise it drops the ref's address and takes the ref
        /// off its device id, removing that id once no refs remain. It then removes the ref from
        /// every code set and discards its pending energy readings without sending them.
        /// </summary>
        internal void RemoveHomeSeerDevice(int homeSeerDeviceRef)
        {
            lock (DataLock)
            {
                if (!DeviceMap.Reverse.ContainsKey(homeSeerDeviceRef))
                    return;
                string tuyaDeviceIdAndDataPoint = DeviceMap.Reverse[homeSeerDeviceRef]; // Map of Tuya Raw Address to HomeSeer device
                DeviceMap.Reverse.Remove(homeSeerDeviceRef);
                string tuyaId = tuyaDeviceIdAndDataPoint.Split(':')[0];
                if (!LocalTuyaDeviceIdentifiers.ContainsKey(tuyaId))
                    return;
                LocalTuyaDeviceIdentifiers[tuyaId].Remove(homeSeerDeviceRef);
                if (LocalTuyaDeviceIdentifiers[tuyaId].Count == 0)
                {
                    LocalTuyaDeviceIdentifiers.Remove(tuyaId);
                }
                // No index runs from ref to code, so every code set is scanned; sets emptied here
                // stay in the map.
                foreach (ISet<int> devices in LocalTuyaDevicesByDataPointCode.Values)
                {
                    devices.Remove(homeSeerDeviceRef);
                }
                lock (EnergyMap)
                {
                    EnergyMap.Remove(homeSeerDeviceRef);
                }
            }
        }
        #region Device Discovery Methods

        /// <summary>
        /// newOnCloud holds the cloud ids that have no local ref. The second list holds local ids
        /// that are absent from GetDeviceIds but for which GetDeviceById still returns a device
        /// with this client's AccountId. Local ids it cannot find, or that carry another account,
        /// are left out.
        /// </summary>
        internal (IList<string> newOnCloud, IList<string> oldOnCloud) GetDeviceDifferences(TuyaSmart.Device.TuyaDevices tuyaDevices)
        {
            lock (DataLock)
            {
                ISet<string> cloudIds = tuyaDevices.GetDeviceIds();
                List<string> newIds = cloudIds.Except(LocalTuyaDeviceIdentifiers.Keys).ToList();
                List<string> deviceIdsStillOnCloud = LocalTuyaDeviceIdentifiers.Keys.Except(cloudIds).ToList();
                List<string> removedDeviceIds = new List<string>();
                //Remove only items which still exist in the cloud (don't remove items which are no longer on the cloud during individual HSPI operations.)
                foreach (string tuyaDeviceId in deviceIdsStillOnCloud)
                {
                    TuyaSmart.Device.TuyaDevice? tuyaDevice = tuyaDevices.GetDeviceById(tuyaDeviceId);
                    if (tuyaDevice is not null && tuyaDevice.AccountId == tuyaDevices.TuyaClient.AccountId)
                    {
                        removedDeviceIds.Add(tuyaDeviceId);
                    }
                }

                return (newIds, removedDeviceIds);
            }
        }

        #endregion Device Discovery Methods

        #region Device Status Update methods

        /// <summary>
        /// Splits the stored address back into device id and index. "abc:3" gives ("abc", 3) and
        /// "abc" gives ("abc", ROOT_DEVICE). "abc:x" gives ("abc", 0), because a failed TryParse
        /// writes 0. An unmapped ref gives (null, 0).
        /// </summary>
        internal (string tuyaDeviceId, int dataPointIndex) GetTuyaDevice(int homeSeerDeviceRef)
        {
            lock (DataLock)
            {
                if (!DeviceMap.Reverse.TryGetValue(homeSeerDeviceRef, out string? tuyaDeviceIdAndDataPoint))
                    return (null, 0);
                string[] splitAddress = tuyaDeviceIdAndDataPoint.Split(':');
                int dataPointIndex = ROOT_DEVICE;
                if (splitAddress.Length > 1) Int32.TryParse(splitAddress[1], out dataPointIndex);
                return (splitAddress[0], dataPointIndex);
            }
        }

        #endregion Device Status Update methods

        #region Device Control Methods

        /// <summary>
        /// Returns a copy, so callers can enumerate it after the lock is released.
        /// </summary>
        internal IEnumerable<string> GetRootDevices()
        {
            lock (DataLock)
            {
                return new List<string>(LocalTuyaDeviceIdentifiers.Keys.AsEnumerable());
            }
        }

        internal IEnumerable<int> GetAllDevices()
        {
            lock (DataLock)
            {
                // A copy, so enumerating it after the lock is released is safe.
                return DeviceMap.Reverse.Keys.ToList();
            }
        }

        /// <summary>
        /// Expects the full stored address, such as "abc:3", and returns 0 when no ref is mapped to
        /// it.
        /// </summary>
        internal int GetHomeSeerDevice(string tuyaDeviceId)
        {
            lock (DataLock)
            {

                if (DeviceMap.TryGetValue(tuyaDeviceId, out int hsRef))
                {
                    return hsRef;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns the stored set itself, not a copy, so later adds and removes show through it
        /// after the lock is released. Returns null when the id has no refs.
        /// </summary>
        internal ISet<int>? GetHomeSeerDevices(string tuyaDeviceId)
        {
            lock (DataLock)
            {
                if (LocalTuyaDeviceIdentifiers.TryGetValue(tuyaDeviceId, out ISet<int>? devices))
                {
                    return devices;
                }
                return null;
            }
        }

        /// <summary>
        /// Unions the matches of every code. Null codes and codes with no match add nothing, and an
        /// empty union becomes null. The single-code overload takes DataLock again on the same
        /// thread, which C# locks allow.
        /// </summary>
        internal ISet<int>? GetHomeSeerDevicesByDataPointCode(IEnumerable<string>? codes, bool startsWith)
        {
            if (codes is null)
                return (null);
            ISet<int> distinct = new HashSet<int>();
            lock (DataLock)
            {
                foreach (string? code in codes)
                {
                    ISet<int>? hsRefForCode = GetHomeSeerDevicesByDataPointCode(code, startsWith);
                    if (hsRefForCode is not null)
                        distinct.UnionWith(hsRefForCode);
                }
            }
            return (distinct.Count > 0 ? distinct : null);
        }

        /// <summary>
        /// Returns null for a null or empty code. In exact mode it returns the stored set itself.
        /// In prefix mode it builds a new set from every code starting with code, ignoring case, so
        /// "power" matches "power_a" and "Power_b".
        /// </summary>
        internal ISet<int>? GetHomeSeerDevicesByDataPointCode(string? code, bool startsWith)
        {
            if (string.IsNullOrEmpty(code))
                return (null);
            lock (DataLock)
            {
                if (!startsWith)
                {
                    return (LocalTuyaDevicesByDataPointCode.TryGetValue(code, out ISet<int>? hsRefs) ? hsRefs : null);
                }
                ISet<int> distinct = new HashSet<int>();
                foreach (KeyValuePair<string, ISet<int>> kvp in LocalTuyaDevicesByDataPointCode)
                {
                    if (kvp.Key.StartsWith(code, StringComparison.OrdinalIgnoreCase) && kvp.Value is not null)
                        distinct.UnionWith(kvp.Value);
                }
                return (distinct.Count > 0 ? distinct : null);
            }
        }

        #endregion Device Control Methods

        #region Energy API Updates

        /// <summary>
        /// Copies the energy refs under DataLock, then updates each one with no new reading. With
        /// isShutdown true, every non-empty list is offered to HomeSeer in full.
        /// </summary>
        internal void WriteAllEnergyDevices(IHSApplication HS, bool isShutdown)
        {
            IEnumerable<int> energyRefs;
            lock(DataLock)
                energyRefs = EnergyMap.Keys.ToList();
            foreach (int homeSeerDeviceRef in energyRefs)
            {
                UpdateEnergyDevice(HS, homeSeerDeviceRef, 0, isShutdown);
            }
        }

        /// <summary>
        /// Closes the newest reading at now, then sends the whole list in one of three cases:
        /// flushAllData is set and the list is non-empty; it holds more than 10 readings; or it
        /// holds at least 2 and the oldest started over 10 minutes ago. Example: with 3 readings,
        /// the oldest at 10:00, a call at 10:11 finds 11 &gt; 10 and sends all 3. The list is
        /// cleared only if HomeSeer accepts the array.
        /// </summary>
        internal void UpdateEnergyDevice(IHSApplication HS, int homeSeerDeviceRef, double wattsConsumed, bool flushAllData)
        {
            lock (EnergyMap)
            {
                if (!EnergyMap.ContainsKey(homeSeerDeviceRef))
                {
                    return;
                }
                IList<EnergyData> energyDataList = EnergyMap[homeSeerDeviceRef];
                if(energyDataList.Count > 0)
                    energyDataList[energyDataList.Count - 1].Amount_End = DateTime.Now;
                if ((energyDataList.Count > 0 & flushAllData) || energyDataList.Count > 10
                 || (energyDataList.Count > 1 && (DateTime.Now - energyDataList[0].Amount_Start).TotalMinutes > 10))
                {
                    try
                    {
                        if (HS.Energy_AddDataArray(homeSeerDeviceRef, energyDataList.ToArray()))
                        {
                            // After a full flush, the last sent amount replaces wattsConsumed and
                            // is stored below as a new open reading. For the shutdown path, which
                            // passes 0, this is the only amount added.
                            if (flushAllData)
                                wattsConsumed = energyDataList[energyDataList.Count - 1].Amount;
                            energyDataList.Clear();
                        }
                    }
                    catch (NullReferenceException) { }
                    catch (Exception exception) { if (!exception.Message.StartsWith("Client is not connected", StringComparison.OrdinalIgnoreCase)) throw; }
                }
                // While sends keep failing the list stops growing at 100 readings, and readings of
                // 0 or less are never stored.
                if (energyDataList.Count < 100 && wattsConsumed > 0)
                {
                    AddEnergyEntry(homeSeerDeviceRef, wattsConsumed, energyDataList);
                }
            }
        }

        private void AddEnergyEntry(int homeSeerDeviceRef, double wattsConsumed, IList<EnergyData> energyDataList)
        {
            EnergyData newEntry = new EnergyData(enumEnergyDirection.Consumed);
            newEntry.dvRef = homeSeerDeviceRef;
            newEntry.Device = enumEnergyDevice.Power;
            newEntry.Amount_Start = DateTime.Now;
            newEntry.Amount_End = DateTime.MinValue;
            newEntry.Amount = wattsConsumed;
            energyDataList.Add(newEntry);
        }

        #endregion Energy API Updates
    }
}
