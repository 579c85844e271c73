// Stand-in for HomeSeer HS3: the host application itself (IHSApplication and the callback), kept
// in memory. Devices are saved to Data/devices.json under the host's folder on SaveEventsDevices
// and read back at start; INI settings are real files under Config/; strings are encrypted with
// AES. Mail and web requests are only printed, energy data is only kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HomeSeerAPI;
using HomeSeerAPI.DeviceTypeInfo_m;
using Scheduler.Classes;

namespace Hspi
{
    /// <summary>
    /// The in-memory HomeSeer one HomeSeerHost runs for its folder.
    /// </summary>
    public class HomeSeerApplication : IHSApplication, IAppCallbackAPI
    {
        private const string SettingsIniFile = "settings.ini";

        private readonly object sync = new object();
        private readonly string folder;
        private readonly SortedDictionary<int, DeviceClass> devices = new SortedDictionary<int, DeviceClass>();
        private readonly Dictionary<string, List<KeyValuePair<string, List<KeyValuePair<string, string>>>>> iniFiles =
            new Dictionary<string, List<KeyValuePair<string, List<KeyValuePair<string, string>>>>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<(Enums.HSEvent, string)> eventRegistrations = new HashSet<(Enums.HSEvent, string)>();
        private int nextRef = 1;

        // The loaded plug-ins and the pages they registered (page name -> plug-in name).
        internal readonly List<IPlugInAPI> Plugins = new List<IPlugInAPI>();
        internal readonly Dictionary<string, string> Pages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every line written with WriteLog (and every mail or web request), as "type: message".
        /// </summary>
        public List<string> Log { get; } = new List<string>();

        /// <summary>
        /// What Energy_AddDataArray was given, per device ref (copies, in order).
        /// </summary>
        public Dictionary<int, List<EnergyAPIModule.EnergyData>> EnergyData { get; } = new Dictionary<int, List<EnergyAPIModule.EnergyData>>();

        public HomeSeerApplication(string folder)
        {
            this.folder = Path.GetFullPath(folder);
            LoadDevices();
        }

        /// <summary>
        /// The devices file: Data/devices.json under the folder.
        /// </summary>
        public string DevicesFile
        {
            get { return Path.Combine(folder, "Data", "devices.json"); }
        }

        /// <summary>
        /// The devices that Energy_SetEnergyDevice registered, by ref.
        /// </summary>
        public Dictionary<int, EnergyAPIModule.enumEnergyDevice> EnergyDevices
        {
            get
            {
                lock (sync)
                {
                    return devices.Values.Where(d => d.EnergyDevice.HasValue).ToDictionary(d => d.Ref, d => d.EnergyDevice.Value);
                }
            }
        }

        #region Logging, mail, web

        public void WriteLog(string type, string message)
        {
            AddLog(type + ": " + message);
        }

        private void AddLog(string line)
        {
            lock (Log)
            {
                Log.Add(line);
                Console.WriteLine(line);
            }
        }

        /// <summary>
        /// No request is made and the answer is always empty, while HomeSeer's GetURL fetches the
        /// page and returns its contents.
        /// </summary>
        public string GetURL(string host, string page, bool stripTags, int port, bool https)
        {
            AddLog("GetURL: would request " + (https ? "https" : "http") + "://" + host + ":" + port + page);
            return "";
        }

        /// <summary>
        /// The mail is only logged, while HomeSeer sends it.
        /// </summary>
        public void SendEmail(string to, string from, string cc, string bcc, string subject, string body, string attach)
        {
            AddLog("SendEmail: would send to=" + to + " from=" + from + " cc=" + cc + " bcc=" + bcc + " subject=" + subject + " attach=" + attach + " body=" + body);
        }

        public string GetAppPath()
        {
            return folder;
        }

        #endregion

        #region Devices

        public int NewDeviceRef(string name)
        {
            lock (sync)
            {
                var device = new DeviceClass(nextRef++, this);
                device.Name = name ?? "";
                devices[device.Ref] = device;
                return device.Ref;
            }
        }

        public DeviceClass GetDeviceByRef(int dvRef)
        {
            lock (sync)
            {
                devices.TryGetValue(dvRef, out DeviceClass device);
                return device;
            }
        }

        public clsDeviceEnumeration GetDeviceEnumerator()
        {
            lock (sync)
            {
                return new clsDeviceEnumeration(devices.Values.ToList());
            }
        }

