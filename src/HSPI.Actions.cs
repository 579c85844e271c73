/*
 * Implements the plugin's event actions and the device configuration post. The actions are an RGB
 * flash sequence and adding to, removing from or clearing a device schedule, and the code names
 * them, builds their settings HTML, reads posted forms back into settings, describes them as text
 * and runs them. Each settings object comes from GetActionData and is cast by action number, so
 * the form, text and run paths all read the same data. ActionBuildUI gives each control an id
 * ending in uniqueControlId, and ActionProcessPostUI finds those controls by partial key, updates
 * the object and returns it serialized as DataOut. InitializeActions creates actionsByTag,
 * tagsApiCache and mSelCache, which the later calls read, so it has to run before them.
 * HandleAction turns the chosen devices and tags into device references, builds at most one
 * control per device and sends the whole batch in one call.
 */
using HomeSeerAPI;
using HomeSeerShared;
using static Scheduler.clsJQuery;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;

namespace HSPI_RendarenTuya
{
    public partial class HSPI : HomeSeerSharedPluginBase
    {
        /// <summary>
        /// Handles a post from a device's configuration page. It stores the chosen tab, then
        /// returns DoneAndCancel if the linked Tuya device is not found and DoneAndSave for the
        /// Done button. Any other post, including the Send button, returns CallbackOnce.
        /// </summary>
        public override HomeSeerAPI.Enums.ConfigDevicePostReturn ConfigDevicePost(int @ref, string data, string user, int userRights)
        {
            // The posted data arrives as a query string, so it is parsed into name/value pairs
            // before any control is looked up.
            var nvc = HttpUtility.ParseQueryString(data);
            var deviceInfo = DeviceInfoCache.GetDeviceInfo(@ref);

            // The tab value is stored as a volatile setting only when the device info exists and a
            // non-empty tab value was posted.
            var tabsStr = Web_UI_Util.GetWebDataString(nvc, HtmlId("tabs"), null);
            if (deviceInfo != null && !String.IsNullOrEmpty(tabsStr)) {
                deviceInfo.VolatileSettingPut(HtmlId("tabs"), tabsStr);
            }

            var tuyaDeviceDesc = pluginData.DeviceMappings.GetTuyaDevice(@ref);
            TuyaDevice tuyaDevice = GetTuyaDeviceById(tuyaDeviceDesc.tuyaDeviceId);
            // An unknown Tuya device ends the page without saving, so neither Done nor Send is
            // processed.
            if (tuyaDevice == null)
            {
                return (Enums.ConfigDevicePostReturn.DoneAndCancel);
            }

            if (Web_UI_Util.IsButtonSubmitting(nvc, HtmlId("Done")))
            {
                Console.WriteLine("Done request");
                return (Enums.ConfigDevicePostReturn.DoneAndSave);
            }

            if (Web_UI_Util.IsButtonSubmitting(nvc, HtmlId("Send")))
            {
                string email = String.Empty;
                bool useGmail;
                // The Gmail user from the INI settings is used only when gEmailUseGmail parses as
                // a boolean and is true. A missing or unparsable setting leaves the address empty.
                if (bool.TryParse(HsApplication.GetINISetting("Settings", "gEmailUseGmail", "", ""), out useGmail))
                {
                    if (useGmail)
                    {
                        email = HsApplication.GetINISetting("Settings", "gGmailUser", "", "");
                    }
                }
                if (String.IsNullOrWhiteSpace(email))
                {
                    // As a fallback, the account id is split at its first dash into at most two
                    // parts, and the second part becomes the address. For example "x-a-b" gives
                    // "a-b", and an id with no dash leaves the address empty.
                    var parts = tuyaDevice.TuyaDevices.TuyaClient.AccountId.Split(new char[] { '-' }, 2);
                    if (parts.Length == 2)
                    {
                        email = parts[1];
                    }
                }
                // This GetURL request is made on every Send, whether or not an address was found.
                HS.GetURL("downloads.vendor.example", "/HomeSeer/RendarenTuya/Schema/NUMBER", false, 80, false);
                // SendEmail runs only when an address is known. The subject carries the product id
                // and the body is the HTML that SchemaToHtml returns for the device.
                if (!String.IsNullOrWhiteSpace(email)) {

                    HS.SendEmail("schema@vendor.example", email, String.Empty, String.Empty, "Tuya Schema for Product ID "+tuyaDevice.ProductId,
                                    SchemaToHtml(tuyaDevice, 0), String.Empty);
                }
            }

            return (Enums.ConfigDevicePostReturn.CallbackOnce);
        }

