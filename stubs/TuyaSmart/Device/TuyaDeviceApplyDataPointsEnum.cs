// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): how a device is
// sent its new data point values. Written from what the plug-in calls; not Tuya's own code.

namespace TuyaSmart.Device
{
    /// <summary>
    /// How ApplyDataPoints reports: the device reports the values it took.
    /// </summary>
    public enum TuyaDeviceApplyDataPointsEnum
    {
        NotifyDevicesWithStateChange,
    }
}
