/*
 * Turns HomeSeer control requests into Tuya data point writes, and renders the plugin's web pages.
 * SetIOMulti widens each control request to the HomeSeer devices cross-linked with it. It converts
 * the control value or string into a NewValue on each mapped Tuya data point and groups the
 * results by Tuya device id. It then sends one ApplyDataPoints call per device in parallel and
 * waits for all of them; for devices whose send reports failure, the requested values go back
 * through SetDeviceValueAndFilter and SetDeviceString. GetPagePlugin and PostBackProc route the
 * config page to its own object. ConfigDevice builds a tabbed device page whose Schema and
 * Schedule content comes from SchemaToHtml and ScheduleToHtml.
 */
using HomeSeerAPI;
using HomeSeerShared;
using Scheduler.PageBuilderAndMenu;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using TuyaSmart;
using TuyaSmart.Device;
using TuyaSmart.Device.DataPoints;
using Newtonsoft.Json;
using static Scheduler.clsJQuery;
using System.Text;

namespace HSPI_RendarenTuya
{
    public partial class HSPI : HomeSeerSharedPluginBase
    {
        /// <summary>
        /// Handles a whole batch of HomeSeer control requests in one pass. It collects everything
        /// first so each Tuya device gets a single ApplyDataPoints call covering all its changed
        /// data points, however many HomeSeer refs point at it. Any exception ends the batch at
        /// that point and is logged under "SetIOMulti".
        /// </summary>
        public override void SetIOMulti(List<CAPI.CAPIControl> colSend)
        {
            try
            {
                // Keyed by Tuya device id. Each tuple holds the HomeSeer ref, the numeric value
                // (NaN when none), the string value (null when none) and the data point given the
                // new value; the failure handling after the send reads these back.
                var devicesToSendAndValues = new Dictionary<string, IList<Tuple<int, double, string, TuyaDeviceDataPoint>>>();

                foreach (CAPI.CAPIControl ctrl in colSend)
                {
                    if (ctrl == null)
                    {
                        continue;
                    }

                    // The set starts with the requested ref itself, so that device is handled even
                    // when it has no cross-links.
                    var allCrossLinkedHomeSeerDeviceRefs = new HashSet<int>() { ctrl.Ref };

                    // Refs already in RendarenLinksCache skip the cross-link lookup entirely and
                    // are handled alone.
                    if (!pluginData.RendarenLinksCache.ContainsKey(ctrl.Ref))
                    {
                        var isAvailable = pluginData.RendarenLinks.RendarenLinksExists(HS);

                        if (isAvailable)
                        {
                            var xlinkInfo = pluginData.RendarenLinks.GetCrossLinkedPeers(HS, ctrl.Ref, true, true);

                            // The result is read as an array of a long status, a set of peer refs
                            // and a bool flag; only a status of 1 is used.
                            if (xlinkInfo != null && (long)xlinkInfo[0] == 1)
                            {
                                var xlinkedRefs = (ISet<int>)xlinkInfo[1];

                                // A result with no peers and a false flag is cached, so later
                                // calls for this ref skip the lookup. A result with peers is never
                                // cached and is looked up again on every call.
                                if (xlinkedRefs.Count == 0 && !(bool)xlinkInfo[2])
                                {
                                    pluginData.RendarenLinksCache[ctrl.Ref] = xlinkInfo;
                                }
                                else if (xlinkedRefs.Count > 0)
                                {
                                    // Adding the peers makes a single control request drive every
                                    // cross-linked device too.
                                    allCrossLinkedHomeSeerDeviceRefs.UnionWith(xlinkedRefs);
                                }
                            }
                        }
                    }

                    foreach (var crossLinkedHomeSeerDeviceRef in allCrossLinkedHomeSeerDeviceRefs)
                    {
                        // Refs that map to no Tuya device are skipped; each remaining ref
                        // contributes one queued entry.
                        var (tuyaDevice, tuyaDeviceDataPoint) = GetTuyaDeviceAndDataPointForHomeSeerDevice(crossLinkedHomeSeerDeviceRef);

                        if (tuyaDevice == null)
                        {
                            continue;
                        }

                        // NaN and null mark "no numeric value" and "no string value"; the
                        // write-back on failure checks exactly these markers.
                        double valueToSet = double.NaN;
                        string stringToSet = null;

                        // An empty ControlString means the request carries only a numeric
                        // ControlValue, so conversion depends on the data point type.
                        if (string.IsNullOrEmpty(ctrl.ControlString))
                        {
                            // Control Type
                            if (tuyaDeviceDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Colour)
                            {
                                // A colour arrives as packed 24-bit RGB in an int. A negative
                                // value is a HomeSeer control code, such as Up or Down, not a
                                // colour.
                                int tempValueToSet = (int)ctrl.ControlValue;

                                if (tempValueToSet < 0)
                                {
                                    var colourDevice = DeviceInfoCache.GetOrAddDevice(crossLinkedHomeSeerDeviceRef);
                                    if (colourDevice == null)
                                    {
                                        continue;
                                    }

                                    // Up and Down are applied to the device's current HomeSeer
                                    // value rather than to the request.
                                    int existingColourValue = (int)colourDevice.GetValue(HS);

                                    switch (tempValueToSet)
                                    {
                                        case (int)HomeSeerControls.Down:
                                            // One integer subtraction lowers all three channels at
                                            // once, e.g. 0x808080 becomes 0x7F7F7F. A zero channel
                                            // borrows from its neighbour, e.g. 0x800000 becomes
                                            // 0x7EFEFF.
                                            tempValueToSet = existingColourValue - 0x010101;
                                            break;

                                        case (int)HomeSeerControls.Up:
                                            tempValueToSet = existingColourValue + 0x010101;
                                            break;
                                    }

                                    // Clamps into 0..0xFFFFFF, so Down from 0x000000 stays 0 and
                                    // Up from 0xFFFFFF stays 0xFFFFFF. Any other negative code is
                                    // left unchanged by the switch and clamped here to 0.
                                    tempValueToSet = (int)Math.Min(0xffffffL, Math.Max(0L, tempValueToSet));
                                }

                                // Out-of-range values are dropped. A colour picker sending 0 is
                                // ignored, while other control types send 0 as black.
                                if (tempValueToSet < 0 || tempValueToSet > 0xffffff || (ctrl.ControlType == Enums.CAPIControlType.Color_Picker && tempValueToSet == 0))
                                {
                                    continue;
                                }

                                // Splits the packed value into channels, e.g. 0xFF8000 gives
                                // r=255, g=128, b=0.
                                int r = (tempValueToSet >> 16) & 0xff;
                                int g = (tempValueToSet >> 8) & 0xff;
                                int b = (tempValueToSet >> 0) & 0xff;

                                var color = Color.FromArgb(r, g, b);
                                // The converted string is both the data point's NewValue and the
                                // queued string value.
                                tuyaDeviceDataPoint.NewValue = stringToSet = TuyaDeviceRgbHsvDataPoint.ColorToDataPoint(color);
                            }
                            else if (tuyaDeviceDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.None)
                            {
                                // For None-type data points, 0 drops the request and 1 sets an
                                // empty string. Any other value queues the data point with no
                                // NewValue set, NaN and null.
                                double tempValueToSet = ctrl.ControlValue;

                                if (tempValueToSet.Equals(0))
                                {
                                    continue;
                                }
                                else if (tempValueToSet.Equals(1))
                                {
                                    tuyaDeviceDataPoint.NewValue = stringToSet = string.Empty;
                                }
                            }
                            else if (tuyaDeviceDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Value)
                            {
                                // temp_value and bright_value accept relative steps. Up and Down
                                // move the current HomeSeer value by one hundredth of Max minus
                                // Min, e.g. Min 0 and Max 1000 gives a step of 10.
                                switch (tuyaDeviceDataPoint.Code)
                                {
                                    case "temp_value":
                                    case "bright_value":
                                        var valueControlDevice = tuyaDeviceDataPoint as TuyaDeviceValueDataPoint;

                                        if (valueControlDevice == null)
                                        {
                                            continue;
                                        }

                                        var hsDevice = DeviceInfoCache.GetOrAddDevice(crossLinkedHomeSeerDeviceRef);

                                        if (hsDevice == null)
                                        {
                                            continue;
                                        }

                                        var presentValue = hsDevice.GetValue(HS);

                                        // The control code is compared against ControlValue as a
                                        // double, so only an exact match counts as Up, Down or
                                        // NumericTextEdit.
                                        if (((double)HomeSeerControls.Down).Equals(ctrl.ControlValue))
                                        {
                                            presentValue -= (valueControlDevice.Max - valueControlDevice.Min) / 100;
                                        }
                                        else if (((double)HomeSeerControls.Up).Equals(ctrl.ControlValue))
                                        {
                                            presentValue += (valueControlDevice.Max - valueControlDevice.Min) / 100;
                                        }
                                        else if (((double)HomeSeerControls.NumericTextEdit).Equals(ctrl.ControlValue))
                                        {
                                            // A NumericTextEdit code carries no value, so nothing
                                            // is queued.
                                            continue;
                                        }
                                        else
                                        {
                                            // Any other value is taken as an absolute setting.
                                            presentValue = ctrl.ControlValue;
                                        }

                                        // The cast to int truncates toward zero, e.g. 42.7 becomes
                                        // 42.
                                        tuyaDeviceDataPoint.NewValue = valueToSet = (int)presentValue;
                                        break;

                                    default:
                                        // Other Value-type codes pass ControlValue through as it
                                        // is.
                                        tuyaDeviceDataPoint.NewValue = valueToSet = ctrl.ControlValue;
                                        break;
                                }
                            }
                            else
                            {
                                tuyaDeviceDataPoint.NewValue = valueToSet = ctrl.ControlValue;
                            }
                        }
                        else
                        {
                            // Set before the type checks so every branch below queues the raw
                            // string unless it replaces it.
                            stringToSet = ctrl.ControlString;

                            // Control String
                            if (tuyaDeviceDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.String)
                            {
                                var stringControlDevice = tuyaDeviceDataPoint as TuyaDeviceStringDataPoint;

                                if (stringControlDevice == null)
                                {
                                    continue;
                                }

                                // Trims to MaxLength, e.g. MaxLength 4 turns "abcdef" into "abcd".
                                // Trimming comes before the hex check, so the check sees what
                                // would be sent.
                                if (stringToSet.Length > stringControlDevice.MaxLength)
                                {
                                    stringToSet = stringToSet.Substring(0, stringControlDevice.MaxLength);
                                }

                                // A scene needs to be a hex string
                                if (tuyaDeviceDataPoint.Code.StartsWith("flash_scene_", StringComparison.Ordinal))
                                {
                                    // Matches only a string made entirely of hex digits; an empty
                                    // string or any other character drops the request.
                                    var regex = new System.Text.RegularExpressions.Regex(@"\A\b[0-9a-fA-F]+\b\Z");
                                    if (!regex.IsMatch(stringToSet))
                                    {
                                        continue;
                                    }
                                }

                                tuyaDeviceDataPoint.NewValue = stringToSet;
                            }
                            else if (tuyaDeviceDataPoint.DataPointType == TuyaDeviceDataPointTypeEnum.Colour)
                            {
                                // A "*" string on a colour data point is ignored and nothing is
                                // queued for it.
                                if (ctrl.ControlString == "*")
                                {
                                    continue;
                                }

                                tuyaDeviceDataPoint.NewValue = stringToSet = ctrl.ControlString;
                            }
                            else
                            {
                                tuyaDeviceDataPoint.NewValue = stringToSet = ctrl.ControlString;
                            }
                        }

                        // Groups entries by Tuya device id so all data points of one device go out
                        // in a single call.
                        if (!devicesToSendAndValues.TryGetValue(tuyaDevice.Id, out var deviceAndValuesPairs))
                        {
                            devicesToSendAndValues[tuyaDevice.Id] = deviceAndValuesPairs = new List<Tuple<int, double, string, TuyaDeviceDataPoint>>();
                        }

                        deviceAndValuesPairs.Add(new Tuple<int, double, string, TuyaDeviceDataPoint>(crossLinkedHomeSeerDeviceRef, valueToSet, stringToSet, tuyaDeviceDataPoint));
                    }
                }

                // Keyed by device id so each send result can be matched back to that device's
                // queued entries.
                var sendTasks = new Dictionary<string, Task<(bool Success, int StatusCode)>>();
                foreach (var tuyaDeviceId in devicesToSendAndValues.Keys)
                {
                    // The device is looked up again by id; an id that no longer resolves gets no
                    // task and so no write-back.
                    var tuyaDevice = GetTuyaDeviceById(tuyaDeviceId);
                    if (tuyaDevice == null)
                    {
                        continue;
                    }

                    // Devices whose account is shutting down are skipped. Their values are neither
                    // sent nor written back, because they never get an entry in sendTasks.
                    if (tuyaDevice.TuyaDevices.CancellationToken.IsCancellationRequested)
                    {
                        continue;
                    }

                    // Must run after every NewValue above is set, since the data points carry the
                    // values being applied.
                    sendTasks.Add(tuyaDevice.Id,  tuyaDevice.ApplyDataPoints(TuyaDeviceApplyDataPointsEnum.NotifyDevicesWithStateChange));
                }

                
                // Blocks until every send finishes; the sends run concurrently, so the wait lasts
                // about as long as the slowest device. If a task faults, WaitAll throws, the outer
                // catch logs it, and no write-back runs for any device.
                Task.WaitAll(sendTasks.Values.ToArray());

                
                
                // Only devices whose result reports failure reach the write-back below.
                foreach (var tuyaDeviceResultPair in sendTasks)
                {
                    if (tuyaDeviceResultPair.Value.Result.Success)
                    {
                        continue;   // It worked so nothing else to do here.
                    }

                    var toChange = devicesToSendAndValues[tuyaDeviceResultPair.Key];
                    foreach (var requested in toChange)
                    {
                        // UNKNOWN_VALUE data points get nothing written back. For other data
                        // points, NaN skips the numeric write and null skips the string write.
                        switch (requested.Item4.DataPointType)
                        {
                            case TuyaDeviceDataPointTypeEnum.UNKNOWN_VALUE:
                                break;

                            default:
                                if (!Double.IsNaN(requested.Item2))
                                {
                                    SetDeviceValueAndFilter(requested.Item1, requested.Item2, true);
                                }

                                if (requested.Item3 != null)
                                {
                                    SetDeviceString(requested.Item1, requested.Item3, true);
                                }
                                break;
                        }

                        
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "SetIOMulti");
            }
        }

        /// <summary>
        /// A negative index returns the device id alone. Otherwise the result is "id:index", e.g.
        /// "dev1" and 3 give "dev1:3".
        /// </summary>
        private string BuildTuyaDeviceAndDataPointId(string tuyaDeviceId, int dataPointIndex)
        {
            if (dataPointIndex < 0)
            {
                return tuyaDeviceId;
            }

            return new StringBuilder().Append(tuyaDeviceId).Append(':').Append(dataPointIndex).ToString();
        }



        /// <summary>
        /// Reads the account's logging level setting as text with "Basic" as the default. Text that
        /// does not parse as a LogLevels value also falls back to Basic.
        /// </summary>
        private LogLevels GetAccountLoggingLevel(TuyaDevices tuyaDevices)
        {
            if (!Enum.TryParse<LogLevels>(pluginData.AccountState.GetAccountById(tuyaDevices.TuyaClient.AccountId).GetSetting(ConfigPage.LOGGING_LEVEL, LogLevels.Basic.ToString()), out LogLevels logLevel))
            {
                logLevel = LogLevels.Basic;
            }

            return logLevel;
        }

        /// <summary>
        /// Only the config page is built here. Any other page name, or an exception while building,
        /// falls through to the base implementation.
        /// </summary>
        public override string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            try
            {
                if (page == this.configPage?.PageName)
                {
                    return this.configPage.GetWebPage(user, userRights, queryString);
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteErrorLog(this, "Unknown error in GetPagePlugin: " + ex.Message);
                Utilities.WriteException(this, ex);
            }

            return base.GetPagePlugin(page, user, userRights, queryString);
        }

        /// <summary>
        /// Postbacks for the config page go to its own handler. Others, or a failure while
        /// handling, go to the base implementation.
        /// </summary>
        public override string PostBackProc(string page, string data, string user, int userRights)
        {
            try
            {
                if (page == this.configPage?.PageName)
                {
                    return this.configPage.PostBackProc(data, user, userRights);
                }
            }
            catch(Exception ex)
            {
                Utilities.WriteErrorLog(this, "Unknown error in PostBackProc: " + ex.Message);
                Utilities.WriteException(this, ex);
            }

            return base.PostBackProc(page, data, user, userRights);
        }

        /// <summary>
        /// Builds the device utility page for an existing device. An empty string is returned for
        /// new devices, for uncached devices, for devices with no resolvable Tuya device, and after
        /// any exception.
        /// </summary>
        public override string ConfigDevice(int deviceId, string user, int userRights, bool newDevice)
        {
            try
            {
                if (newDevice)
                {
                    return String.Empty;
                }

                StringBuilder stb = new StringBuilder();

                string pageName = "deviceutility";

                // Bit value 2 in userRights is read as admin here.
                bool isAdmin = (userRights & 2) != 0;
                DeviceInfo clsDevice = DeviceInfoCache.GetOrAddDevice(deviceId);
                if (clsDevice == null)
                {
                    return String.Empty;
                }

                // The mapping gives the Tuya device id and the data point index used just below.
                var tuyaDeviceFromDeviceMapping = pluginData.DeviceMappings.GetTuyaDevice(deviceId);
                var tuyaDevice = GetTuyaDeviceById(tuyaDeviceFromDeviceMapping.tuyaDeviceId);
                if (tuyaDevice == null)
                {
                    return String.Empty;
                }

                // The result of TryGetDataPoint is not checked. If the data point is not a
                // schedule data point, the cast below gives null and the Schedule tab lists every
                // schedule data point of the device instead.
                tuyaDevice.TuyaDeviceDataPoints.TryGetDataPoint(tuyaDeviceFromDeviceMapping.dataPointIndex, out var tuyaDeviceDataPoint);

                stb.Append(clsPageBuilder.DivStart("dyndialogedit", ""));
                stb.Append(clsPageBuilder.DivEnd());

                stb.Append(Web_UI_Util.HTML_StartTable(0, -1, -1, "", "full_width_table_99_percent"));
                stb.Append(Web_UI_Util.HTML_StartRow());
                stb.Append("<td class='tablecell_label' colspan='5' align='center'>");
                if (clsDevice != null)
                {
                    stb.Append("<h3>");
                    stb.Append(clsDevice.DecoratedFullNameAndType);
                    stb.Append("</h3>");
                }

                stb.Append("</td>");
                stb.Append("</tr>\r\n");

                stb.Append(Web_UI_Util.HTML_StartRow());
                stb.Append(Web_UI_Util.HTML_StartCell("tablecellfirstlast", 5, Web_UI_Util.HTML_Align.Center));

                // postOnTabClick makes tab changes post back to the page built by
                // PageNameWithConfigAttributes for this device.
                var tabs = new jqTabs(HtmlId("tabs"), PageNameWithConfigAttributes(pageName, deviceId))
                {
                    postOnTabClick = true
                };

                // The Settings tab content is only the literal text "Settings".
                var tabSettings = new Tab()
                {
                    tabTitle = "Settings",
                    tabDIVID = HtmlId("div_settings"),
                    tabContent = "Settings"
                };

                tabs.tabs.Add(tabSettings);
                                

                var tabSchema = new Tab()
                {
                    tabTitle = "Schema",
                    tabDIVID = HtmlId("div_schema"),
                    tabContent = BuildSchemaTabContent(pageName, isAdmin, tuyaDevice, tuyaDeviceDataPoint)
                };

                tabs.tabs.Add(tabSchema);

                // scheduleCount counts the schedules rendered; the Schedule tab is added only when
                // it is above zero.
                var scheduleContent = BuildScheduleTabContent(pageName, isAdmin, tuyaDevice, tuyaDeviceDataPoint as TuyaDeviceScheduleDataPoint, out int scheduleCount);

                if (scheduleCount > 0)
                {
                    var tabSchedule = new Tab()
                    {
                        tabTitle = "Schedule",
                        tabDIVID = HtmlId("div_schedule"),
                        tabContent = scheduleContent
                    };

                    tabs.tabs.Add(tabSchedule);
                }

                // The default tab is read from the device's volatile setting under the same
                // HtmlId("tabs") key; an empty value selects the Settings tab.
                var defaultTab = clsDevice.VolatileSettingGet(HtmlId("tabs"), String.Empty).ToString();

                if (String.IsNullOrEmpty(defaultTab))
                {
                    defaultTab = "div_settings";
                }

                tabs.defaultTab = defaultTab;
                stb.Append(tabs.Build());

                stb.Append("</td>");
                stb.Append("</tr>\r\n");
                stb.Append("</table>\r\n");
                stb.Append("<br><br>");

                // The Done button is placed in its own table below the tabs.
                stb.Append("<table><tr><td>");
                stb.Append("<div id='" + HtmlId("DoneDiv") + "'>");
                stb.Append(FormButton(pageName, HtmlId("Done"), "Done", true));
                stb.Append("</div>");
                stb.Append("</td></tr>");
                stb.Append("</table>");

                return stb.ToString();
            }
            catch (Exception ex)
            {
                Utilities.WriteErrorLog(this, "Unknown error in ConfigDevice: " + ex.Message);
                Utilities.WriteException(this, ex);
            }

            return String.Empty;
        }

        /// <summary>
        /// Wraps the ScheduleToHtml output in a table and a scrolling region and passes its
        /// schedule count out unchanged. pageName and isAdmin do not affect the content.
        /// </summary>
        private string BuildScheduleTabContent(string pageName, bool isAdmin, TuyaDevice tuyaDevice, TuyaDeviceScheduleDataPoint tuyaDeviceScheduleDataPoint, out int scheduleCount)
        {
            StringBuilder stb = new StringBuilder();

            stb.Append(Web_UI_Util.HTML_StartTable(0, -1, -1, "", "full_width_table_99_percent"));
            stb.Append(Web_UI_Util.HTML_StartRow());
            stb.Append(Web_UI_Util.HTML_StartCell("tablecellfirstlast", 4));
            stb.Append(clsPageBuilder.DivStart("div_schedule", ""));

            var scrollingRegion = new jqScrollingRegion("scrolling_schedule")
            {
                content = ScheduleToHtml(tuyaDevice, tuyaDeviceScheduleDataPoint, out scheduleCount)
            };

            stb.Append(scrollingRegion.Build());
            stb.Append(clsPageBuilder.DivEnd());

            stb.Append("</td>");
            stb.Append("</tr>\r\n");
            stb.Append("</table>\r\n");

            return stb.ToString();
        }

        /// <summary>
        /// Wraps SchemaToHtml output in a table and a scrolling region; the content depends only on
        /// tuyaDevice.
        /// </summary>
        private string BuildSchemaTabContent(string pageName, bool isAdmin, TuyaDevice tuyaDevice, TuyaDeviceDataPoint tuyaDeviceDataPoint)
        {
            StringBuilder stb = new StringBuilder();

            stb.Append(Web_UI_Util.HTML_StartTable(0, -1, -1, "", "full_width_table_99_percent"));
            stb.Append(Web_UI_Util.HTML_StartRow());
            stb.Append(Web_UI_Util.HTML_StartCell("tablecellfirstlast", 4));
            stb.Append(clsPageBuilder.DivStart("div_schema", ""));

            var scrollingRegion = new jqScrollingRegion("scrolling_schema")
            {
                content = SchemaToHtml(tuyaDevice)
            };

            stb.Append(scrollingRegion.Build());
            stb.Append(clsPageBuilder.DivEnd());

            stb.Append("</td>");
            stb.Append("</tr>\r\n");
            stb.Append("</table>\r\n");

            return stb.ToString();
        }



        /// <summary>
        /// Each section is serialised as indented JSON, with newlines turned into &lt;br&gt; and
        /// double spaces into &amp;nbsp;&amp;nbsp; so the indentation shows in HTML. Each section
        /// has its own empty catch, so a failed cast or serialisation drops only that section's
        /// body and keeps its heading and the remaining sections.
        /// </summary>
        private string SchemaToHtml(TuyaDevice tuyaDevice, int indent = 0)
        {
            StringBuilder stb = new StringBuilder();
            stb.Append("Device Schema:<br>");
            try
            {
                // The cast requires DeviceSchema to be a List of string-keyed dictionaries;
                // DeviceUpdates below needs the same shape, and ProductSchema needs a single
                // dictionary.
                var prettySchema = JsonConvert.SerializeObject((List<Dictionary<string, object>>)tuyaDevice.DeviceSchema, Newtonsoft.Json.Formatting.Indented).Replace("\n", "<br>").Replace("  ", "&nbsp;&nbsp;");
                stb.Append(prettySchema);
            }
            catch
            {
            }

            stb.Append("<br><br>Product Schema:<br>");
            try
            {
                var prettyProductSchema = JsonConvert.SerializeObject((Dictionary<string, object>)tuyaDevice.ProductSchema, Newtonsoft.Json.Formatting.Indented).Replace("\n", "<br>").Replace("  ", "&nbsp;&nbsp;");
                stb.Append(prettyProductSchema);
            }
            catch
            {
            }

            stb.Append("<br><br>Device Upgrade Info:<br>");
            try
            {
                var prettyUpdates = JsonConvert.SerializeObject((List<Dictionary<string, object>>)tuyaDevice.DeviceUpdates, Newtonsoft.Json.Formatting.Indented).Replace("\n", "<br>").Replace("  ", "&nbsp;&nbsp;");
                stb.Append(prettyUpdates);
            }
            catch
            {
            }

            // The Last Status section, heading included, appears only when a status has been
            // recorded.
            var lastStatus = tuyaDevice.LastStatus;
            if (lastStatus != null)
            {
                stb.Append("<br><br>Last Status Reported:<br>");
                try
                {
                    var prettyLastStatus = JsonConvert.SerializeObject(lastStatus, Newtonsoft.Json.Formatting.Indented).Replace("\n", "<br>").Replace("  ", "&nbsp;&nbsp;");
                    stb.Append(prettyLastStatus);
                }
                catch
                {
                }
            }

            return stb.ToString();
        }

        /// <summary>
        /// A null schedule data point means the whole device is shown. Every schedule data point is
        /// rendered under a "Child Device Type" heading, and the count is the number found,
        /// possibly 0. A given data point is rendered alone with a count of 1.
        /// </summary>
        private string ScheduleToHtml(TuyaDevice tuyaDevice, TuyaDeviceScheduleDataPoint tuyaDeviceScheduleDataPoint, out int scheduleCount)
        {
            if (tuyaDeviceScheduleDataPoint == null)
            {
                StringBuilder stb = new StringBuilder();
                scheduleCount = 0;

                // Scans the device's data points in enumeration order, so the headings come out in
                // that order.
                foreach (TuyaDeviceDataPoint dataPoint in tuyaDevice.TuyaDeviceDataPoints)
                {
                    if (dataPoint is TuyaDeviceScheduleDataPoint scheduleDataPoint)
                    {
                        stb.AppendFormat("Child Device Type: {0}<br>", dataPoint.Code);
                        stb.Append(ScheduleToHtml(scheduleDataPoint));
                        stb.Append("<br><br>");
                        scheduleCount++;
                    }
                }

                return stb.ToString();
            }

            scheduleCount = 1;
            return ScheduleToHtml(tuyaDeviceScheduleDataPoint);
        }

        /// <summary>
        /// Renders a header row and one row per schedule entry, using runs of &amp;nbsp; to align
        /// the columns. The cycleTime code adds Open Time and Off Time columns, and CycleEntry rows
        /// fill them. An exception is logged and the text built so far is returned.
        /// </summary>
        private string ScheduleToHtml(TuyaDeviceScheduleDataPoint tuyaDeviceScheduleDataPoint)
        {
            StringBuilder stb = new StringBuilder();
            try
            {
                var schedule = tuyaDeviceScheduleDataPoint.Schedule;

                stb.Append("Switch&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Days&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Start Time&nbsp;&nbsp;&nbsp;&nbsp;End Time");
                if (tuyaDeviceScheduleDataPoint.Code == "cycleTime")
                {
                    stb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Open Time&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;Off Time");
                }

                // A null schedule returns only the header, without a trailing <br>.
                if (schedule == null)
                {
                    return stb.ToString();
                }

                stb.Append("<br>");

                foreach (ScheduleEntry entry in schedule)
                {
                    // Numbers and times are zero-padded to two digits, e.g. switch 3 is "03" and
                    // 7:05 is "07:05".
                    stb.AppendFormat("{0}", entry.SwitchNumber.ToString("D2"));
                    stb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                    stb.Append(ScheduleDaysToString(entry.Days));
                    stb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                    stb.AppendFormat("{0}:{1}", entry.StartTime.Hour.ToString("D2"), entry.StartTime.Minute.ToString("D2"));
                    stb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                    stb.AppendFormat("{0}:{1}", entry.EndTime.Hour.ToString("D2"), entry.EndTime.Minute.ToString("D2"));

                    if (entry is CycleEntry cycleEntry)
                    {
                        stb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                        stb.AppendFormat("{0}:{1}", cycleEntry.OpenTime.Hour.ToString("D2"), cycleEntry.OpenTime.Minute.ToString("D2"));
                        stb.Append("&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;");
                        stb.AppendFormat("{0}:{1}", cycleEntry.OffTime.Hour.ToString("D2"), cycleEntry.OffTime.Minute.ToString("D2"));
                    }

                    stb.Append("<br>");
                }
            }
            catch (Exception ex)
            {
                Utilities.WriteExceptionLog(this, ex, "ScheduleToHtml");
            }

            // Turns the remaining plain spaces, such as those in "Start Time" or the padded day
            // names, into &nbsp; so HTML does not collapse the column padding.
            return stb.Replace(" ", "&nbsp;").ToString();
        }

        /// <summary>
        /// Gives a fixed width of nine characters so the Days column lines up. A single day is
        /// padded to the length of "Wednesday".
        /// </summary>
        private static string ScheduleDaysToString(ScheduleDays days)
        {
            // No day bits set marks a one-time entry.
            if (days == 0)
            {
                return "OneTime  ";
            }

            switch (days)
            {
                case ScheduleDays.Sunday:
                    return "Sunday   ";
                case ScheduleDays.Monday:
                    return "Monday   ";
                case ScheduleDays.Tuesday:
                    return "Tuesday  ";
                case ScheduleDays.Wednesday:
                    return "Wednesday";
                case ScheduleDays.Thursday:
                    return "Thursday ";
                case ScheduleDays.Friday:
                    return "Friday   ";
                case ScheduleDays.Saturday:
                    return "Saturday ";
                default:
                    StringBuilder stb = new StringBuilder();
                    // For a combination of days, builds a Sunday-to-Saturday mask with a letter
                    // for each set day and "*" otherwise, plus two spaces. For example, Monday
                    // with Friday gives "*M***F*" followed by two spaces.
                    stb.Append((days & ScheduleDays.Sunday) != 0 ? "S" : "*");
                    stb.Append((days & ScheduleDays.Monday) != 0 ? "M" : "*");
                    stb.Append((days & ScheduleDays.Tuesday) != 0 ? "T" : "*");
                    stb.Append((days & ScheduleDays.Wednesday) != 0 ? "W" : "*");
                    stb.Append((days & ScheduleDays.Thursday) != 0 ? "T" : "*");
                    stb.Append((days & ScheduleDays.Friday) != 0 ? "F" : "*");
                    stb.Append((days & ScheduleDays.Saturday) != 0 ? "S" : "*");
                    stb.Append("  ");
                    return stb.ToString();
            }
        }
    }
}
