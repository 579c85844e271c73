using HomeSeerAPI;
using Newtonsoft.Json;
using Scheduler.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using static HomeSeerShared.HomeSeerSharedPluginBase;

namespace HomeSeerShared
{
    /// <summary>
    /// The devices the plug-in has read from HomeSeer, by reference. Thread-safe.
    /// </summary>
    public class DeviceInfoCache
    {
        private const string CACHE_FILE_NAME = "deviceinfo.json";

        private readonly HomeSeerSharedPluginBase plugin;
        private readonly object cacheLock = new object();
        private readonly Dictionary<int, DeviceInfo> devices = new Dictionary<int, DeviceInfo>();
        private readonly object saveLock = new object();
        private long changeCount;
        private DateTime lastSaveUtc = DateTime.MinValue;
        private long lastSavedChangeCount = -1;

        internal DeviceInfoCache(HomeSeerSharedPluginBase plugin)
        {
            this.plugin = plugin;
        }

        /// <summary>
        /// A snapshot of the cached devices.
        /// </summary>
        public IEnumerable<DeviceInfo> Devices
        {
            get
            {
                lock (cacheLock)
                {
                    return devices.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Goes up each time a device is added, changed or removed.
        /// </summary>
        public long ChangeCount
        {
            get { return Interlocked.Read(ref changeCount); }
        }

        private IHSApplication HS
        {
            get { return plugin.HS; }
        }

        /// <summary>
        /// The cached device, or null; never asks HomeSeer.
        /// </summary>
        public DeviceInfo GetDeviceInfo(int deviceRef)
        {
            lock (cacheLock)
            {
                return devices.TryGetValue(deviceRef, out DeviceInfo info) ? info : null;
            }
        }

        /// <summary>
        /// The cached device, read from HomeSeer when not cached. Null for a reference of 0 or
        /// less, or one HomeSeer does not have.
        /// </summary>
        public DeviceInfo GetOrAddDevice(int deviceRef)
        {
            if (deviceRef <= 0)
            {
                return null;
            }
            DeviceInfo info = GetDeviceInfo(deviceRef);
            if (info != null)
            {
                return info;
            }
            return Refresh(deviceRef, out DeviceChange changes);
        }

        /// <summary>
        /// As GetOrAddDevice(deviceRef), but re-reads the device when it was read longer than
        /// maxAge ago.
        /// </summary>
        public DeviceInfo GetOrAddDevice(int deviceRef, TimeSpan maxAge)
        {
            if (deviceRef <= 0)
            {
                return null;
            }
            DeviceInfo info = GetDeviceInfo(deviceRef);
            if (info != null && DateTime.UtcNow - info.ReadTimeUtc <= maxAge)
            {
                return info;
            }
            return Refresh(deviceRef, out DeviceChange changes);
        }

        /// <summary>
        /// The parent of a child device (read from HomeSeer if not cached), or null when the
        /// device is unknown or has no parent.
        /// </summary>
        public DeviceInfo GetParentDeviceInfo(int deviceRef)
        {
            DeviceInfo info = GetOrAddDevice(deviceRef);
            if (info == null || info.ParentRef <= 0)
            {
                return null;
            }
            return GetOrAddDevice(info.ParentRef);
        }

        /// <summary>
        /// Writes the cached devices to the plug-in's cache file.
        /// </summary>
        public void SaveToCache()
        {
            Save();
        }

        /// <summary>
        /// Writes the cached devices when something changed since the last write and that was at
        /// least minInterval ago.
        /// </summary>
        public void SaveToCache(TimeSpan minInterval)
        {
            lock (saveLock)
            {
                if (ChangeCount == lastSavedChangeCount || DateTime.UtcNow - lastSaveUtc < minInterval)
                {
                    return;
                }
            }
            Save();
        }

        /// <summary>
        /// A file name under HomeSeer's folder: folder\plug-in name\subFolder\fileName. The
        /// subFolder (e.g. an account id) is made safe for a path; the directory is created when
        /// asked.
        /// </summary>
        public string BuildCacheFileName(string folder, string subFolder, string fileName, bool createDirectory)
        {
            string path = Path.Combine(HS.GetAppPath() ?? "", folder ?? "", SafePathPart(plugin.SafeName), SafePathPart(subFolder), fileName);
            if (createDirectory)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            return path;
        }

        /// <summary>
        /// Reads the devices InitIO asks for into the (emptied) cache. Returns how many.
        /// </summary>
        internal int ReadDevices(ReadDevicesEnum readDevices, ReadControlsEnum readControls)
        {
            List<DeviceInfo> read = new List<DeviceInfo>();
            if (readDevices != ReadDevicesEnum.None)
            {
                clsDeviceEnumeration enumeration = HS.GetDeviceEnumerator();
                while (enumeration != null && !enumeration.Finished)
                {
                    DeviceClass device = enumeration.GetNext();
                    if (device == null)
                    {
                        continue;
                    }
                    if (readDevices == ReadDevicesEnum.PluginDevices && !String.Equals(device.get_Interface(HS), plugin.Name, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    DeviceInfo info = new DeviceInfo(device.get_Ref(HS));
                    info.Read(HS, device);
                    if (readControls == ReadControlsEnum.AllControls)
                    {
                        info.GetControls(HS, TimeSpan.Zero);
                    }
                    read.Add(info);
                }
            }

            lock (cacheLock)
            {
                devices.Clear();
                foreach (DeviceInfo info in read)
                {
                    devices[info.ReferenceId] = info;
                }
            }
            Interlocked.Increment(ref changeCount);
            return read.Count;
        }

        /// <summary>
        /// Re-reads a device from HomeSeer into the cache (adding it if new, removing it if
        /// HomeSeer no longer has it). changes tells which of name and locations differ from the
        /// cached copy; for a device not cached before, all of them.
        /// </summary>
        internal DeviceInfo Refresh(int deviceRef, out DeviceChange changes)
        {
            changes = DeviceChange.None;
            DeviceClass device = HS.GetDeviceByRef(deviceRef);
            if (device == null)
            {
                Remove(deviceRef);
                return null;
            }

            lock (cacheLock)
            {
                if (!devices.TryGetValue(deviceRef, out DeviceInfo info))
                {
                    info = new DeviceInfo(deviceRef);
                    info.Read(HS, device);
                    devices[deviceRef] = info;
                    changes = DeviceChange.Name | DeviceChange.Location1 | DeviceChange.Location2;
                    Interlocked.Increment(ref changeCount);
                    return info;
                }

                string oldName = info.Name;
                string oldLocation1 = info.Location1;
                string oldLocation2 = info.Location2;
                if (info.Read(HS, device))
                {
                    Interlocked.Increment(ref changeCount);
                }
                if (oldName != info.Name)
                {
                    changes |= DeviceChange.Name;
                }
                if (oldLocation1 != info.Location1)
                {
                    changes |= DeviceChange.Location1;
                }
                if (oldLocation2 != info.Location2)
                {
                    changes |= DeviceChange.Location2;
                }
                return info;
            }
        }

        internal bool Remove(int deviceRef)
        {
            lock (cacheLock)
            {
                if (!devices.Remove(deviceRef))
                {
                    return false;
                }
            }
            Interlocked.Increment(ref changeCount);
            return true;
        }

        private void Save()
        {
            lock (saveLock)
            {
                long count = ChangeCount;
                var rows = Devices.OrderBy(d => d.ReferenceId).Select(d => new
                {
                    d.ReferenceId,
                    d.Name,
                    d.Location1,
                    d.Location2,
                    d.Address,
                    d.InterfaceName,
                    d.DeviceTypeString,
                    DeviceApi = d.DeviceTypeInfo.Device_API.ToString(),
                    DeviceType = d.DeviceTypeInfo.Device_Type,
                    d.ParentRef,
                }).ToList();

                try
                {
                    string fileName = BuildCacheFileName("Data", "", CACHE_FILE_NAME, true);
                    string tempName = fileName + ".tmp";
                    File.WriteAllText(tempName, JsonConvert.SerializeObject(rows, Formatting.Indented), new UTF8Encoding(false));
                    File.Move(tempName, fileName, true);
                    lastSaveUtc = DateTime.UtcNow;
                    lastSavedChangeCount = count;
                }
                catch (Exception ex)
                {
                    Utilities.WriteExceptionLog(plugin, ex, "SaveToCache");
                }
            }
        }

        /// <summary>
        /// Replaces characters a file or folder name cannot hold, and '@', by '_'; a name of dots
        /// only becomes underscores so it cannot leave the folder.
        /// </summary>
        private static string SafePathPart(string part)
        {
            if (String.IsNullOrEmpty(part))
            {
                return "";
            }
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '@', '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            StringBuilder builder = new StringBuilder(part.Length);
            foreach (char c in part)
            {
                builder.Append(invalid.Contains(c) || Char.IsControl(c) ? '_' : c);
            }
            string safe = builder.ToString();
            return safe.Trim('.').Length == 0 ? new string('_', safe.Length) : safe;
        }
    }
}
