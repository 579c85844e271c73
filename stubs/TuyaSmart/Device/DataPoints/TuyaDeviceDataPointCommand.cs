// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): one command of a
// command data point. Written from what the plug-in calls; not Tuya's own code.

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// A named value to send. Commands with the same sort order belong in one list.
    /// </summary>
    public class TuyaDeviceDataPointCommand
    {
        internal TuyaDeviceDataPointCommand(string commandName, double commandValue, int sortOrder)
        {
            CommandName = commandName;
            CommandValue = commandValue;
            SortOrder = sortOrder;
        }

        public string CommandName { get; }

        public double CommandValue { get; }

        public int SortOrder { get; }
    }
}
