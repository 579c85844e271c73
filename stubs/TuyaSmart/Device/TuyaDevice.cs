// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): one Tuya device.
// Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TuyaSmart.Cloud;
using TuyaSmart.Device.DataPoints;

namespace TuyaSmart.Device
{
    /// <summary>
    /// One device of an account. In the cloud file and the device cache it is an object with
    /// "id", "name", "productId", "online" ("tcp", "mqtt" or "offline"), "ip", "dataPoints" and,
    /// optionally, "upgrades" (objects shown as the device's upgrade information).
    /// </summary>
    public class TuyaDevice
    {
        private readonly object stateLock = new object();
        private readonly List<Dictionary<string, object>> lastStatus = new List<Dictionary<string, object>>();
        private List<Dictionary<string, object>> deviceUpdates = new List<Dictionary<string, object>>();
        private string online = "offline";
        private int lastStatusesToKeep = 4;

        internal TuyaDevice(TuyaDevices tuyaDevices, JObject definition)
        {
            TuyaDevices = tuyaDevices;
            Id = (string)definition["id"];
            TuyaDeviceDataPoints = new TuyaDeviceDataPointCollection();
            UpdateFromCloud(definition, new List<Tuple<int, object, object>>(), out _);
        }

        public string Id { get; }

        public string AccountId
        {
            get { return TuyaDevices.TuyaClient.AccountId; }
        }

        public string ProductId { get; private set; }

        public string Name { get; private set; }

        public string IpAddress { get; private set; }

        public bool IsConnected
        {
            get { return online == "tcp" || online == "mqtt"; }
        }

        public bool IsTcpOnline
        {
            get { return online == "tcp" && !MqttOnly; }
        }

        public bool IsMqttOnline
        {
            get { return online == "mqtt" || (online == "tcp" && MqttOnly); }
        }

        /// <summary>
        /// Reach the device through the cloud's MQTT even when it is on the local network.
        /// </summary>
        public bool MqttOnly { get; set; }

        /// <summary>
        /// How many reported statuses LastStatus keeps (4 until set).
        /// </summary>
        public int LastStatusesToKeep
        {
            get
            {
                lock (stateLock)
                {
                    return lastStatusesToKeep;
                }
            }
            set
            {
                lock (stateLock)
                {
                    lastStatusesToKeep = value;
                    TrimLastStatus();
                }
            }
        }

        public TuyaDevices TuyaDevices { get; }

        public TuyaDeviceDataPointCollection TuyaDeviceDataPoints { get; }

        /// <summary>
        /// The data points as the cloud describes them, without their values.
        /// </summary>
        public List<Dictionary<string, object>> DeviceSchema
        {
            get { return TuyaDeviceDataPoints.Select(dataPoint => dataPoint.ToJson(false).ToObject<Dictionary<string, object>>()).ToList(); }
        }

        public Dictionary<string, object> ProductSchema
        {
            get { return new Dictionary<string, object> { ["productId"] = ProductId, ["name"] = Name }; }
        }

        public List<Dictionary<string, object>> DeviceUpdates
        {
            get
            {
                lock (stateLock)
                {
                    return new List<Dictionary<string, object>>(deviceUpdates);
                }
            }
        }

        /// <summary>
        /// The last statuses the device reported, oldest first, each with its UTC "time" and its
        /// "dps" (data point index to value); null before the first.
        /// </summary>
        public List<Dictionary<string, object>> LastStatus
        {
            get
            {
                lock (stateLock)
                {
                    return lastStatus.Count == 0 ? null : new List<Dictionary<string, object>>(lastStatus);
                }
            }
        }

