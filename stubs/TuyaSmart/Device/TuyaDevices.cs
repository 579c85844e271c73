// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the devices of one
// account. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TuyaSmart.Cloud;
using TuyaSmart.Network;

namespace TuyaSmart.Device
{
    /// <summary>
    /// The devices of one account, kept in step with the cloud file by SyncDevices. Events are
    /// raised with no lock held; an exception thrown by a handler is passed to ExceptionOccured.
    /// </summary>
    public class TuyaDevices : IDisposable
    {
        private readonly object syncLock = new object();
        private readonly Dictionary<string, TuyaDevice> devices = new Dictionary<string, TuyaDevice>(StringComparer.Ordinal);
        private long synchronizationSuccessCount;
        private long synchronizationFailureCount;

        public TuyaDevices(TuyaClient tuyaClient, CancellationToken cancellationToken)
        {
            TuyaClient = tuyaClient;
            CancellationToken = cancellationToken;
            TuyaNetwork = new TuyaNetwork();
        }

        /// <summary>
        /// Sender: this TuyaDevices.
        /// </summary>
        public event EventHandler<Exception> ExceptionOccured;

        /// <summary>
        /// Sender: the TuyaDevice. The data points it reported: (index, new value, old value).
        /// </summary>
        public event EventHandler<IList<Tuple<int, object, object>>> DeviceChangedEvent;

        /// <summary>
        /// Sender: this TuyaDevices. Item1: something changed; Item2: the cloud JSON it used.
        /// </summary>
        public event EventHandler<Tuple<bool, string>> DevicesSynchronized;

        /// <summary>
        /// Sender: this TuyaDevices. The number of failed synchronisations before this one, so 0
        /// the first time.
        /// </summary>
        public event EventHandler<long> DevicesSynchronizationFailed;

        /// <summary>
        /// Sender: the TuyaDevice. Whether it is now connected.
        /// </summary>
        public event EventHandler<bool> DeviceConnectionChangedEvent;

        public event EventHandler<ICollection<string>> DevicesAdded;

        public event EventHandler<ICollection<string>> DevicesRemoved;

        public event EventHandler<ICollection<string>> DevicesLoaded;

        public TuyaClient TuyaClient { get; }

        public CancellationToken CancellationToken { get; }

        /// <summary>
        /// Whether the library would make devices it discovers on its own; the stand-in's devices
        /// all come from the cloud file.
        /// </summary>
        public bool AutoCreateDevices { get; set; }

        public TuyaNetwork TuyaNetwork { get; }

        public long SynchronizationSuccessCount
        {
            get { return Interlocked.Read(ref synchronizationSuccessCount); }
        }

        public ISet<string> GetDeviceIds()
        {
            lock (devices)
            {
                return new HashSet<string>(devices.Keys);
            }
        }

        public TuyaDevice GetDeviceById(string id)
        {
            lock (devices)
            {
                return id != null && devices.TryGetValue(id, out TuyaDevice device) ? device : null;
            }
        }

        /// <summary>
        /// Reads the cloud file (or uses rawSyncJson when given) and brings the account's devices
        /// in step: DevicesRemoved, then DevicesAdded, DeviceConnectionChangedEvent and
        /// DeviceChangedEvent for the devices whose state changed (a device that is added online
        /// or comes online reports all its values), then DevicesSynchronized.
        /// An unreadable file or an account missing from it raises DevicesSynchronizationFailed.
        /// </summary>
        public Task<(int deviceCount, int createdDevices, int unlinkedDevices, long synchronizationCount)> SyncDevices(string rawSyncJson = null)
        {
            lock (syncLock)
            {
                return Task.FromResult(Synchronize(rawSyncJson));
            }
        }

        /// <summary>
        /// Reads devices SaveDevices wrote, offline until a synchronisation finds them, and raises
        /// DevicesLoaded with their ids.
        /// </summary>
        public List<string> LoadDevices(Stream stream)
        {
            JObject cache;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                cache = TuyaCloud.Parse(reader.ReadToEnd());
            }

            List<string> ids = new List<string>();
            foreach (JObject definition in (cache["devices"] as JArray ?? new JArray()).OfType<JObject>())
            {
                TuyaDevice device = new TuyaDevice(this, definition);
                device.SetOffline();
                lock (devices)
                {
                    devices[device.Id] = device;
                }
                ids.Add(device.Id);
            }

            Raise(() => DevicesLoaded?.Invoke(this, ids));
            return ids;
        }

