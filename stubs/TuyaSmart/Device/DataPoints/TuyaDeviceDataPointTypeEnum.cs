// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the kinds of data
// point. Written from what the plug-in calls; not Tuya's own code.

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// The kind of a data point. The plug-in stores the number as a HomeSeer device type, where
    /// int.MinValue marks a root device, so no member uses it.
    /// </summary>
    public enum TuyaDeviceDataPointTypeEnum
    {
        UNKNOWN_VALUE = -1,
        None = 0,
        Boolean = 1,
        Value = 2,
        String = 3,
        Enum = 4,
        Bitmap = 5,
        Raw = 6,
        Colour = 7,
        Command = 8,
        Schedule = 9,
    }
}