        /// <summary>
        /// Sends the data points whose NewValue is set, as a real device takes them: each value
        /// becomes the data point's current value in its own type (a value the data point cannot
        /// take is dropped), NewValue is cleared, the cloud file learns the new values, and the
        /// device reports them through DeviceChangedEvent as (index, new value, old value).
        /// A device that is offline, or missing, in the cloud file answers false and changes
        /// nothing (404 missing, 500 unreadable file, 503 offline; 200 when sent).
        /// </summary>
        public Task<(bool Success, int StatusCode)> ApplyDataPoints(TuyaDeviceApplyDataPointsEnum applyDataPoints)
        {
            List<TuyaDeviceDataPoint> toSend = TuyaDeviceDataPoints.Where(dataPoint => dataPoint.NewValue != null).ToList();
            if (toSend.Count == 0)
            {
                return Task.FromResult((true, TuyaCloud.StatusOk));
            }

            List<Tuple<int, object, object>> changes = new List<Tuple<int, object, object>>();
            int statusCode = TuyaCloud.UpdateDevice(TuyaDevices.TuyaClient.Credentials, Id, cloudDevice =>
            {
                foreach (TuyaDeviceDataPoint dataPoint in toSend)
                {
                    if (dataPoint.TryConvert(dataPoint.NewValue, out object converted))
                    {
                        changes.Add(new Tuple<int, object, object>(dataPoint.DataPointIndex, converted, dataPoint.CurrentValue));
                        dataPoint.CurrentValue = converted;
                    }
                }

                foreach (JObject cloudDataPoint in (cloudDevice["dataPoints"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    Tuple<int, object, object> change = changes.FirstOrDefault(c => c.Item1 == (int?)cloudDataPoint["index"]);
                    if (change != null)
                    {
                        cloudDataPoint["value"] = JToken.FromObject(change.Item2);
                    }
                }
                return changes.Count > 0;
            });

            foreach (TuyaDeviceDataPoint dataPoint in toSend)
            {
                dataPoint.NewValue = null;
            }
            if (statusCode != TuyaCloud.StatusOk)
            {
                return Task.FromResult((false, statusCode));
            }

            if (changes.Count > 0)
            {
                RecordStatus(changes);
                TuyaDevices.OnDeviceChanged(this, changes);
            }
            return Task.FromResult((true, statusCode));
        }

        /// <summary>
        /// Takes what the cloud file says about the device. Values that differ from the ones held
        /// are added to valueChanges as if the device reported them. True when anything changed.
        /// </summary>
        internal bool UpdateFromCloud(JObject definition, List<Tuple<int, object, object>> valueChanges, out bool connectionChanged)
        {
            bool changed = false;
            string name = (string)definition["name"] ?? string.Empty;
            string productId = (string)definition["productId"] ?? string.Empty;
            string ipAddress = (string)definition["ip"] ?? string.Empty;
            if (name != Name || productId != ProductId || ipAddress != IpAddress)
            {
                Name = name;
                ProductId = productId;
                IpAddress = ipAddress;
                changed = true;
            }

            string newOnline = ((string)definition["online"] ?? "offline").ToLowerInvariant();
            if (newOnline != "tcp" && newOnline != "mqtt")
            {
                newOnline = "offline";
            }
            connectionChanged = newOnline != online;
            online = newOnline;

            lock (stateLock)
            {
                deviceUpdates = (definition["upgrades"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(upgrade => upgrade.ToObject<Dictionary<string, object>>()).ToList();
            }

            HashSet<int> inCloud = new HashSet<int>();
            foreach (JObject cloudDataPoint in (definition["dataPoints"] as JArray ?? new JArray()).OfType<JObject>())
            {
                TuyaDeviceDataPoint fromCloud = TuyaDeviceDataPoint.FromJson(cloudDataPoint);
                inCloud.Add(fromCloud.DataPointIndex);
                if (!TuyaDeviceDataPoints.TryGetDataPoint(fromCloud.DataPointIndex, out TuyaDeviceDataPoint held) ||
                    !JToken.DeepEquals(held.ToJson(false), fromCloud.ToJson(false)))
                {
                    // A new or redefined data point.
                    TuyaDeviceDataPoints.Set(fromCloud);
                    changed = true;
                    if (held != null && fromCloud.CurrentValue != null && !Equals(fromCloud.CurrentValue, held.CurrentValue))
                    {
                        valueChanges.Add(new Tuple<int, object, object>(fromCloud.DataPointIndex, fromCloud.CurrentValue, held.CurrentValue));
                    }
                }
                else if (fromCloud.CurrentValue != null && !Equals(fromCloud.CurrentValue, held.CurrentValue))
                {
                    valueChanges.Add(new Tuple<int, object, object>(held.DataPointIndex, fromCloud.CurrentValue, held.CurrentValue));
                    held.CurrentValue = fromCloud.CurrentValue;
                    changed = true;
                }
            }

            foreach (TuyaDeviceDataPoint held in TuyaDeviceDataPoints)
            {
                if (!inCloud.Contains(held.DataPointIndex))
                {
                    TuyaDeviceDataPoints.Remove(held.DataPointIndex);
                    changed = true;
                }
            }

            if (valueChanges.Count > 0)
            {
                RecordStatus(valueChanges);
            }
            return changed;
        }

        /// <summary>
        /// What a device reports when it comes online: every value it holds, as (index, value, null).
        /// </summary>
        internal List<Tuple<int, object, object>> ReportStatus()
        {
            return TuyaDeviceDataPoints.Where(dataPoint => dataPoint.CurrentValue != null)
                .Select(dataPoint => new Tuple<int, object, object>(dataPoint.DataPointIndex, dataPoint.CurrentValue, null)).ToList();
        }

        /// <summary>
        /// A device read from the cache is offline until a synchronisation finds it.
        /// </summary>
        internal void SetOffline()
        {
            online = "offline";
        }

        /// <summary>
        /// The device as the cloud file describes it, with its values.
        /// </summary>
        internal JObject ToJson()
        {
            JObject json = new JObject();
            json["id"] = Id;
            json["name"] = Name;
            json["productId"] = ProductId;
            json["online"] = online;
            json["ip"] = IpAddress;
            json["dataPoints"] = new JArray(TuyaDeviceDataPoints.Select(dataPoint => dataPoint.ToJson(true)));
            json["upgrades"] = JArray.FromObject(DeviceUpdates);
            return json;
        }

        private void RecordStatus(IEnumerable<Tuple<int, object, object>> changes)
        {
            Dictionary<string, object> dataPoints = new Dictionary<string, object>();
            foreach (Tuple<int, object, object> change in changes)
            {
                dataPoints[change.Item1.ToString(CultureInfo.InvariantCulture)] = change.Item2;
            }

            lock (stateLock)
            {
                lastStatus.Add(new Dictionary<string, object> { ["time"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), ["dps"] = dataPoints });
                TrimLastStatus();
            }
        }

        private void TrimLastStatus()
        {
            while (lastStatus.Count > Math.Max(0, lastStatusesToKeep))
            {
                lastStatus.RemoveAt(0);
            }
        }
    }
}