        /// <summary>
        /// Writes the devices, their data points and values, as JSON: {"devices": [...]}.
        /// </summary>
        public void SaveDevices(Stream stream)
        {
            JObject cache = new JObject();
            lock (devices)
            {
                cache["devices"] = new JArray(devices.Values.Select(device => device.ToJson()));
            }

            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                writer.Write(cache.ToString(Formatting.None));
            }
        }

        public void Dispose()
        {
            TuyaNetwork.StopListener();
        }

        internal void OnDeviceChanged(TuyaDevice device, IList<Tuple<int, object, object>> changes)
        {
            Raise(() => DeviceChangedEvent?.Invoke(device, changes));
        }

        private (int, int, int, long) Synchronize(string rawSyncJson)
        {
            string json = rawSyncJson;
            JArray cloudDevices = null;
            try
            {
                json = json ?? TuyaCloud.ReadText();
                JObject account = TuyaCloud.FindAccount(TuyaCloud.Parse(json), TuyaClient.Credentials);
                if (account != null)
                {
                    cloudDevices = account["devices"] as JArray ?? new JArray();
                }
            }
            catch (Exception)
            {
                cloudDevices = null;
            }

            if (cloudDevices == null)
            {
                long failures = Interlocked.Increment(ref synchronizationFailureCount) - 1;
                Raise(() => DevicesSynchronizationFailed?.Invoke(this, failures));
                return (GetDeviceIds().Count, 0, 0, SynchronizationSuccessCount);
            }

            Dictionary<string, JObject> inCloud = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (JObject definition in cloudDevices.OfType<JObject>())
            {
                string id = (string)definition["id"];
                if (!string.IsNullOrEmpty(id))
                {
                    inCloud[id] = definition;
                }
            }

            // Removed devices are reported while they can still be found, then dropped.
            List<string> removed = GetDeviceIds().Where(id => !inCloud.ContainsKey(id)).ToList();
            if (removed.Count > 0)
            {
                Raise(() => DevicesRemoved?.Invoke(this, removed));
                lock (devices)
                {
                    foreach (string id in removed)
                    {
                        devices.Remove(id);
                    }
                }
            }

            bool changed = removed.Count > 0;
            List<string> added = new List<string>();
            List<TuyaDevice> connectionChanged = new List<TuyaDevice>();
            List<Tuple<TuyaDevice, List<Tuple<int, object, object>>>> valueChanges = new List<Tuple<TuyaDevice, List<Tuple<int, object, object>>>>();
            foreach (KeyValuePair<string, JObject> cloudDevice in inCloud)
            {
                try
                {
                    TuyaDevice device = GetDeviceById(cloudDevice.Key);
                    if (device == null)
                    {
                        device = new TuyaDevice(this, cloudDevice.Value);
                        lock (devices)
                        {
                            devices[device.Id] = device;
                        }
                        added.Add(device.Id);
                        changed = true;
                        if (device.IsConnected)
                        {
                            valueChanges.Add(Tuple.Create(device, device.ReportStatus()));
                        }
                        continue;
                    }

                    List<Tuple<int, object, object>> changes = new List<Tuple<int, object, object>>();
                    changed |= device.UpdateFromCloud(cloudDevice.Value, changes, out bool connection);
                    if (connection)
                    {
                        connectionChanged.Add(device);
                        if (device.IsConnected)
                        {
                            changes = device.ReportStatus();
                        }
                    }
                    if (changes.Count > 0)
                    {
                        valueChanges.Add(Tuple.Create(device, changes));
                    }
                }
                catch (Exception ex)
                {
                    // A device entry the stand-in cannot read is left as it was.
                    Raise(() => ExceptionOccured?.Invoke(this, ex));
                }
            }

            if (added.Count > 0)
            {
                Raise(() => DevicesAdded?.Invoke(this, added));
            }
            foreach (TuyaDevice device in connectionChanged)
            {
                Raise(() => DeviceConnectionChangedEvent?.Invoke(device, device.IsConnected));
            }
            foreach (Tuple<TuyaDevice, List<Tuple<int, object, object>>> valueChange in valueChanges)
            {
                OnDeviceChanged(valueChange.Item1, valueChange.Item2);
            }

            long count = Interlocked.Increment(ref synchronizationSuccessCount);
            Raise(() => DevicesSynchronized?.Invoke(this, Tuple.Create(changed, json)));
            return (GetDeviceIds().Count, added.Count, removed.Count, count);
        }

        private void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                try
                {
                    ExceptionOccured?.Invoke(this, ex);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
