// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the local network
// side (device discovery and TCP). Written from what the plug-in calls; not Tuya's own code.
using System;
using TuyaSmart.Device;

namespace TuyaSmart.Network
{
    /// <summary>
    /// The local listener for devices. The stand-in's devices are reached through the cloud file,
    /// so starting and stopping only record whether it would be listening.
    /// </summary>
    public class TuyaNetwork
    {
        private bool listening;

        internal TuyaNetwork()
        {
        }

        /// <summary>
        /// How the listener would find a device by its id.
        /// </summary>
        public Func<string, TuyaDevice> GetDeviceByIdCallback { get; set; }

        public void StartListener()
        {
            listening = true;
        }

        public void StopListener()
        {
            listening = false;
        }
    }
}