        public int DeviceExistsAddressFull(string address, bool caseSensitive)
        {
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            lock (sync)
            {
                foreach (DeviceClass device in devices.Values)
                {
                    if (string.Equals(device.Address, address, comparison))
                    {
                        return device.Ref;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Removes the device (and its links from other devices), then tells the plug-ins that
        /// asked for CONFIG_CHANGE (dac 2).
        /// </summary>
        public bool DeleteDevice(int dvRef)
        {
            lock (sync)
            {
                if (!devices.Remove(dvRef))
                {
                    return false;
                }
                foreach (DeviceClass device in devices.Values)
                {
                    device.RemoveAssociation(dvRef);
                }
            }
            RaiseConfigChange(dvRef, 2);
            return true;
        }

        public int DeviceValue(int dvRef)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            return device == null ? 0 : (int)device.Value;
        }

        public double DeviceValueEx(int dvRef)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            return device == null ? 0 : device.Value;
        }

        public string DeviceString(int dvRef)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            return device == null ? "" : device.StringValue;
        }

        /// <summary>
        /// The trigger argument is ignored and no event reaches any plug-in, while in HomeSeer
        /// setting a value can trigger events and sends VALUE_CHANGE to plug-ins that registered
        /// for it.
        /// </summary>
        public int SetDeviceValueByRef(int dvRef, double value, bool trigger)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device == null)
            {
                return -1;
            }
            if (device.Value != value && !device.MISC_Check(this, Enums.dvMISC.SET_DOES_NOT_CHANGE_LAST_CHANGE))
            {
                device.LastChange = DateTime.Now;
            }
            device.Value = value;
            return 0;
        }

