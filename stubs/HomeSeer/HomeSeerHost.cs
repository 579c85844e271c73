// Stand-in for HomeSeer HS3: the Hspi part (the plug-in's connection base and Connector) and the
// host side of a running HomeSeer: it loads the plug-in into the in-memory HomeSeerApplication and
// turns typed commands into the calls HomeSeer itself would make. No server is contacted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using HomeSeerAPI;
using Scheduler.Classes;

namespace Hspi
{
    /// <summary>
    /// What a plug-in gets from the connector: the HomeSeer application and its callback.
    /// </summary>
    public abstract class HspiBase
    {
        public IHSApplication HS { get; private set; }

        public IAppCallbackAPI Callback { get; private set; }

        public void Connect(IHSApplication hs, IAppCallbackAPI callback)
        {
            HS = hs;
            Callback = callback;
        }

        protected abstract string GetName();

        protected abstract bool GetHscomPort();
    }

    /// <summary>
    /// Runs the plug-in the way Program.Main starts it: one host in the working folder, commands
    /// from standard input.
    /// </summary>
    public static class Connector
    {
        public static void Connect<T>(string[] args) where T : HspiBase, IPlugInAPI, new()
        {
            // Arguments such as server=... name a HomeSeer server; none is contacted here.
            var host = new HomeSeerHost(Environment.CurrentDirectory);
            string result;
            try
            {
                result = host.Load(new T());
            }
            catch (Exception ex)
            {
                Console.WriteLine(HomeSeerHost.Describe(ex));
                return;
            }
            if (!string.IsNullOrEmpty(result))
            {
                Console.WriteLine(result);
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string output = host.Execute(line);
                if (!string.IsNullOrEmpty(output))
                {
                    Console.WriteLine(output);
                }
                if (host.ShutDown)
                {
                    return;
                }
            }
            host.Shutdown();
        }
    }

    /// <summary>
    /// The stand-in HomeSeer host for one folder: its application (devices, settings) and the
    /// loaded plug-in.
    /// </summary>
    public class HomeSeerHost
    {
        private IPlugInAPI plugin;
        private readonly Dictionary<(int, int), byte[]> actionData = new Dictionary<(int, int), byte[]>();
        private (int TANumber, int UID)? currentAction;

        /// <summary>
        /// Creates the in-memory HomeSeer for the folder: INI files under folder/Config/, devices
        /// from folder/Data/devices.json.
        /// </summary>
        public HomeSeerHost(string folder)
        {
            Application = new HomeSeerApplication(folder);
        }

        public HomeSeerApplication Application { get; }

        /// <summary>
        /// True once ShutdownIO has been called (by Shutdown or "quit").
        /// </summary>
        public bool ShutDown { get; private set; }

        /// <summary>
        /// Connects the plug-in (it must also be an IPlugInAPI) and calls InitIO; returns its
        /// answer ("" = started).
        /// </summary>
        public string Load(HspiBase plugin)
        {
            IPlugInAPI api = plugin as IPlugInAPI;
            if (api == null)
            {
                throw new ArgumentException("The plug-in does not implement IPlugInAPI", nameof(plugin));
            }
            this.plugin = api;
            lock (Application.Plugins)
            {
                Application.Plugins.Add(api);
            }
            plugin.Connect(Application, Application);
            // InitIO always gets an empty port string here, and GetHscomPort is never asked;
            // HomeSeer passes the COM port chosen for the plug-in when it reports that it uses
            // one.
            return api.InitIO("");
        }

        /// <summary>
        /// Calls the plug-in's ShutdownIO (once) and saves the devices, as HomeSeer does when it
        /// stops.
        /// </summary>
        public void Shutdown()
        {
            if (ShutDown)
            {
                return;
            }
            ShutDown = true;
            try
            {
                plugin?.ShutdownIO();
            }
            finally
            {
                lock (Application.Plugins)
                {
                    Application.Plugins.Remove(plugin);
                }
                Application.SaveEventsDevices();
            }
        }

        /// <summary>
        /// Runs one typed command and returns what it prints. An exception from the plug-in is
        /// returned as its type and message.
        /// </summary>
        public string Execute(string commandLine)
        {
            string line = (commandLine ?? "").Trim();
            if (line.Length == 0)
            {
                return "";
            }
            string command = FirstWord(line, out string rest);
            try
            {
                switch (command.ToLowerInvariant())
                {
                    case "devices":
                        return ListDevices();
                    case "page":
                        return Page(rest);
                    case "post":
                        return Post(rest);
                    case "config":
                        return plugin.ConfigDevice(ParseRef(rest), "admin", 2, false);
                    case "configpost":
                        {
                            int dvRef = ParseRef(FirstWord(rest, out string data));
                            return plugin.ConfigDevicePost(dvRef, data, "admin", 2).ToString();
                        }
                    case "control":
                        return Control(rest);
                    case "controltext":
                        return ControlText(rest);
                    case "rename":
                        return Rename(rest);
                    case "move":
                        return Move(rest);
                    case "delete":
                        {
                            int dvRef = ParseRef(rest);
                            return Application.DeleteDevice(dvRef) ? "Deleted device " + dvRef : "No device " + dvRef;
                        }
                    case "action":
                        return Action(rest);
                    case "format":
                    case "configured":
                    case "run":
                    case "refs":
                        return ActionStep(line);
                    case "function":
                        return Function(rest);
                    case "quit":
                        Shutdown();
                        return "";
                    default:
                        return "Unknown command: " + command + ". Commands: devices, page NAME [QUERY], post NAME DATA, config REF, configpost REF DATA, " +
                            "control REF VALUE, controltext REF TEXT, rename REF NAME, move REF LOC1 LOC2 (\"quotes\" for spaces), delete REF, " +
                            "action TANUM UID [ui|post DATA|format|configured|run|refs REF], post DATA, format, configured, run, refs REF, function NAME ARGS, quit";
                }
            }
            catch (Exception ex)
            {
                return Describe(ex);
            }
        }