        /// <summary>
        /// Creates the tag-to-actions index and the two caches. Tag lookups are cached for one hour
        /// five minutes, and the multi-select cache uses the default entry count and timeout
        /// constants.
        /// </summary>
        public void InitializeActions()
        {
            actionsByTag = new Dictionary<string, ISet<IPlugInAPI.strTrigActInfo>>();
            tagsApiCache = new HomeSeerShared.ApiCaches.TagsApiCache(new TimeSpan(1, 5, 0));
            mSelCache = new ObjectCache<jqMultiSelect>(HTML_CACHE_DEFAULT_ENTRY_COUNT, HTML_CACHE_DEFAULT_TIMEOUT_SECONDS);
        }

        /// <summary>
        /// Returns how many actions are recorded under the tag in actionsByTag. An unknown tag, or
        /// one whose set is null, gives 0.
        /// </summary>
        public override int IsTagInUseByAction(string tag)
        {
            ISet<IPlugInAPI.strTrigActInfo> actions = null;
            if (actionsByTag.TryGetValue(tag, out actions) && actions != null)
            {
                return actions.Count;
            }
            return 0;
        }

        #region Action Management

        /// <summary>
        /// This count also sets the range that ValidActionIndexes accepts, 1 to ACTION_COUNT
        /// inclusive.
        /// </summary>
        public override int ActionCount()
        {
            return ActionConfigurationData.ACTION_COUNT;
        }

