// Stand-in for HomeSeer HS3: the HomeSeerAPI part of the plug-in SDK (the host interface, the
// plug-in interface, the enums, value/graphic pairs, controls, energy and device type data).
// Written from what the plug-in and HomeSeerShared call; not HomeSeer's own code.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace HomeSeerAPI
{
    /// <summary>
    /// What HomeSeer offers a plug-in. HomeSeerApplication (namespace Hspi) implements it.
    /// </summary>
    public interface IHSApplication
    {
        bool CAPIControlsHandler(CAPI.CAPIControl[] controls);
        CAPI.CAPIControl[] CAPIGetControl(int dvRef);
        void ClearINISection(string section, string fileName);
        string DecryptString(string text, string password, string keyModifier);
        string EncryptString(string text, string password);
        bool DeleteDevice(int dvRef);
        int DeviceExistsAddressFull(string address, bool caseSensitive);
        string DeviceString(int dvRef);
        int DeviceValue(int dvRef);
        double DeviceValueEx(int dvRef);
        bool DeviceVSP_AddPair(int dvRef, VSVGPairs.VSPair pair);
        bool DeviceVGP_AddPair(int dvRef, VSVGPairs.VGPair pair);
        bool DeviceVSP_ChangePair(int dvRef, VSVGPairs.VSPair pair, ePairStatusControl type);
        void DeviceVSP_ClearAll(int dvRef, bool trueConfirm);
        void DeviceVGP_ClearAll(int dvRef, bool trueConfirm);
        bool Energy_AddDataArray(int dvRef, EnergyAPIModule.EnergyData[] data);
        void Energy_SetEnergyDevice(int dvRef, EnergyAPIModule.enumEnergyDevice device);
        string GetAppPath();
        Scheduler.Classes.DeviceClass GetDeviceByRef(int dvRef);
        Scheduler.Classes.clsDeviceEnumeration GetDeviceEnumerator();
        string[] GetINISectionEx(string section, string fileName);
        string GetINISetting(string section, string key, string defaultValue, string fileName);
        void SaveINISetting(string section, string key, string value, string fileName);
        string GetURL(string host, string page, bool stripTags, int port, bool https);
        int NewDeviceRef(string name);
        object PluginFunction(string pluginName, string pluginInstance, string procName, object[] parms);
        string RegisterPage(string pageName, string pluginName, string pluginInstance);
        void SaveEventsDevices();
        void SendEmail(string to, string from, string cc, string bcc, string subject, string body, string attach);
        int SetDeviceValueByRef(int dvRef, double value, bool trigger);
        void SetDeviceString(int dvRef, string st, bool reset);
        void WriteLog(string type, string message);
    }

    /// <summary>
    /// The callback object HomeSeer hands a plug-in, used to ask for events.
    /// </summary>
    public interface IAppCallbackAPI
    {
        void RegisterEventCB(Enums.HSEvent evType, string pluginName, string pluginInstance);
    }

    /// <summary>
    /// What HomeSeer calls on a plug-in.
    /// </summary>
    public interface IPlugInAPI
    {
        public struct strTrigActInfo
        {
            public int evRef;
            public int UID;
            public int TANumber;
            public int SubTANumber;
            public byte[] DataIn;
        }

        public struct strMultiReturn
        {
            public strTrigActInfo TrigActInfo;
            public byte[] DataOut;
            public string sResult;
        }

        string Name { get; }
        string InstanceFriendlyName();
        int AccessLevel();
        bool SupportsAddDevice();
        bool SupportsConfigDevice();
        bool SupportsConfigDeviceAll();
        string InitIO(string port);
        void ShutdownIO();
        void HSEvent(Enums.HSEvent eventType, object[] parms);
        string GetPagePlugin(string page, string user, int userRights, string queryString);
        string PostBackProc(string page, string data, string user, int userRights);
        string ConfigDevice(int @ref, string user, int userRights, bool newDevice);
        Enums.ConfigDevicePostReturn ConfigDevicePost(int @ref, string data, string user, int userRights);
        void SetIOMulti(List<CAPI.CAPIControl> colSend);
        int ActionCount();
        string get_ActionName(int actionNumber);
        bool ActionReferencesDevice(strTrigActInfo actInfo, int dvRef);
        bool ActionConfigured(strTrigActInfo actInfo);
        string ActionBuildUI(string uniqueControlId, strTrigActInfo actInfo);
        string ActionFormatUI(strTrigActInfo actInfo);
        strMultiReturn ActionProcessPostUI(NameValueCollection postData, strTrigActInfo actInfo);
        bool HandleAction(strTrigActInfo actInfo);
        object PluginFunction(string procName, object[] parms);
    }

    public static class Enums
    {
        public enum CAPIControlType
        {
            Not_Specified = 1,
            Values = 2,
            Single_Text_from_List = 3,
            List_Text_from_List = 4,
            Button = 5,
            ValuesRange = 6,
            ValuesRangeSlider = 7,
            TextList = 8,
            TextBox_Number = 9,
            TextBox_String = 10,
            Radio_Option = 11,
            Button_Script = 12,
            Color_Picker = 13,
        }

        [Flags]
        public enum dvMISC
        {
            /// <summary>
            /// Only four flags are defined in this stub, while HomeSeer's dvMISC has more.
            /// </summary>
            NO_LOG = 8,
            SHOW_VALUES = 256,
            AUTO_VOICE_COMMAND = 0x4000,
            SET_DOES_NOT_CHANGE_LAST_CHANGE = 0x20000,
        }

        public enum eRelationship
        {
            Not_Set = 0,
            Indeterminate = 1,
            Parent_Root = 2,
            Standalone = 3,
            Child = 4,
        }

        public enum ConfigDevicePostReturn
        {
            DoneAndSave = 1,
            DoneAndCancel = 2,
            DoneAndCancelAndStay = 3,
            CallbackOnce = 4,
        }

        public enum HSEvent
        {
            /// <summary>
            /// Only CONFIG_CHANGE is defined in this stub, while HomeSeer's HSEvent also has other
            /// event types, such as VALUE_CHANGE.
            /// </summary>
            CONFIG_CHANGE = 0x80,
        }

        /// <summary>
        /// Where a control is drawn on the device's row (VSPair.Render_Location).
        /// </summary>
        public class CAPIControlLocation
        {
            public int Row;
            public int Column;
            public int ColumnSpan;
        }
    }

    public enum ePairStatusControl
    {
        Status = 1,
        Control = 2,
        Both = 3,
    }

    public enum ePairControlUse
    {
        Not_Specified = 0,
        _On = 1,
        _Off = 2,
        _Dim = 3,
        _On_Alternate = 4,
        _Play = 5,
        _Pause = 6,
        _Stop = 7,
        _Forward = 8,
        _Rewind = 9,
        _Repeat = 10,
        _Shuffle = 11,
        _HeatSetPoint = 12,
        _CoolSetPoint = 13,
        _ThermModeOff = 14,
        _ThermModeHeat = 15,
        _ThermModeCool = 16,
        _ThermModeAuto = 17,
        _DoorLock = 18,
        _DoorUnLock = 19,
        _ThermFanAuto = 20,
        _ThermFanOn = 21,
        _ColorControl = 22,
    }

    public static class VSVGPairs
    {
        public enum VSVGPairType
        {
            SingleValue = 1,
            Range = 2,
        }

        /// <summary>
        /// A value-status pair: the text shown for a value (or range), and, when it is a control,
        /// how it is drawn.
        /// </summary>
        public class VSPair
        {
            private readonly ePairStatusControl controlStatus;
            internal List<string> StringList = new List<string>();

            public VSVGPairType PairType;
            public double Value;
            public string Status = "";
            public ePairControlUse ControlUse;
            public Enums.CAPIControlType Render = Enums.CAPIControlType.Not_Specified;
            public Enums.CAPIControlLocation Render_Location = new Enums.CAPIControlLocation();
            public bool IncludeValues;
            public double RangeStart;
            public double RangeEnd;
            public string RangeStatusPrefix = "";
            public string RangeStatusSuffix = "";
            public int RangeStatusDecimals;
            public double RangeStatusDivisor;

            public VSPair(ePairStatusControl controlStatus)
            {
                this.controlStatus = controlStatus;
            }

            public ePairStatusControl ControlStatus
            {
                get { return controlStatus; }
            }

            /// <summary>
            /// Adds one entry to the pair's text list.
            /// </summary>
            public string StringListAdd
            {
                set { StringList.Add(value); }
            }
        }

        /// <summary>
        /// A value-graphic pair: the image shown for a value (or range).
        /// </summary>
        public class VGPair
        {
            public VSVGPairType PairType;
            public double Set_Value;
            public string Graphic = "";
            public double RangeStart;
            public double RangeEnd;
        }
    }

    public static class CAPI
    {
        /// <summary>
        /// One control of a device, as HomeSeer hands it to the owning plug-in's SetIOMulti.
        /// </summary>
        public class CAPIControl
        {
            public int Ref;
            public double ControlValue;
            public string ControlString = "";
            public Enums.CAPIControlType ControlType;
            public ePairControlUse ControlUse;
            public bool SingleRangeEntry;
            public string Label = "";
            public double RangeStart;
            public double RangeEnd;

            internal CAPIControl Copy()
            {
                return (CAPIControl)MemberwiseClone();
            }
        }
    }

    public static class EnergyAPIModule
    {
        public enum enumEnergyDirection
        {
            Consumed = 0,
            Produced = 1,
        }

        public enum enumEnergyDevice
        {
            Power = 0,
            Generic_meter = 1,
        }

        /// <summary>
        /// One energy reading of a device over a period.
        /// </summary>
        public class EnergyData
        {
            public int dvRef;
            public enumEnergyDevice Device;
            public DateTime Amount_Start;
            public DateTime Amount_End;
            public double Amount;
            public enumEnergyDirection Direction;

            public EnergyData(enumEnergyDirection direction)
            {
                Direction = direction;
            }
        }
    }
}

namespace HomeSeerAPI.DeviceTypeInfo_m
{
    /// <summary>
    /// Which API a device belongs to and its type within it.
    /// </summary>
    public class DeviceTypeInfo
    {
        /// <summary>
        /// Only No_API and Plug_In are defined in this stub, while HomeSeer's eDeviceAPI has more
        /// device APIs.
        /// </summary>
        public enum eDeviceAPI
        {
            No_API = 0,
            Plug_In = 4,
        }

        public eDeviceAPI Device_API;
        public int Device_Type;
    }
}

namespace HomeSeerAPI.Marshalling
{
    /// <summary>
    /// The plug-in imports this namespace but uses nothing from it; this type only makes the
    /// namespace exist.
    /// </summary>
    public static class MarshallingPlaceholder
    {
    }
}
