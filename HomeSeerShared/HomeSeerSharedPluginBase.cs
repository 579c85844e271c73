using HomeSeerAPI;
using Hspi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace HomeSeerShared
{
    /// <summary>
    /// Base of a HomeSeer HS3 plug-in. It implements IPlugInAPI for the connector, keeps a cache
    /// of the devices it reads from HomeSeer, and turns HomeSeer's config-change events into
    /// OnDeviceModified / OnDeviceDeleted calls.
    /// </summary>
    public abstract class HomeSeerSharedPluginBase : HspiBase, IPlugInAPI
    {
        /// <summary>
        /// How much the plug-in logs; a message is written when its level is at or below
        /// LogLevel. Warnings and errors are always written.
        /// </summary>
        public enum LogLevels
        {
            None = 0,
            Basic = 1,
            Info = 2,
            Debug = 3,
        }

        /// <summary>
        /// Which devices InitIO reads into the DeviceInfoCache.
        /// </summary>
        public enum ReadDevicesEnum
        {
            None = 0,
            PluginDevices = 1,
            AllDevices = 2,
        }

        /// <summary>
        /// Whether InitIO also reads the controls of the devices it reads.
        /// </summary>
        public enum ReadControlsEnum
        {
            None = 0,
            AllControls = 1,
        }

        /// <summary>
        /// Progress of the device read in InitIO, reported through InitializationStatus.
        /// </summary>
        public enum ReadDevicesStatusEnum
        {
            StartingDeviceRead = 0,
            FinishedDeviceRead = 1,
        }

        /// <summary>
        /// What changed on a device, found by comparing it with the cached copy.
        /// </summary>
        [Flags]
        public enum DeviceChange
        {
            None = 0,
            Name = 1,
            Location1 = 2,
            Location2 = 4,
        }

        private readonly string instanceName;
        private readonly ReadDevicesEnum readDevices;
        private readonly ReadControlsEnum readControls;
        private readonly bool trackDeviceChanges;
        private volatile bool isInitialized;
        private volatile bool shutdown;

        /// <param name="instanceName">The instance name, or null for a single-instance plug-in.</param>
        /// <param name="readDevices">Which devices InitIO reads into the cache.</param>
        /// <param name="readControls">Whether the devices' controls are read with them.</param>
        /// <param name="supportsMultipleInstances">Whether HomeSeer may run several instances (not
        /// used by this connector).</param>
        /// <param name="trackDeviceChanges">Whether to register for HomeSeer's config-change
        /// events and report them through OnDeviceModified / OnDeviceDeleted.</param>
        protected HomeSeerSharedPluginBase(string instanceName, ReadDevicesEnum readDevices, ReadControlsEnum readControls,
            bool supportsMultipleInstances, bool trackDeviceChanges)
        {
            this.instanceName = instanceName ?? String.Empty;
            this.readDevices = readDevices;
            this.readControls = readControls;
            this.trackDeviceChanges = trackDeviceChanges;
            LogLevel = LogLevels.Info;
            DeviceInfoCache = new DeviceInfoCache(this);
        }

        #region Properties

        /// <summary>
        /// The HomeSeer application (the same object as HS).
        /// </summary>
        public IHSApplication HsApplication
        {
            get { return HS; }
        }

        /// <summary>
        /// The devices read from HomeSeer.
        /// </summary>
        public DeviceInfoCache DeviceInfoCache { get; }

        public LogLevels LogLevel { get; set; }

        public bool IsLicensed { get; set; }

        /// <summary>
        /// True once InitIO has read the devices and InitializationStatus(FinishedDeviceRead) has
        /// returned.
        /// </summary>
        public bool IsInitialized
        {
            get { return isInitialized; }
        }

        /// <summary>
        /// True once ShutdownIO has started.
        /// </summary>
        public bool Shutdown
        {
            get { return shutdown; }
        }

        public string Name
        {
            get { return GetName(); }
        }

        public string PluginName
        {
            get { return Name; }
        }

        /// <summary>
        /// The plug-in name without spaces, used for file names and HTML ids.
        /// </summary>
        internal string SafeName
        {
            get { return (Name ?? String.Empty).Replace(" ", ""); }
        }

        #endregion

        #region Plug-in hooks

        /// <summary>
        /// Called while InitIO reads the devices; FinishedDeviceRead once DeviceInfoCache is complete.
        /// </summary>
        protected virtual void InitializationStatus(ReadDevicesStatusEnum readDevicesStatus, int deviceCount, int currentDeviceRef, string currentDeviceName)
        {
        }

        /// <summary>
        /// Called after a device was changed in HomeSeer; the cache already holds the new values.
        /// </summary>
        protected virtual void OnDeviceModified(int deviceRef, DeviceChange deviceChanges)
        {
            Utilities.WriteInfoLog(this, LogLevels.Debug, "Device {0} modified: {1}", deviceRef, deviceChanges);
        }

        /// <summary>
        /// Called after a device was deleted in HomeSeer; drops it from the cache.
        /// </summary>
        protected virtual void OnDeviceDeleted(int deviceRef)
        {
            DeviceInfoCache.Remove(deviceRef);
            Utilities.WriteInfoLog(this, LogLevels.Debug, "Device {0} deleted", deviceRef);
        }

        /// <summary>
        /// Called when HomeSeer goes away without calling ShutdownIO. The connector used here
        /// always calls ShutdownIO, so nothing in this library calls it.
        /// </summary>
        protected virtual void PluginExiting()
        {
        }

        /// <summary>
        /// How many of the plug-in's actions use the tag; other plug-ins ask through PluginFunction.
        /// </summary>
        public virtual int IsTagInUseByAction(string tag)
        {
            return 0;
        }

        #endregion

        #region IPlugInAPI

        public string InstanceFriendlyName()
        {
            return instanceName;
        }

        public virtual int AccessLevel()
        {
            return 1;
        }

        public virtual bool SupportsAddDevice()
        {
            return false;
        }

        public virtual bool SupportsConfigDevice()
        {
            return false;
        }

        public virtual bool SupportsConfigDeviceAll()
        {
            return false;
        }

        /// <summary>
        /// Registers for config-change events, reads the devices into DeviceInfoCache, reports
        /// FinishedDeviceRead and sets IsInitialized. Returns "" on success, else an error text.
        /// </summary>
        public virtual string InitIO(string port)
        {
            if (HS == null)
            {
                return "Not connected to HomeSeer";
            }

            if (!IsLicensed)
            {
                Utilities.WriteWarningLog(this, "{0} is not licensed", Name);
            }

            try
            {
                if (trackDeviceChanges && Callback != null)
                {
                    Callback.RegisterEventCB(Enums.HSEvent.CONFIG_CHANGE, Name, InstanceFriendlyName());
                }

                InitializationStatus(ReadDevicesStatusEnum.StartingDeviceRead, 0, 0, String.Empty);
                int count = DeviceInfoCache.ReadDevices(readDevices, readControls);
                Utilities.WriteInfoLog(this, LogLevels.Debug, "Read {0} devices", count);

                InitializationStatus(ReadDevicesStatusEnum.FinishedDeviceRead, count, 0, String.Empty);
                isInitialized = true;
                return String.Empty;
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "InitIO");
                return "InitIO failed: " + ex.Message;
            }
        }

        public virtual void ShutdownIO()
        {
            shutdown = true;
            Utilities.WriteInfoLog(this, LogLevels.Debug, "ShutdownIO");
        }

        /// <summary>
        /// CONFIG_CHANGE for a device: a delete becomes OnDeviceDeleted; any other change of a
        /// cached (or own) device is re-read and becomes OnDeviceModified with what changed.
        /// </summary>
        public void HSEvent(Enums.HSEvent eventType, object[] parms)
        {
            if (eventType != Enums.HSEvent.CONFIG_CHANGE || !trackDeviceChanges || parms == null || parms.Length < 5)
            {
                return;
            }

            try
            {
                int changeType = Convert.ToInt32(parms[1], CultureInfo.InvariantCulture);
                int deviceRef = Convert.ToInt32(parms[3], CultureInfo.InvariantCulture);
                int dac = Convert.ToInt32(parms[4], CultureInfo.InvariantCulture);

                // 0 is a device change; other types are events, scripts and so on.
                if (changeType != 0 || deviceRef <= 0)
                {
                    return;
                }

                if (dac == 2)
                {
                    OnDeviceDeleted(deviceRef);
                    return;
                }

                if (DeviceInfoCache.GetDeviceInfo(deviceRef) == null && !IsOwnDevice(deviceRef))
                {
                    return;
                }

                if (DeviceInfoCache.Refresh(deviceRef, out DeviceChange changes) != null)
                {
                    OnDeviceModified(deviceRef, changes);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "HSEvent");
            }
        }

        public virtual string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            return String.Empty;
        }

        public virtual string PostBackProc(string page, string data, string user, int userRights)
        {
            return String.Empty;
        }

        public virtual string ConfigDevice(int @ref, string user, int userRights, bool newDevice)
        {
            return String.Empty;
        }

        public virtual Enums.ConfigDevicePostReturn ConfigDevicePost(int @ref, string data, string user, int userRights)
        {
            return Enums.ConfigDevicePostReturn.DoneAndCancel;
        }

        public virtual void SetIOMulti(List<CAPI.CAPIControl> colSend)
        {
        }

        public virtual int ActionCount()
        {
            return 0;
        }

        public virtual string get_ActionName(int actionNumber)
        {
            return String.Empty;
        }

        public virtual bool ActionReferencesDevice(IPlugInAPI.strTrigActInfo actionInfo, int deviceId)
        {
            return false;
        }

        public virtual bool ActionConfigured(IPlugInAPI.strTrigActInfo actionInfo)
        {
            return false;
        }

        public virtual string ActionBuildUI(string uniqueControlId, IPlugInAPI.strTrigActInfo actionInfo)
        {
            return String.Empty;
        }

        public virtual string ActionFormatUI(IPlugInAPI.strTrigActInfo actInfo)
        {
            return String.Empty;
        }

        public virtual IPlugInAPI.strMultiReturn ActionProcessPostUI(NameValueCollection postData, IPlugInAPI.strTrigActInfo trigInfoIN)
        {
            return new IPlugInAPI.strMultiReturn { TrigActInfo = trigInfoIN, DataOut = trigInfoIN.DataIn };
        }

        public virtual bool HandleAction(IPlugInAPI.strTrigActInfo actInfo)
        {
            return false;
        }

        /// <summary>
        /// Calls the plug-in's public instance method named procName with parms. Text arguments
        /// are converted to the parameter types (bool, numbers and enums parsed; string lists
        /// split on ','). Returns the method's result, or null when no method fits.
        /// </summary>
        public object PluginFunction(string procName, object[] parms)
        {
            if (String.IsNullOrEmpty(procName))
            {
                return null;
            }
            parms = parms ?? new object[0];

            IEnumerable<MethodInfo> methods = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == procName && !m.IsSpecialName && !m.IsGenericMethodDefinition
                    && m.DeclaringType != typeof(object) && m.GetParameters().Length == parms.Length);

            foreach (MethodInfo method in methods)
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parms.Length];
                bool fits = true;
                for (int i = 0; i < parms.Length && fits; i++)
                {
                    fits = TryConvertArgument(parms[i], parameters[i].ParameterType, out args[i]);
                }
                if (!fits)
                {
                    continue;
                }

                try
                {
                    return method.Invoke(this, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }

            Utilities.WriteWarningLog(this, "PluginFunction: no method {0} taking {1} argument(s)", procName, parms.Length);
            return null;
        }

        #endregion

        #region Helpers for the plug-in

        /// <summary>
        /// The plug-in's INI file name (relative; HomeSeer keeps it under Config).
        /// </summary>
        public string IniFileName()
        {
            return SafeName + ".ini";
        }

        /// <summary>
        /// A second INI file for the plug-in's data, beside IniFileName().
        /// </summary>
        public string DataFileName()
        {
            return SafeName + "_data.ini";
        }

        /// <summary>
        /// Registers a page of the plug-in with HomeSeer. Returns "" or HomeSeer's error text.
        /// </summary>
        public string RegisterWebPage(string pageName, string linkText, string pageTitle, bool isConfigLink)
        {
            string result = HS.RegisterPage(pageName, Name, InstanceFriendlyName());
            if (!String.IsNullOrEmpty(result))
            {
                Utilities.WriteWarningLog(this, "RegisterWebPage {0}: {1}", pageName, result);
            }
            return result ?? String.Empty;
        }

        public void SetDeviceValue(int deviceRef, double value, bool trigger)
        {
            HS.SetDeviceValueByRef(deviceRef, value, trigger);
        }

        public virtual void SetDeviceString(int deviceRef, string st, bool reset)
        {
            HS.SetDeviceString(deviceRef, st, reset);
        }

        /// <summary>
        /// An HTML id unique to this plug-in, e.g. "RendarenTuya_tabs" for "tabs".
        /// </summary>
        public string HtmlId(string id)
        {
            return SafeName + "_" + id;
        }

        /// <summary>
        /// The page name with the device reference as query, e.g. "deviceutility?ref=12".
        /// </summary>
        public string PageNameWithConfigAttributes(string pageName, int deviceRef)
        {
            return pageName + "?ref=" + deviceRef.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A plain button; with submitForm it submits the form, posting name=label.
        /// </summary>
        public string FormButton(string pageName, string name, string label, bool submitForm)
        {
            return Web_UI_Util.FormButton(pageName, name, label, submitForm, "", "", "", true, "", true);
        }

        #endregion

        private bool IsOwnDevice(int deviceRef)
        {
            if (readDevices == ReadDevicesEnum.AllDevices)
            {
                return true;
            }
            Scheduler.Classes.DeviceClass device = HS.GetDeviceByRef(deviceRef);
            return device != null && String.Equals(device.get_Interface(HS), Name, StringComparison.Ordinal);
        }

        private static bool TryConvertArgument(object value, Type type, out object result)
        {
            result = null;
            Type underlying = Nullable.GetUnderlyingType(type);
            if (value == null)
            {
                return !type.IsValueType || underlying != null;
            }
            if (type.IsInstanceOfType(value))
            {
                result = value;
                return true;
            }

            Type target = underlying ?? type;
            try
            {
                if (value is string text)
                {
                    if (target == typeof(bool))
                    {
                        result = Boolean.Parse(text.Trim());
                        return true;
                    }
                    if (target.IsEnum)
                    {
                        result = Enum.Parse(target, text.Trim(), true);
                        return true;
                    }
                    Type elementType = GetListElementType(target);
                    if (elementType != null)
                    {
                        return TryConvertList(text, target, elementType, out result);
                    }
                }
                if (value is IConvertible && (target.IsPrimitive || target == typeof(decimal) || target == typeof(string)))
                {
                    result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidCastException)
            {
            }
            return false;
        }

        /// <summary>
        /// The element type when the type is an array, or an interface/list/set a List or HashSet
        /// of that element can be given as; otherwise null.
        /// </summary>
        private static Type GetListElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            if (!type.IsGenericType || type.GetGenericArguments().Length != 1)
            {
                return null;
            }
            Type element = type.GetGenericArguments()[0];
            if (type.IsAssignableFrom(typeof(List<>).MakeGenericType(element)) || type.IsAssignableFrom(typeof(HashSet<>).MakeGenericType(element)))
            {
                return element;
            }
            return null;
        }

        private static bool TryConvertList(string text, Type target, Type elementType, out object result)
        {
            result = null;
            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (string part in text.Split(','))
            {
                string item = part.Trim();
                if (item.Length == 0)
                {
                    continue;
                }
                if (!TryConvertArgument(item, elementType, out object converted))
                {
                    return false;
                }
                list.Add(converted);
            }

            if (target.IsArray)
            {
                Array array = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(array, 0);
                result = array;
            }
            else if (target.IsInstanceOfType(list))
            {
                result = list;
            }
            else
            {
                result = Activator.CreateInstance(typeof(HashSet<>).MakeGenericType(elementType), list);
            }
            return true;
        }
    }
}