        /// <summary>
        /// Each known action name starts with FRIENDLY_NAME. Any other number gives an empty
        /// string.
        /// </summary>
        public override string get_ActionName(int actionNumber)
        {
            switch (actionNumber)
            {
                case (int)TuyaUi.ACTION_NUMBER.RGB_Flash:
                    return FRIENDLY_NAME + ": Set a bulb flash sequence";
                case (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry:
                    return FRIENDLY_NAME + ": Add to a device schedule";
                case (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry:
                    return FRIENDLY_NAME + ": Remove from a device schedule";
                case (int)TuyaUi.ACTION_NUMBER.Socket_Clear_Schedule:
                    return FRIENDLY_NAME + ": Clear a device schedule";
                default:
                    return "";
            }
        }

        public override bool ActionReferencesDevice(IPlugInAPI.strTrigActInfo actionInfo, int deviceId)
        {
            return ActionConfigurationData.EventConfigurationReferencesDevice(actionInfo, deviceId);
        }

        /// <summary>
        /// Action numbers outside the valid range report not configured before any settings are
        /// loaded. Otherwise the result is the IsValid flag of the loaded settings.
        /// </summary>
        public override bool ActionConfigured(IPlugInAPI.strTrigActInfo actionInfo)
        {
            if (!ValidActionIndexes(actionInfo))
            {
                return false;
            }
            return GetActionData(actionInfo).IsValid;
        }

        /// <summary>
        /// Builds the settings HTML for one action. Out-of-range action numbers give an empty
        /// string, and an action number with no case below gives empty HTML.
        /// </summary>
        public override string ActionBuildUI(string uniqueControlId, IPlugInAPI.strTrigActInfo actionInfo)
        {
            if (!ValidActionIndexes(actionInfo))
            {
                return "";
            }

            var data = GetActionData(actionInfo);
            StringBuilder stb = new StringBuilder();

            // Every control id ends in uniqueControlId. ActionProcessPostUI matches posted fields
            // by partial key, so these name prefixes must stay in step with the keys it reads.
            var tui = new TuyaUi(uniqueControlId, actionInfo.UID);

            // One multi-select lists both devices and tags. Its value is posted as '|'-separated
            // "HomeSeer:ref" and "Tag:name" tokens, which ActionProcessPostUI splits apart.
            var deviceSelect = new jqMultiSelect("TargetSelect" + uniqueControlId, tui.PageName, true)
            {
                label = "Target Devices",
                width = 700,
                enabled = true,
            };

            switch (actionInfo.TANumber)
            {
                case (int)TuyaUi.ACTION_NUMBER.RGB_Flash:
                    var rgbConfig = data as RgbFlashActionConfigurationData;
                    // The current Devices and Tags are passed as the selection. Flash actions pass
                    // the literal "flash_scene_" as the last argument.
                    CachedDeviceMultSelItems(ref deviceSelect, deviceSelect.id, data.Devices, data.Tags, String.Empty, "flash_scene_");

                    stb.Append(deviceSelect.Build());
                    stb.Append("<br>");
                    stb.Append("Flash Scene:&nbsp;");
                    tui.BuildValueSelector(stb, TuyaUi.FLASH_SCENES_INDEX, data.Code, true, "FlashScene", 200);
                    stb.Append("<br>");
                    stb.Append("Flash Rate:&nbsp;");
                    tui.BuildValueSelector(stb, TuyaUi.FLASH_SCENE_RATE, rgbConfig.Delay.ToString(), true, "FlashRate", 200);
                    stb.Append("<br>");
                    stb.Append("Flash Type:&nbsp;");
                    tui.BuildValueSelector(stb, TuyaUi.FLASH_SCENE_MODE, rgbConfig.Mode.ToString(), true, "FlashMode", 200);
                    stb.Append("<br>");

                    // One color picker is drawn per RgbCount entry, with the ids Rgb_0_, Rgb_1_
                    // and so on. Each value is written as six lowercase hex digits, so 0xFF0000
                    // shows as "ff0000".
                    for (int i = 0; i < rgbConfig.RgbCount; i++)
                    {
                        stb.AppendFormat("Color #{0}:&nbsp;", i + 1);
                        tui.BuildColorSelector(stb, $"{rgbConfig.Rgbs[i]:x6}", true, $"Rgb_{i}_");
                        stb.Append("<br>");
                    }

                    break;

                case (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry:
                case (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry:
                case (int)TuyaUi.ACTION_NUMBER.Socket_Clear_Schedule:
                    var timeConfig = data as SocketTimeActionConfigurationData;
                    // For schedule actions, the last argument is the settings' Code instead of a
                    // fixed string.
                    CachedDeviceMultSelItems(ref deviceSelect, deviceSelect.id, data.Devices, data.Tags, String.Empty, timeConfig.Code);

                    stb.Append(deviceSelect.Build());
                    stb.Append("<br>");
                    stb.Append("Schedule Type:&nbsp;");
                    tui.BuildValueSelector(stb, TuyaUi.SCHEDULE_TYPE, data.Code, true, "ScheduleType", 200);
                    // A Clear schedule action shows only the targets and the schedule type, with
                    // no entry table.
                    if (timeConfig.ScheduleActionType != ScheduleActionType.Clear)
                    {
                        stb.Append("<br>");
                        stb.Append("<table border='0' bordercolor='#FFFFFF' style='background-color:#FFFFFF' width='100%' cellpadding='4' cellspacing='0'>");

                        // The entries are compacted before drawing because the loop below stops at
                        // the first empty slot after slot 0.
                        timeConfig.CompactSchedules();
                        int maximumSchedules = timeConfig.GetMaximumSchedules;
                        for (int j = 0; j < maximumSchedules; j++)
                        {
                            stb.Append("<tr style='outline: thin solid'>");
                            var sched = timeConfig.Schedule[j];
                            // Slot 0 is drawn even when it is empty, so that a row exists to hold
                            // the Add button.
                            if (sched == null && j != 0)
                                break;

                            stb.Append("<td style='width:105px'>"); // Switch number selector
                            if (sched != null)
                            {
                                stb.Append("Switch #:<br>");
                                tui.BuildValueSelector(stb, TuyaUi.SCHEDULE_SWITCH_NUMBER, sched.SwitchNumber.ToString(), true, $"SwitchNumber_{j}_", 80);
                                stb.Append("&nbsp;&nbsp;");
                            }
                            stb.Append("</td>");

                            stb.Append("<td>"); // Day selection
                            if (sched != null)
                            {
                                stb.Append("One time or Day Of Week:<br>");
                                // The option values are the ScheduleDays bit values 1 to 64, plus
                                // "0" for one time. ActionProcessPostUI combines the checked
                                // values with a bitwise OR.
                                var daysSelect = new jqMultiSelect($"Days_{j}_" + uniqueControlId, tui.PageName, true)
                                {
                                    label = "Select Days",
                                    width = 40,
                                    enabled = true,
                                };
                                // One Time is checked when the day mask is 0, so an entry with no
                                // days shows as one time.
                                daysSelect.AddItem("One Time (Overrides Others)", "0", sched.Days == 0);
                                daysSelect.AddItem("Sunday", "1", (sched.Days & ScheduleDays.Sunday) != 0);
                                daysSelect.AddItem("Monday", "2", (sched.Days & ScheduleDays.Monday) != 0);
                                daysSelect.AddItem("Tuesday", "4", (sched.Days & ScheduleDays.Tuesday) != 0);
                                daysSelect.AddItem("Wednesday", "8", (sched.Days & ScheduleDays.Wednesday) != 0);
                                daysSelect.AddItem("Thursday", "16", (sched.Days & ScheduleDays.Thursday) != 0);
                                daysSelect.AddItem("Friday", "32", (sched.Days & ScheduleDays.Friday) != 0);
                                daysSelect.AddItem("Saturday", "64", (sched.Days & ScheduleDays.Saturday) != 0);
                                stb.Append(daysSelect.Build());
                            }
                            stb.Append("</td>");

                            stb.Append("<td style='width:105px'>"); // Start time
                            if (sched != null)
                            {
                                stb.Append(BuildTimeSpanPicker(tui.PageName, "Start Time:", $"StartTime_{j}_" + uniqueControlId, sched.StartTime.ToTimeSpan()));
                            }
                            stb.Append("</td>");

                            stb.Append("<td style='width:105px'>"); // End time
                            if (sched != null)
                            {
                                stb.Append(BuildTimeSpanPicker(tui.PageName, "End Time:", $"EndTime_{j}_" + uniqueControlId, sched.EndTime.ToTimeSpan()));
                            }
                            stb.Append("</td>");

                            // Only CycleEntry entries fill the open and off cells. Other rows
                            // still output empty cells so the columns stay aligned.
                            var cycleEntry = sched as CycleEntry;

                            stb.Append("<td style='width:105px'>"); // Cycle open time
                            if (cycleEntry != null)
                            {
                                stb.Append(BuildTimeSpanPicker(tui.PageName, "Open Time:", $"OpenTime_{j}_" + uniqueControlId, cycleEntry.OpenTime.ToTimeSpan()));
                            }
                            stb.Append("</td>");

                            stb.Append("<td style='width:105px'>"); // Cycle off time
                            if (cycleEntry != null)
                            {
                                stb.Append(BuildTimeSpanPicker(tui.PageName, "Off Time:", $"OffTime_{j}_" + uniqueControlId, cycleEntry.OffTime.ToTimeSpan()));
                            }
                            stb.Append("</td>");

                            stb.Append("<td style='width:24px'>"); // Delete button
                            if (sched != null)
                            {
                                stb.Append(Web_UI_Util.FormButton(tui.PageName, $"DeleteSchedule_{j}_" + uniqueControlId, "", true, "\\images\\HomeSeer\\ui\\Delete.png", "",
                                    "Delete this schedule entry", true, "", true));
                            }
                            stb.Append("<br>");
                            // The Add button goes on the last filled row: an empty slot 0, the
                            // last possible slot, or a row whose next slot is empty. With entries
                            // in slots 0 and 1 and a maximum of four, it appears on row 1. When j
                            // is the last slot, the check stops before Schedule[j + 1] is read, so
                            // no index past the end is used.
                            if (sched == null || j == maximumSchedules - 1 || timeConfig.Schedule[j + 1] == null)
                            {
                                stb.Append(Web_UI_Util.FormButton(tui.PageName, "AddSchedule" + uniqueControlId, "", true, "\\images\\HomeSeer\\ui\\Add.png", "",
                                    "Add a new schedule entry", true, "", true));
                            }
                            stb.Append("</td>");

                            stb.Append("</tr>");
                        }
                        stb.Append("</table>");
                    }

                    break;
            }

            return stb.ToString();
        }

        /// <summary>
        /// Returns the header text followed by a picker with no days or seconds, preset to the
        /// given time span. The picker's HTML is then reshaped by CustomizeTimeSpan.
        /// </summary>
        private string BuildTimeSpanPicker(string pageName, string header, string id, TimeSpan timeSpan, string toolTip = "")
        {
            StringBuilder stb = new StringBuilder();
            stb.Append(header);
            var timeSpanPicker = new jqTimeSpanPicker(id, "", pageName, true)
            {
                enabled = true,
                toolTip = toolTip,
                showDays = false,
                showSeconds = false,
                defaultTimeSpan = timeSpan,
                modal = true,
                visible = true
            };
            stb.Append(CustomizeTimeSpan(timeSpanPicker.Build()));
            return stb.ToString();
        }

        /// <summary>
        /// Rewrites the picker's generated markup so it reads as hours:minutes without unit labels.
        /// Each step only works if the markup matches exactly. Double spaces are collapsed first so
        /// the single-&amp;nbsp; patterns can match. "&gt;Minutes&lt;/font&gt;&amp;nbsp;" must be
        /// replaced before "&gt;Minutes&lt;", because the shorter pattern is part of the longer one
        /// and would leave the trailing space behind.
        /// </summary>
        private string CustomizeTimeSpan(string timeSpan)
        {
            timeSpan = timeSpan.Replace("&nbsp;&nbsp;", "&nbsp;");
            timeSpan = timeSpan.Replace("</font>&nbsp;<font", "</font><font");
            timeSpan = timeSpan.Replace(">Hours</font>", ">&nbsp;:&nbsp;</font>");
            timeSpan = timeSpan.Replace(">Minutes</font>&nbsp;", "></font>");
            timeSpan = timeSpan.Replace(">Minutes<", "><");
            timeSpan = timeSpan.Replace("'&nbsp;'", "''");
            timeSpan = timeSpan.Replace("(s)", "");
            return timeSpan;
        }

        /// <summary>
        /// Builds the one-line text shown for a configured action. Out-of-range numbers give an
        /// empty string.
        /// </summary>
        public override string ActionFormatUI(IPlugInAPI.strTrigActInfo actInfo)
        {
            if (!ValidActionIndexes(actInfo))
            {
                return "";
            }

            ActionConfigurationData actionConfig = GetActionData(actInfo);
            StringBuilder stb = new StringBuilder();

            switch (actInfo.TANumber)
            {
                case (int)TuyaUi.ACTION_NUMBER.RGB_Flash:
                    var rgbConfig = actionConfig as RgbFlashActionConfigurationData;
                    // The stored data point code is mapped back to its display name through the
                    // reversed flash scene table.
                    var flash = TuyaUi.FLASH_SCENES_INDEX_REVERSED.Get(rgbConfig.Code);

                    stb.AppendFormat("Set {0} on the {1} to {2}", flash, TargetDeviceDescription(actionConfig), rgbConfig.ToString());
                    break;

                case (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry:
                case (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry:
                case (int)TuyaUi.ACTION_NUMBER.Socket_Clear_Schedule:
                    var switchTimeConfig = actionConfig as SocketTimeActionConfigurationData;
                    var schedule = TuyaUi.SCHEDULE_TYPE_REVERSED.Get(switchTimeConfig.Code);

                    // The verb is chosen from the action number. Anything other than Add or Remove
                    // reads as "Clear".
                    stb.AppendFormat("{0} {1} schedule on the {2}",
                        actInfo.TANumber == (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry ? "Add to" :
                        actInfo.TANumber == (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry ? "Remove from" : "Clear",
                        schedule, TargetDeviceDescription(actionConfig));
                    break;
            }

            return stb.ToString();
        }

        /// <summary>
        /// Exactly one device and no tags gives that device's decorated name, if its info is found.
        /// Exactly one tag and no devices gives the tag itself. Every other mix, and a single
        /// device that cannot be found, gives the generic "Targetted Devices".
        /// </summary>
        private string TargetDeviceDescription(ActionConfigurationData actionConfigurationData)
        {
            if (actionConfigurationData.Tags.Count == 0 && actionConfigurationData.Devices.Count == 1)
            {
                var info = DeviceInfoCache.GetDeviceInfo(actionConfigurationData.Devices.First());
                if (info != null)
                {
                    return info.DecoratedFullName;
                }
            }
            else if (actionConfigurationData.Tags.Count == 1 && actionConfigurationData.Devices.Count == 0)
            {
                return actionConfigurationData.Tags.First();
            }
            return "Targetted Devices";
        }

        /// <summary>
        /// Applies a posted form to the action's stored settings and returns them serialized. Only
        /// fields that are present and pass their checks change, so anything missing or invalid
        /// keeps its old value.
        /// </summary>
        public override IPlugInAPI.strMultiReturn ActionProcessPostUI(NameValueCollection postData, IPlugInAPI.strTrigActInfo trigInfoIN)
        {
            Console.WriteLine("ActionProcessPostUI {0} {1}", trigInfoIN.TANumber, trigInfoIN.SubTANumber);

            // The settings are loaded from the stored data and changed in place. The object is
            // then serialized as the result.
            var config = GetActionData(trigInfoIN);

            // Targets change only when the select posted a non-blank value. Otherwise the Devices,
            // Tags and tag index stay as they were.
            if (Web_UI_Util.GetWebDataByPartialKey(postData, "TargetSelect", out var targets) && !String.IsNullOrWhiteSpace(targets))
            {
                var strings = targets.Split(new char[] { '|' });
                var devices = new HashSet<int>();
                var tags = new HashSet<string>();
                foreach (var str in strings)
                {
                    // Prefixes are compared ignoring case. Non-numeric device refs, blank tags and
                    // unknown tokens are dropped, and duplicates collapse in the sets. For
                    // example, "HomeSeer:12|Tag:Lights|HomeSeer:x" gives devices {12} and tags
                    // {"Lights"}.
                    if (str.StartsWith("HomeSeer:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (int.TryParse(str.Substring("HomeSeer:".Length), out int val))
                        {
                            devices.Add(val);
                        }
                    }
                    else if (str.StartsWith("Tag:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var val = str.Substring("Tag:".Length);
                        if (!String.IsNullOrWhiteSpace(val))
                        {
                            tags.Add(val);
                        }
                    }
                }

                // The action (without its data, which changes with each post) is recorded under
                // each of its tags, and dropped from the tags it lost.
                var action = new IPlugInAPI.strTrigActInfo { evRef = trigInfoIN.evRef, UID = trigInfoIN.UID, TANumber = trigInfoIN.TANumber, SubTANumber = trigInfoIN.SubTANumber };
                foreach (var tag in config.Tags)
                {
                    // A tag with no set yet returns null here, so the removal is skipped.
                    actionsByTag.GetValueOrDefault(tag)?.Remove(action);
                }
                // A set is created the first time a tag is seen, and the action is then added to
                // it.
                foreach (var tag in tags)
                {
                    (actionsByTag.TryGetValue(tag, out var tagActions) ? tagActions : actionsByTag[tag] = new HashSet<IPlugInAPI.strTrigActInfo>()).Add(action);
                }

                // The old Tags are replaced only after the index update, because the removal loop
                // above still needs the previous tags.
                config.Devices = devices;
                config.Tags = tags;
            }

            switch (trigInfoIN.TANumber)
            {
                case (int)TuyaUi.ACTION_NUMBER.RGB_Flash:
                    var rgbConfig = config as RgbFlashActionConfigurationData;
                    // The code changes only to a value found in the reversed flash scene table.
                    if (Web_UI_Util.GetWebDataByPartialKey(postData, "FlashScene", out var flashScene) && !String.IsNullOrWhiteSpace(flashScene) && TuyaUi.FLASH_SCENES_INDEX_REVERSED.Get(flashScene) != null)
                    {
                        rgbConfig.Code = flashScene;
                    }

                    // The delay must fit in a byte, so values outside 0 to 255 are ignored.
                    if (Web_UI_Util.GetWebDataByPartialKey(postData, "FlashRate", out var flashRate) && !String.IsNullOrWhiteSpace(flashRate) && Int32.TryParse(flashRate, out var value)
                            && value >= 0 && value <= 255) // [0-255]
                    {
                        rgbConfig.Delay = (byte)value;
                    }

                    if (Web_UI_Util.GetWebDataByPartialKey(postData, "FlashMode", out var flashMode) && !String.IsNullOrWhiteSpace(flashMode) && Int32.TryParse(flashMode, out var mode)
                        && mode >= 1 && mode <= 4) // [1-4]
                    {
                        rgbConfig.Mode = (byte)mode;
                    }

                    // Up to six color fields are read. A color that is missing, blank or invalid
                    // keeps its previous value.
                    for (int i = 0; i < 6; i++)
                    {
                        if (Web_UI_Util.GetWebDataByPartialKey(postData, $"Rgb_{i}_", out var rgb) && !String.IsNullOrWhiteSpace(rgb))
                        {
                            try
                            {
                                // Only the text before the first comma is read as hex, so
                                // "ff8800,x" gives 0xFF8800 (16746496). Anything that is not
                                // 24-bit is rejected. For example, "ffffffff" parses to -1 and
                                // fails the lower bound. Parse errors are caught, so one bad field
                                // does not stop the others.
                                var color = Convert.ToInt32(rgb.Split(new char[] { ',' })[0], fromBase: 16);
                                if (color >= 0 && color < 0x01000000)
                                {
                                    rgbConfig.Rgbs[i] = color;
                                }
                            }
                            catch (FormatException)
                            {
                            }
                            catch (OverflowException)
                            {
                            }
                        }
                    }

                    break;

                case (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry:
                case (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry:
                case (int)TuyaUi.ACTION_NUMBER.Socket_Clear_Schedule:
                    var timeConfig = config as SocketTimeActionConfigurationData;

                    int maximumSchedules = timeConfig.GetMaximumSchedules;
                    // Each slot up to the maximum is updated on its own, using the same _{i}_
                    // indexes that ActionBuildUI gave its row.
                    for (int i = 0; i < maximumSchedules; i++)
                    {
                        var sched = timeConfig.Schedule[i];
                        if (sched == null)
                        {
                            continue;
                        }
                        if (Web_UI_Util.GetWebDataByPartialKey(postData, $"SwitchNumber_{i}_", out var switchNumber) && !String.IsNullOrWhiteSpace(switchNumber))
                        {
                            // A switch number outside 1 to SCHEDULE_SWITCH_NUMBER.Count, or one
                            // that is not a number, skips every remaining field of this slot,
                            // including its delete button.
                            if (!Byte.TryParse(switchNumber, out byte val) || val < 1 || val > TuyaUi.SCHEDULE_SWITCH_NUMBER.Count)
                            {
                                continue;
                            }
                            sched.SwitchNumber = val;
                        }
                        if (Web_UI_Util.GetWebDataByPartialKey(postData, $"Days_{i}_", out var days) && !String.IsNullOrWhiteSpace(days))
                        {
                            var strDays = days.Split(new char[] { '|' });

                            // The posted days replace the old mask, so a day that is unchecked in
                            // the form is cleared. A "0" token resets the mask to one time and
                            // ignores any later tokens.
                            sched.Days = 0;
                            foreach (var str in strDays)
                            {
                                // Only tokens that are defined ScheduleDays values count. For
                                // example, "2|8" gives Monday and Wednesday.
                                if (Byte.TryParse(str, out byte val) && Enum.IsDefined(typeof(ScheduleDays), val))
                                {
                                    if (val == 0)
                                    {
                                        sched.Days = 0;
                                        break;
                                    }
                                    sched.Days |= (ScheduleDays)val;
                                }
                            }
                        }
                        // A time changes only when its picker posted a value that parses. The out
                        // variable h is reused for all four times.
                        if (ParseTime(postData, $"StartTime_{i}_", out var h))
                        {
                            sched.StartTime = h;
                        }
                        if (ParseTime(postData, $"EndTime_{i}_", out h))
                        {
                            sched.EndTime = h;
                        }

                        var cycleEntry = sched as CycleEntry;
                        if (cycleEntry != null)
                        {
                            if (ParseTime(postData, $"OpenTime_{i}_", out h))
                            {
                                cycleEntry.OpenTime = h;
                            }
                            if (ParseTime(postData, $"OffTime_{i}_", out h))
                            {
                                cycleEntry.OffTime = h;
                            }
                        }
                        // Delete is checked after the fields are updated, so a deleted slot is
                        // cleared whatever else was posted for it.
                        if (Web_UI_Util.IsButtonSubmitting(postData, $"DeleteSchedule_{i}_"))
                        {
                            timeConfig.Schedule[i] = null;
                        }
                    }
                    // Compacting closes the gap left by a delete before Add runs and before the
                    // next build draws the rows.
                    timeConfig.CompactSchedules();
                    if (Web_UI_Util.IsButtonSubmitting(postData, "AddSchedule"))
                    {
                        timeConfig.AddEntry();
                    }

                    // The schedule type changes only to a value found in the reversed schedule
                    // type table.
                    if (Web_UI_Util.GetWebDataByPartialKey(postData, "ScheduleType", out var scheduleType) && !String.IsNullOrWhiteSpace(scheduleType) && TuyaUi.SCHEDULE_TYPE_REVERSED.Get(scheduleType) != null)
                    {
                        timeConfig.Code = scheduleType;
                    }
                    break;
            }

            // The incoming action info is returned unchanged, and the updated settings go out
            // through DataOut.
            return new IPlugInAPI.strMultiReturn
            {
                TrigActInfo = trigInfoIN,
                DataOut = Utilities.Serialize(this, config)
            };
        }

        /// <summary>
        /// Returns true with the parsed hours and minutes, or false with null when the key is
        /// missing, blank or does not parse.
        /// </summary>
        private bool ParseTime(NameValueCollection postData, string key, out HourMinute hourMinute)
        {
            if (Web_UI_Util.GetWebDataByPartialKey(postData, key, out var ts) && !String.IsNullOrWhiteSpace(ts))
            {
                var success = false;
                var newTimeSpan = new TimeSpan();
                if (SharedUi.ParseTimeSpanControlEx(ts, ref newTimeSpan, ref success, false)) // Partial key can guarantee us the success value is meaningful for us
                {
                    hourMinute = new HourMinute(newTimeSpan);
                    return true;
                }
            }

            hourMinute = null;
            return false;
        }

        #endregion

        #region Action Execution Logic

        /// <summary>
        /// Called just before an action is about to run.
        /// </summary>
        public override bool HandleAction(IPlugInAPI.strTrigActInfo actInfo)
        {
            // Invalid settings return false before any device is touched. Otherwise the result is
            // true, even when no device produced a control.
            try
            {
                var config = GetActionData(actInfo);

                if (!config.IsValid)
                    return false;

                // devicesTargeted makes sure that a device named directly and also reached through
                // a tag is handled only once.
                HashSet<int> devicesTargeted = new HashSet<int>();
                List<HomeSeerAPI.CAPI.CAPIControl> capiChanges = new List<HomeSeerAPI.CAPI.CAPIControl>();

                foreach (var device in config.Devices)
                {
                    var deviceInfo = DeviceInfoCache.GetDeviceInfo(device);
                    if (deviceInfo == null)
                    {
                        // Refs with no device info are skipped without being marked as targeted.
                        continue;
                    }
                    devicesTargeted.Add(device);
                    var capi = ApplyAction(deviceInfo, actInfo, config);
                    if (capi != null)
                    {
                        capiChanges.Add(capi);
                    }
                }

                foreach (var tag in config.Tags)
                {
                    var list = tagsApiCache.GetDevicesForTag(HS, tag, false); // Never null

                    foreach (var deviceRefId in list)
                    {
                        if (!devicesTargeted.Contains(deviceRefId))
                        {
                            var deviceInfo = DeviceInfoCache.GetDeviceInfo(deviceRefId);
                            if (deviceInfo == null)
                            {
                                continue;
                            }
                            devicesTargeted.Add(deviceRefId);
                            var capi = ApplyAction(deviceInfo, actInfo, config);
                            if (capi != null)
                            {
                                capiChanges.Add(capi);
                            }
                        }
                    }
                }

                // All controls are sent in one call to CAPIControlsHandler, and the call is
                // skipped when there are none.
                if (capiChanges.Count > 0)
                {
                    HS.CAPIControlsHandler(capiChanges.ToArray());
                }
            }
            catch (Exception e)
            {
                // Any exception is logged with the event reference and the action reports failure.
                // Controls collected so far may not have been sent.
                Utilities.WriteExceptionLog(this, e, "HandleAction for action {0}", actInfo.evRef);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks the control string for the action and turns it into a control for one device. A
        /// flash uses the settings' own text. Add and Remove put "{+}" or "{-}" before
        /// ToDeviceString, and Clear sends an empty string. An exception is logged and gives null,
        /// so HandleAction carries on with the other devices.
        /// </summary>
        private HomeSeerAPI.CAPI.CAPIControl ApplyAction(DeviceInfo deviceInfo, IPlugInAPI.strTrigActInfo actInfo, ActionConfigurationData actionConfigurationData)
        {
            try
            {
                switch (actInfo.TANumber)
                {
                    case (int)TuyaUi.ACTION_NUMBER.RGB_Flash:
                        return GetCapiControlForTuyaDataPointCode(deviceInfo, actionConfigurationData, actionConfigurationData.ToString());

                    case (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry:
                    case (int)TuyaUi.ACTION_NUMBER.Socket_Remove_Schedule_Entry:
                        var switchTimeConfig = actionConfigurationData as SocketTimeActionConfigurationData;
                        var prefix = actInfo.TANumber == (int)TuyaUi.ACTION_NUMBER.Socket_Add_Schedule_Entry ? "{+}" : "{-}";
                        return GetCapiControlForTuyaDataPointCode(deviceInfo, actionConfigurationData, $"{prefix}{switchTimeConfig.ToDeviceString()}");

                    case (int)TuyaUi.ACTION_NUMBER.Socket_Clear_Schedule:
                        return GetCapiControlForTuyaDataPointCode(deviceInfo, actionConfigurationData, String.Empty);
                }
            }
            catch (Exception e)
            {
                Utilities.WriteExceptionLog(this, e, "ApplyAction for device {0}", deviceInfo.ReferenceId);
            }

            return null;
        }

        /// <summary>
        /// Searches the Tuya device behind this device for a data point whose Code equals the
        /// settings' Code, and the first match decides the result. It then finds the device mapped
        /// to that data point and takes its control for value 0, with ControlString replaced. Every
        /// failure along the way gives null.
        /// </summary>
        private HomeSeerAPI.CAPI.CAPIControl GetCapiControlForTuyaDataPointCode(DeviceInfo deviceInfo, ActionConfigurationData actionConfigurationData, String controlString)
        {
            var tuyaDeviceAndDataPoint = GetTuyaDeviceAndDataPointForHomeSeerDevice(deviceInfo.ReferenceId);
            foreach (var tuyaDevicePoint in tuyaDeviceAndDataPoint.TuyaDevice.TuyaDeviceDataPoints)
            {
                if (String.Equals(tuyaDevicePoint.Code, actionConfigurationData.Code))
                {
                    var strPoint = tuyaDevicePoint as TuyaDeviceStringDataPoint;
                    // A control string longer than the data point's MaxLength gives null, so that
                    // device is skipped.
                    if (strPoint.MaxLength < controlString.Length)
                    {
                        return null;
                    }

                    var fullId = BuildTuyaDeviceAndDataPointId(tuyaDeviceAndDataPoint.TuyaDevice.Id, tuyaDevicePoint.DataPointIndex);
                    var tuyaDataPointAssociatedHSDeviceId = pluginData.DeviceMappings.GetHomeSeerDevice(fullId);
                    // A mapping result below 1 means no device is linked to this data point.
                    if (tuyaDataPointAssociatedHSDeviceId < 1)
                    {
                        return null;
                    }
                    var hsDeviceInfo = DeviceInfoCache.GetDeviceInfo(tuyaDataPointAssociatedHSDeviceId);
                    if (hsDeviceInfo == null)
                    {
                        return null;
                    }

                    // The control for value 0 is used only as a carrier, because the action's
                    // content goes in ControlString.
                    var capi = hsDeviceInfo.GetControls(HsApplication, TimeSpan.MaxValue).ControlForValue(0);
                    if (capi == null)
                    {
                        return null;
                    }

                    capi.ControlString = controlString;
                    return capi;
                }
            }
            return null;
        }

        private ActionConfigurationData GetActionData(IPlugInAPI.strTrigActInfo actInfo)
        {
            return ActionConfigurationData.GetActionConfigurationData(actInfo, this);
        }

        /// <summary>
        /// For example, 0 or ACTION_COUNT + 1 is rejected, while 1 to ACTION_COUNT is accepted.
        /// </summary>
        private bool ValidActionIndexes(IPlugInAPI.strTrigActInfo actInfo)
        {
            if (actInfo.TANumber < 1 || actInfo.TANumber > ActionConfigurationData.ACTION_COUNT)
            {
                return false;
            }

            return true;
        }

        #endregion

    }
}
