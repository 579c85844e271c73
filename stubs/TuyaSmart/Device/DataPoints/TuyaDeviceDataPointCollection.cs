// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a device's data
// points. Written from what the plug-in calls; not Tuya's own code.
using System.Collections;
using System.Collections.Generic;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// A device's data points by DataPointIndex, in index order. Enumerating gives a snapshot.
    /// </summary>
    public class TuyaDeviceDataPointCollection : IEnumerable<TuyaDeviceDataPoint>
    {
        private readonly SortedDictionary<int, TuyaDeviceDataPoint> dataPoints = new SortedDictionary<int, TuyaDeviceDataPoint>();

        internal TuyaDeviceDataPointCollection()
        {
        }

        public TuyaDeviceDataPoint this[int dataPointIndex]
        {
            get
            {
                lock (dataPoints)
                {
                    return dataPoints[dataPointIndex];
                }
            }
        }

        public bool Contains(int dataPointIndex)
        {
            lock (dataPoints)
            {
                return dataPoints.ContainsKey(dataPointIndex);
            }
        }

        public bool TryGetDataPoint(int dataPointIndex, out TuyaDeviceDataPoint dataPoint)
        {
            lock (dataPoints)
            {
                return dataPoints.TryGetValue(dataPointIndex, out dataPoint);
            }
        }

        public IEnumerator<TuyaDeviceDataPoint> GetEnumerator()
        {
            lock (dataPoints)
            {
                return new List<TuyaDeviceDataPoint>(dataPoints.Values).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void Set(TuyaDeviceDataPoint dataPoint)
        {
            lock (dataPoints)
            {
                dataPoints[dataPoint.DataPointIndex] = dataPoint;
            }
        }

        internal void Remove(int dataPointIndex)
        {
            lock (dataPoints)
            {
                dataPoints.Remove(dataPointIndex);
            }
        }
    }
}
