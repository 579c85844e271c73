using HomeSeerAPI;
using HomeSeerAPI.DeviceTypeInfo_m;
using HomeSeerShared.ControlTypes;
using Scheduler.Classes;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace HomeSeerShared
{
    /// <summary>
    /// What the plug-in knows of one HomeSeer device, as read from HomeSeer. DeviceInfoCache
    /// keeps one per device and refreshes it in place, so volatile settings survive a re-read.
    /// </summary>
    public class DeviceInfo
    {
        private readonly object controlsLock = new object();
        private readonly ConcurrentDictionary<string, object> volatileSettings = new ConcurrentDictionary<string, object>();
        private DeviceControls controls;
        private DateTime controlsReadUtc;

        internal DeviceInfo(int referenceId)
        {
            ReferenceId = referenceId;
            DeviceTypeInfo = new DeviceTypeInfo();
        }

        public int ReferenceId { get; }
        public string Name { get; private set; } = "";
        public string Location1 { get; private set; } = "";
        public string Location2 { get; private set; } = "";
        public string Address { get; private set; } = "";
        public string InterfaceName { get; private set; } = "";
        public string DeviceTypeString { get; private set; } = "";
        public DeviceTypeInfo DeviceTypeInfo { get; private set; }

        /// <summary>
        /// The parent's reference for a child device, else 0.
        /// </summary>
        public int ParentRef { get; private set; }

        /// <summary>
        /// When the device was last read from HomeSeer (UTC).
        /// </summary>
        public DateTime ReadTimeUtc { get; private set; }

        /// <summary>
        /// Location2, Location1 and Name, joined by spaces, leaving out empty parts.
        /// </summary>
        public string FullName
        {
            get
            {
                return String.Join(" ", new[] { Location2, Location1, Name }
                    .Select(s => (s ?? "").Trim())
                    .Where(s => s.Length > 0));
            }
        }

        /// <summary>
        /// FullName followed by the reference, e.g. "Upstairs Kitchen Lamp (12)".
        /// </summary>
        public string DecoratedFullName
        {
            get { return FullName + " (" + ReferenceId + ")"; }
        }

        /// <summary>
        /// DecoratedFullName followed by the type string, e.g. "Kitchen Lamp (12) - Rendaren Tuya Root".
        /// </summary>
        public string DecoratedFullNameAndType
        {
            get
            {
                return String.IsNullOrEmpty(DeviceTypeString) ? DecoratedFullName : DecoratedFullName + " - " + DeviceTypeString;
            }
        }

        /// <summary>
        /// The device's current value, asked of HomeSeer.
        /// </summary>
        public double GetValue(IHSApplication hs)
        {
            return hs.DeviceValueEx(ReferenceId);
        }

        /// <summary>
        /// The device's controls, read from HomeSeer when never read or older than maxAge.
        /// </summary>
        public DeviceControls GetControls(IHSApplication hs, TimeSpan maxAge)
        {
            lock (controlsLock)
            {
                DateTime now = DateTime.UtcNow;
                if (controls == null || now - controlsReadUtc > maxAge)
                {
                    controls = new DeviceControls(hs.CAPIGetControl(ReferenceId));
                    controlsReadUtc = now;
                }
                return controls;
            }
        }

        /// <summary>
        /// A setting kept in memory only, for as long as the plug-in runs.
        /// </summary>
        public object VolatileSettingGet(string key, object defaultValue)
        {
            return volatileSettings.TryGetValue(key, out object value) ? value : defaultValue;
        }

        public void VolatileSettingPut(string key, object value)
        {
            volatileSettings[key] = value;
        }

        /// <summary>
        /// Reads the device's values from the HomeSeer device. Returns true when any of them
        /// differ from what was held before.
        /// </summary>
        internal bool Read(IHSApplication hs, DeviceClass device)
        {
            string name = device.get_Name(hs) ?? "";
            string location1 = device.get_Location(hs) ?? "";
            string location2 = device.get_Location2(hs) ?? "";
            string address = device.get_Address(hs) ?? "";
            string interfaceName = device.get_Interface(hs) ?? "";
            string typeString = device.get_Device_Type_String(hs) ?? "";
            DeviceTypeInfo typeInfo = device.get_DeviceType_Get(hs) ?? new DeviceTypeInfo();
            int parentRef = 0;
            if (device.get_Relationship(hs) == Enums.eRelationship.Child)
            {
                int[] associated = device.get_AssociatedDevices(hs);
                if (associated != null && associated.Length > 0)
                {
                    parentRef = associated[0];
                }
            }

            bool changed = name != Name || location1 != Location1 || location2 != Location2 || address != Address
                || interfaceName != InterfaceName || typeString != DeviceTypeString || parentRef != ParentRef
                || typeInfo.Device_API != DeviceTypeInfo.Device_API || typeInfo.Device_Type != DeviceTypeInfo.Device_Type;

            Name = name;
            Location1 = location1;
            Location2 = location2;
            Address = address;
            InterfaceName = interfaceName;
            DeviceTypeString = typeString;
            DeviceTypeInfo = typeInfo;
            ParentRef = parentRef;
            ReadTimeUtc = DateTime.UtcNow;

            // Re-reading a device re-reads its controls the next time they are asked for.
            lock (controlsLock)
            {
                controls = null;
            }
            return changed;
        }
    }
}