        internal static string Describe(Exception ex)
        {
            if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            return ex.GetType().FullName + ": " + ex.Message;
        }

        /// <summary>
        /// The first word of the text (with quotes allowed: a "quoted text" is one word) and the
        /// rest after it.
        /// </summary>
        private static string FirstWord(string text, out string rest, bool allowQuotes = false)
        {
            text = (text ?? "").Trim();
            if (allowQuotes && text.StartsWith("\"", StringComparison.Ordinal))
            {
                int close = text.IndexOf('"', 1);
                if (close > 0)
                {
                    rest = text.Substring(close + 1).Trim();
                    return text.Substring(0, close + 1);
                }
            }
            int space = text.IndexOfAny(new[] { ' ', '\t' });
            if (space < 0)
            {
                rest = "";
                return text;
            }
            rest = text.Substring(space + 1).Trim();
            return text.Substring(0, space);
        }

        private static string Unquote(string text)
        {
            if (text.Length >= 2 && text.StartsWith("\"", StringComparison.Ordinal) && text.EndsWith("\"", StringComparison.Ordinal))
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }

        private static int ParseRef(string text)
        {
            if (!int.TryParse(FirstWord(text, out _), NumberStyles.Integer, CultureInfo.InvariantCulture, out int dvRef))
            {
                throw new ArgumentException("A device ref (a number) is needed, got '" + text + "'");
            }
            return dvRef;
        }

        private DeviceClass Device(int dvRef)
        {
            DeviceClass device = Application.GetDeviceByRef(dvRef);
            if (device == null)
            {
                throw new ArgumentException("No device " + dvRef);
            }
            return device;
        }

        private string ListDevices()
        {
            var text = new StringBuilder();
            text.Append("ref | name | location | location2 | address | value | string");
            var enumerator = Application.GetDeviceEnumerator();
            while (!enumerator.Finished)
            {
                DeviceClass d = enumerator.GetNext();
                text.Append('\n');
                text.Append(d.Ref + " | " + d.Name + " | " + d.Location + " | " + d.Location2 + " | " + d.Address + " | " +
                    d.Value.ToString(CultureInfo.InvariantCulture) + " | " + d.StringValue);
            }
            return text.ToString();
        }

        private string Page(string rest)
        {
            string name = Unquote(FirstWord(rest, out string query, true));
            bool registered;
            lock (Application.Pages)
            {
                registered = Application.Pages.ContainsKey(name);
            }
            if (!registered)
            {
                return "Page '" + name + "' is not registered";
            }
            return plugin.GetPagePlugin(name, "admin", 2, query);
        }

        private string Post(string rest)
        {
            string name = Unquote(FirstWord(rest, out string data, true));
            // A bare "post DATA" (one token) posts to the last selected action.
            if (data.Length == 0)
            {
                return ActionStep("post " + name);
            }
            return plugin.PostBackProc(name, data, "admin", 2);
        }

        /// <summary>
        /// The device's control for the value (or the range holding it), sent with that value.
        /// </summary>
        private string Control(string rest)
        {
            int dvRef = ParseRef(FirstWord(rest, out string valueText));
            Device(dvRef);
            if (!double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return "A number is needed, got '" + valueText + "'";
            }
            CAPI.CAPIControl[] controls = Application.CAPIGetControl(dvRef);
            CAPI.CAPIControl found = controls.FirstOrDefault(c => c.SingleRangeEntry && c.ControlValue == value)
                ?? controls.FirstOrDefault(c => !c.SingleRangeEntry && c.RangeStart <= value && value <= c.RangeEnd);
            if (found == null)
            {
                return "Device " + dvRef + " has no control for value " + valueText;
            }
            CAPI.CAPIControl control = found.Copy();
            control.ControlValue = value;
            bool routed = Application.SendControls(new[] { control });
            return routed ? "Sent " + control.ControlType + " '" + control.Label + "' value " + valueText + " to device " + dvRef
                : "No plug-in owns device " + dvRef;
        }