        public void SetDeviceString(int dvRef, string st, bool reset)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device != null)
            {
                device.StringValue = st ?? "";
            }
        }

        public bool DeviceVSP_AddPair(int dvRef, VSVGPairs.VSPair pair)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device == null || pair == null)
            {
                return false;
            }
            lock (device.VSPairs)
            {
                device.VSPairs.Add(CopyPair(pair, pair.ControlStatus));
            }
            return true;
        }

        /// <summary>
        /// Replaces the device's pair for the same value (or range start) with this one, now of
        /// the given status/control type.
        /// </summary>
        public bool DeviceVSP_ChangePair(int dvRef, VSVGPairs.VSPair pair, ePairStatusControl type)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device == null || pair == null)
            {
                return false;
            }
            lock (device.VSPairs)
            {
                int index = device.VSPairs.FindIndex(p => p.PairType == pair.PairType &&
                    (pair.PairType == VSVGPairs.VSVGPairType.Range ? p.RangeStart == pair.RangeStart : p.Value == pair.Value));
                if (index < 0)
                {
                    return false;
                }
                device.VSPairs[index] = CopyPair(pair, type);
            }
            return true;
        }

        public void DeviceVSP_ClearAll(int dvRef, bool trueConfirm)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device != null && trueConfirm)
            {
                lock (device.VSPairs)
                {
                    device.VSPairs.Clear();
                }
            }
        }

        public bool DeviceVGP_AddPair(int dvRef, VSVGPairs.VGPair pair)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device == null || pair == null)
            {
                return false;
            }
            lock (device.VGPairs)
            {
                device.VGPairs.Add(new VSVGPairs.VGPair
                {
                    PairType = pair.PairType,
                    Set_Value = pair.Set_Value,
                    Graphic = pair.Graphic,
                    RangeStart = pair.RangeStart,
                    RangeEnd = pair.RangeEnd,
                });
            }
            return true;
        }

        public void DeviceVGP_ClearAll(int dvRef, bool trueConfirm)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device != null && trueConfirm)
            {
                lock (device.VGPairs)
                {
                    device.VGPairs.Clear();
                }
            }
        }

        private static VSVGPairs.VSPair CopyPair(VSVGPairs.VSPair pair, ePairStatusControl type)
        {
            var copy = new VSVGPairs.VSPair(type)
            {
                PairType = pair.PairType,
                Value = pair.Value,
                Status = pair.Status,
                ControlUse = pair.ControlUse,
                Render = pair.Render,
                Render_Location = new Enums.CAPIControlLocation
                {
                    Row = pair.Render_Location?.Row ?? 0,
                    Column = pair.Render_Location?.Column ?? 0,
                    ColumnSpan = pair.Render_Location?.ColumnSpan ?? 0,
                },
                IncludeValues = pair.IncludeValues,
                RangeStart = pair.RangeStart,
                RangeEnd = pair.RangeEnd,
                RangeStatusPrefix = pair.RangeStatusPrefix,
                RangeStatusSuffix = pair.RangeStatusSuffix,
                RangeStatusDecimals = pair.RangeStatusDecimals,
                RangeStatusDivisor = pair.RangeStatusDivisor,
            };
            copy.StringList.AddRange(pair.StringList);
            return copy;
        }

        #endregion

        #region Controls

        /// <summary>
        /// The device's controls: one per value-status pair that is a control (Control or Both).
        /// </summary>
        public CAPI.CAPIControl[] CAPIGetControl(int dvRef)
        {
            DeviceClass device = GetDeviceByRef(dvRef);
            if (device == null)
            {
                return new CAPI.CAPIControl[0];
            }
            var controls = new List<CAPI.CAPIControl>();
            lock (device.VSPairs)
            {
                foreach (VSVGPairs.VSPair pair in device.VSPairs)
                {
                    if (pair.ControlStatus != ePairStatusControl.Control && pair.ControlStatus != ePairStatusControl.Both)
                    {
                        continue;
                    }
                    var control = new CAPI.CAPIControl
                    {
                        Ref = dvRef,
                        ControlType = pair.Render,
                        ControlUse = pair.ControlUse,
                    };
                    if (pair.PairType == VSVGPairs.VSVGPairType.SingleValue)
                    {
                        control.SingleRangeEntry = true;
                        control.ControlValue = pair.Value;
                        control.Label = pair.Status ?? "";
                    }
                    else
                    {
                        control.SingleRangeEntry = false;
                        control.RangeStart = pair.RangeStart;
                        control.RangeEnd = pair.RangeEnd;
                        control.ControlValue = pair.RangeStart;
                        control.Label = ((pair.RangeStatusPrefix ?? "") + (pair.RangeStatusSuffix ?? "")).Trim();
                    }
                    controls.Add(control);
                }
            }
            return controls.ToArray();
        }

        /// <summary>
        /// Hands the controls to the plug-ins that own their devices. A plug-in's exception is
        /// logged and makes the answer false.
        /// </summary>
        public bool CAPIControlsHandler(CAPI.CAPIControl[] controls)
        {
            try
            {
                return SendControls(controls);
            }
            catch (Exception ex)
            {
                WriteLog("Error", "CAPIControlsHandler: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Groups the controls by the plug-in whose name is the device's interface and calls its
        /// SetIOMulti once. Plug-in exceptions are passed on.
        /// </summary>
        internal bool SendControls(CAPI.CAPIControl[] controls)
        {
            if (controls == null)
            {
                return false;
            }
            bool allRouted = true;
            var perPlugin = new Dictionary<IPlugInAPI, List<CAPI.CAPIControl>>();
            foreach (CAPI.CAPIControl control in controls)
            {
                if (control == null)
                {
                    continue;
                }
                DeviceClass device = GetDeviceByRef(control.Ref);
                IPlugInAPI plugin = device == null ? null : FindPlugin(device.Interface);
                if (plugin == null)
                {
                    allRouted = false;
                    continue;
                }
                if (!perPlugin.TryGetValue(plugin, out var list))
                {
                    list = new List<CAPI.CAPIControl>();
                    perPlugin[plugin] = list;
                }
                list.Add(control);
            }
            foreach (var entry in perPlugin)
            {
                entry.Key.SetIOMulti(entry.Value);
            }
            return allRouted;
        }

        #endregion

        #region Plug-ins, events, pages

        public void RegisterEventCB(Enums.HSEvent evType, string pluginName, string pluginInstance)
        {
            lock (eventRegistrations)
            {
                eventRegistrations.Add((evType, pluginName ?? ""));
            }
        }

        public string RegisterPage(string pageName, string pluginName, string pluginInstance)
        {
            lock (Pages)
            {
                Pages[pageName ?? ""] = pluginName ?? "";
            }
            return "";
        }

        /// <summary>
        /// Calls the named plug-in's PluginFunction; no other plug-in runs here, so any other name
        /// answers null.
        /// </summary>
        public object PluginFunction(string pluginName, string pluginInstance, string procName, object[] parms)
        {
            IPlugInAPI plugin = FindPlugin(pluginName);
            if (plugin == null)
            {
                return null;
            }
            try
            {
                return plugin.PluginFunction(procName, parms);
            }
            catch (Exception ex)
            {
                WriteLog("Error", "PluginFunction " + pluginName + "." + procName + ": " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        internal IPlugInAPI FindPlugin(string name)
        {
            lock (Plugins)
            {
                return Plugins.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Tells the plug-ins that registered for CONFIG_CHANGE that a device changed (dac 0),
        /// was added (1) or deleted (2). A plug-in's exception is logged.
        /// </summary>
        internal void RaiseConfigChange(int dvRef, int dac)
        {
            List<IPlugInAPI> targets;
            lock (Plugins)
            {
                lock (eventRegistrations)
                {
                    targets = Plugins.Where(p => eventRegistrations.Contains((Enums.HSEvent.CONFIG_CHANGE, p.Name ?? ""))).ToList();
                }
            }
            foreach (IPlugInAPI plugin in targets)
            {
                try
                {
                    plugin.HSEvent(Enums.HSEvent.CONFIG_CHANGE, new object[] { Enums.HSEvent.CONFIG_CHANGE, 0, "", dvRef, dac });
                }
                catch (Exception ex)
                {
                    WriteLog("Error", "HSEvent CONFIG_CHANGE to " + plugin.Name + ": " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        #endregion

        #region Energy

        /// <summary>
        /// Readings are only kept in memory and the answer is always true, while HomeSeer records
        /// them in its energy database.
        /// </summary>
        public bool Energy_AddDataArray(int dvRef, EnergyAPIModule.EnergyData[] data)
        {
            lock (EnergyData)
            {
                if (!EnergyData.TryGetValue(dvRef, out var list))
                {
                    list = new List<EnergyAPIModule.EnergyData>();
                    EnergyData[dvRef] = list;
                }
                foreach (EnergyAPIModule.EnergyData item in data ?? new EnergyAPIModule.EnergyData[0])
                {
                    list.Add(new EnergyAPIModule.EnergyData(item.Direction)
                    {
                        dvRef = item.dvRef,
                        Device = item.Device,
                        Amount_Start = item.Amount_Start,
                        Amount_End = item.Amount_End,
                        Amount = item.Amount,
                    });
                }
            }
            return true;
        }

        public void Energy_SetEnergyDevice(int dvRef, EnergyAPIModule.enumEnergyDevice device)
        {
            DeviceClass dv = GetDeviceByRef(dvRef);
            if (dv != null)
            {
                dv.EnergyDevice = device;
            }
        }

        #endregion

        #region Encryption

        /// <summary>
        /// AES-256-GCM with a key derived from the password (PBKDF2, SHA-256, random salt); the
        /// answer is base64 of salt, nonce, tag and cipher text.
        /// </summary>
        public string EncryptString(string text, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
            byte[] cipher = new byte[plain.Length];
            byte[] tag = new byte[16];
            using (var aes = new AesGcm(DeriveKey(password, salt), 16))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }
            return Convert.ToBase64String(salt.Concat(nonce).Concat(tag).Concat(cipher).ToArray());
        }

        /// <summary>
        /// The reverse of EncryptString (the key modifier is added to the password). Anything that
        /// does not decrypt with that password gives "".
        /// </summary>
        public string DecryptString(string text, string password, string keyModifier)
        {
            try
            {
                byte[] all = Convert.FromBase64String(text ?? "");
                if (all.Length < 44)
                {
                    return "";
                }
                byte[] cipher = all.Skip(44).ToArray();
                byte[] plain = new byte[cipher.Length];
                using (var aes = new AesGcm(DeriveKey((password ?? "") + (keyModifier ?? ""), all.Take(16).ToArray()), 16))
                {
                    aes.Decrypt(all.Skip(16).Take(12).ToArray(), cipher, all.Skip(28).Take(16).ToArray(), plain);
                }
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, 10000, HashAlgorithmName.SHA256, 32);
        }

        #endregion

        #region INI files

        public string GetINISetting(string section, string key, string defaultValue, string fileName)
        {
            lock (iniFiles)
            {
                var entries = FindSection(ReadIni(fileName), section);
                if (entries != null)
                {
                    foreach (var entry in entries)
                    {
                        if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            return entry.Value;
                        }
                    }
                }
            }
            return defaultValue;
        }

        public string[] GetINISectionEx(string section, string fileName)
        {
            lock (iniFiles)
            {
                var entries = FindSection(ReadIni(fileName), section);
                return entries == null ? new string[0] : entries.Select(e => e.Key + "=" + e.Value).ToArray();
            }
        }

        public void SaveINISetting(string section, string key, string value, string fileName)
        {
            lock (iniFiles)
            {
                var ini = ReadIni(fileName);
                var entries = FindSection(ini, section);
                if (entries == null)
                {
                    entries = new List<KeyValuePair<string, string>>();
                    ini.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(section ?? "", entries));
                }
                int index = entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
                var newEntry = new KeyValuePair<string, string>(key ?? "", OneLine(value));
                if (index < 0)
                {
                    entries.Add(newEntry);
                }
                else
                {
                    entries[index] = newEntry;
                }
                WriteIni(fileName, ini);
            }
        }

        public void ClearINISection(string section, string fileName)
        {
            lock (iniFiles)
            {
                var ini = ReadIni(fileName);
                if (ini.RemoveAll(s => string.Equals(s.Key, section, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    WriteIni(fileName, ini);
                }
            }
        }

        private static string OneLine(string value)
        {
            return (value ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        private string IniPath(string fileName)
        {
            return Path.Combine(folder, "Config", string.IsNullOrEmpty(fileName) ? SettingsIniFile : fileName);
        }

        private static List<KeyValuePair<string, string>> FindSection(List<KeyValuePair<string, List<KeyValuePair<string, string>>>> ini, string section)
        {
            foreach (var s in ini)
            {
                if (string.Equals(s.Key, section, StringComparison.OrdinalIgnoreCase))
                {
                    return s.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// The file's sections in order, read from disk the first time it is asked for.
        /// </summary>
        private List<KeyValuePair<string, List<KeyValuePair<string, string>>>> ReadIni(string fileName)
        {
            string path = IniPath(fileName);
            if (iniFiles.TryGetValue(path, out var ini))
            {
                return ini;
            }
            ini = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            if (File.Exists(path))
            {
                List<KeyValuePair<string, string>> entries = null;
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith(";", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        string name = line.Substring(1, line.Length - 2);
                        entries = FindSection(ini, name);
                        if (entries == null)
                        {
                            entries = new List<KeyValuePair<string, string>>();
                            ini.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(name, entries));
                        }
                        continue;
                    }
                    int equals = rawLine.IndexOf('=');
                    if (entries != null && equals > 0)
                    {
                        entries.Add(new KeyValuePair<string, string>(rawLine.Substring(0, equals).Trim(), rawLine.Substring(equals + 1)));
                    }
                }
            }
            iniFiles[path] = ini;
            return ini;
        }

        private void WriteIni(string fileName, List<KeyValuePair<string, List<KeyValuePair<string, string>>>> ini)
        {
            string path = IniPath(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = new StringBuilder();
            foreach (var section in ini)
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var entry in section.Value)
                {
                    text.Append(entry.Key).Append('=').Append(entry.Value).Append('\n');
                }
                text.Append('\n');
            }
            File.WriteAllText(path, text.ToString());
        }

        #endregion

        #region Saving devices

        /// <summary>
        /// Writes every device, with its pairs, to DevicesFile.
        /// </summary>
        public void SaveEventsDevices()
        {
            // Devices are written as a JSON file in this stub's own layout rather than to
            // HomeSeer's database, and no events are saved, since this stub keeps none.
            var file = new DevicesFileData();
            lock (sync)
            {
                file.NextRef = nextRef;
                foreach (DeviceClass device in devices.Values)
                {
                    file.Devices.Add(DeviceRecord.From(device));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(DevicesFile));
                string tempFile = DevicesFile + ".tmp";
                File.WriteAllText(tempFile, JsonSerializer.Serialize(file, JsonOptions));
                File.Move(tempFile, DevicesFile, true);
            }
        }

        private void LoadDevices()
        {
            if (!File.Exists(DevicesFile))
            {
                return;
            }
            var file = JsonSerializer.Deserialize<DevicesFileData>(File.ReadAllText(DevicesFile), JsonOptions);
            if (file == null)
            {
                return;
            }
            foreach (DeviceRecord record in file.Devices)
            {
                DeviceClass device = record.ToDevice(this);
                devices[device.Ref] = device;
            }
            nextRef = Math.Max(file.NextRef, devices.Count == 0 ? 1 : devices.Keys.Max() + 1);
        }

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            IncludeFields = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new JsonStringEnumConverter() },
        };

        private class DevicesFileData
        {
            public int NextRef { get; set; } = 1;
            public List<DeviceRecord> Devices { get; set; } = new List<DeviceRecord>();
        }

        private class DeviceRecord
        {
            public int Ref { get; set; }
            public string Name { get; set; }
            public string Location { get; set; }
            public string Location2 { get; set; }
            public string Address { get; set; }
            public string Interface { get; set; }
            public string InterfaceInstance { get; set; }
            public string DeviceTypeString { get; set; }
            public DeviceTypeInfo.eDeviceAPI DeviceApi { get; set; }
            public int DeviceType { get; set; }
            public DateTime LastChange { get; set; }
            public Enums.eRelationship Relationship { get; set; }
            public double Value { get; set; }
            public string String { get; set; }
            public int Misc { get; set; }
            public List<int> AssociatedDevices { get; set; } = new List<int>();
            public EnergyAPIModule.enumEnergyDevice? EnergyDevice { get; set; }
            public List<PairRecord> StatusPairs { get; set; } = new List<PairRecord>();
            public List<VSVGPairs.VGPair> GraphicPairs { get; set; } = new List<VSVGPairs.VGPair>();

            public static DeviceRecord From(DeviceClass device)
            {
                var record = new DeviceRecord
                {
                    Ref = device.Ref,
                    Name = device.Name,
                    Location = device.Location,
                    Location2 = device.Location2,
                    Address = device.Address,
                    Interface = device.Interface,
                    InterfaceInstance = device.InterfaceInstance,
                    DeviceTypeString = device.DeviceTypeString,
                    DeviceApi = device.TypeInfo.Device_API,
                    DeviceType = device.TypeInfo.Device_Type,
                    LastChange = device.LastChange,
                    Relationship = device.Relationship,
                    Value = device.Value,
                    String = device.StringValue,
                    Misc = (int)device.Misc,
                    AssociatedDevices = device.get_AssociatedDevices(null).ToList(),
                    EnergyDevice = device.EnergyDevice,
                };
                lock (device.VSPairs)
                {
                    record.StatusPairs = device.VSPairs.Select(p => new PairRecord { Pair = p, StringList = p.StringList.ToList() }).ToList();
                }
                lock (device.VGPairs)
                {
                    record.GraphicPairs = device.VGPairs.ToList();
                }
                return record;
            }

            public DeviceClass ToDevice(HomeSeerApplication owner)
            {
                var device = new DeviceClass(Ref, owner)
                {
                    Name = Name ?? "",
                    Location = Location ?? "",
                    Location2 = Location2 ?? "",
                    Address = Address ?? "",
                    Interface = Interface ?? "",
                    InterfaceInstance = InterfaceInstance ?? "",
                    DeviceTypeString = DeviceTypeString ?? "",
                    TypeInfo = new DeviceTypeInfo { Device_API = DeviceApi, Device_Type = DeviceType },
                    LastChange = LastChange,
                    Relationship = Relationship,
                    Value = Value,
                    StringValue = String ?? "",
                    Misc = (Enums.dvMISC)Misc,
                    Associated = AssociatedDevices ?? new List<int>(),
                    EnergyDevice = EnergyDevice,
                    VGPairs = GraphicPairs ?? new List<VSVGPairs.VGPair>(),
                };
                foreach (PairRecord record in StatusPairs ?? new List<PairRecord>())
                {
                    var pair = CopyPair(record.Pair, record.Pair.ControlStatus);
                    pair.StringList.AddRange(record.StringList ?? new List<string>());
                    device.VSPairs.Add(pair);
                }
                return device;
            }
        }

        /// <summary>
        /// A value-status pair as saved (its fields, with its status/control type through the
        /// constructor), with its text list beside it.
        /// </summary>
        private class PairRecord
        {
            public List<string> StringList { get; set; }
            public VSVGPairs.VSPair Pair { get; set; }
        }

        #endregion
    }
}