        /// <summary>
        /// The device's text box control (else its first control), sent with the text.
        /// </summary>
        private string ControlText(string rest)
        {
            int dvRef = ParseRef(FirstWord(rest, out string text));
            Device(dvRef);
            CAPI.CAPIControl[] controls = Application.CAPIGetControl(dvRef);
            CAPI.CAPIControl found = controls.FirstOrDefault(c => c.ControlType == Enums.CAPIControlType.TextBox_String || c.ControlType == Enums.CAPIControlType.TextBox_Number)
                ?? controls.FirstOrDefault();
            if (found == null)
            {
                return "Device " + dvRef + " has no control";
            }
            CAPI.CAPIControl control = found.Copy();
            control.ControlString = text;
            bool routed = Application.SendControls(new[] { control });
            return routed ? "Sent " + control.ControlType + " text '" + text + "' to device " + dvRef
                : "No plug-in owns device " + dvRef;
        }

        private string Rename(string rest)
        {
            int dvRef = ParseRef(FirstWord(rest, out string name));
            Device(dvRef).Name = name;
            Application.RaiseConfigChange(dvRef, 0);
            return "Renamed device " + dvRef + " to '" + name + "'";
        }

        private string Move(string rest)
        {
            int dvRef = ParseRef(FirstWord(rest, out string locations));
            string location1 = Unquote(FirstWord(locations, out string location2, true));
            location2 = Unquote(location2);
            DeviceClass device = Device(dvRef);
            device.Location = location1;
            device.Location2 = location2;
            Application.RaiseConfigChange(dvRef, 0);
            return "Moved device " + dvRef + " to '" + location1 + "' / '" + location2 + "'";
        }

        /// <summary>
        /// action TANUM UID [ui|post DATA|format|configured|run|refs REF]: selects the action
        /// (TANUM, UID), then runs the step (ui by default).
        /// </summary>
        private string Action(string rest)
        {
            string taText = FirstWord(rest, out string afterTa);
            string uidText = FirstWord(afterTa, out string step);
            if (!int.TryParse(taText, out int taNumber) || !int.TryParse(uidText, out int uid))
            {
                return "Usage: action TANUM UID [ui|post DATA|format|configured|run|refs REF]";
            }
            currentAction = (taNumber, uid);
            return ActionStep(step.Length == 0 ? "ui" : step);
        }

        private IPlugInAPI.strTrigActInfo ActionInfo()
        {
            var key = currentAction.Value;
            byte[] dataIn;
            lock (actionData)
            {
                actionData.TryGetValue((key.TANumber, key.UID), out dataIn);
            }
            // evRef is filled with the action's UID and SubTANumber is fixed at 0, so a plug-in
            // sees no separate event reference; in HomeSeer, evRef is the reference of the event
            // that holds the action.
            return new IPlugInAPI.strTrigActInfo
            {
                evRef = key.UID,
                UID = key.UID,
                TANumber = key.TANumber,
                SubTANumber = 0,
                DataIn = dataIn,
            };
        }

        /// <summary>
        /// The uniqueControlId handed to ActionBuildUI: "_" + UID + "_" + TANUM.
        /// </summary>
        private string UniqueControlId()
        {
            return "_" + currentAction.Value.UID + "_" + currentAction.Value.TANumber;
        }

        private string ActionStep(string stepLine)
        {
            if (currentAction == null)
            {
                return "No action selected; use: action TANUM UID";
            }
            string step = FirstWord(stepLine, out string argument);
            IPlugInAPI.strTrigActInfo info = ActionInfo();
            switch (step.ToLowerInvariant())
            {
                case "ui":
                    return plugin.ActionBuildUI(UniqueControlId(), info);
                case "post":
                    {
                        var postData = HttpUtility.ParseQueryString(argument);
                        IPlugInAPI.strMultiReturn result = plugin.ActionProcessPostUI(postData, info);
                        lock (actionData)
                        {
                            actionData[(info.TANumber, info.UID)] = result.DataOut;
                        }
                        return "Action " + info.TANumber + " uid " + info.UID + ": kept " + (result.DataOut?.Length ?? 0) + " bytes" +
                            (string.IsNullOrEmpty(result.sResult) ? "" : "; result: " + result.sResult);
                    }
                case "format":
                    return plugin.ActionFormatUI(info);
                case "configured":
                    return plugin.ActionConfigured(info).ToString();
                case "run":
                    return plugin.HandleAction(info).ToString();
                case "refs":
                    return plugin.ActionReferencesDevice(info, ParseRef(argument)).ToString();
                default:
                    return "Unknown action step: " + step + " (ui, post DATA, format, configured, run, refs REF)";
            }
        }

        private string Function(string rest)
        {
            string name = FirstWord(rest, out string argText);
            object[] args = argText.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Cast<object>().ToArray();
            return Readable(plugin.PluginFunction(name, args));
        }

        /// <summary>
        /// A value as text, with collections expanded: e.g. "1, [12, 15]".
        /// </summary>
        private static string Readable(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string s:
                    return s;
                case IDictionary dictionary:
                    return "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(k => Readable(k) + ": " + Readable(dictionary[k]))) + "}";
                case IEnumerable items:
                    return string.Join(", ", items.Cast<object>().Select(i => i is IEnumerable && !(i is string) ? "[" + Readable(i) + "]" : Readable(i)));
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
