/*
 * Drives the plug-in's device configuration page and its posts through the Harness command
 * interface, and checks the HTML or callback keyword each returns. Each test builds a Harness over
 * a cloud JSON text, usually starts accounts and synchronises with StartWithDevices, then runs
 * "config <ref>" or "configpost <ref> <form fields>". Page turns a Tuya address into its HomeSeer
 * ref and normalises non-breaking spaces, so fixed-width schedule rows can be matched as plain
 * text. Email tests read the host log, where sending is only recorded as a line.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HSPI_RendarenTuya.Tests
{
    /// <summary>
    /// The device configuration page (ConfigDevice) and its posts (ConfigDevicePost).
    /// </summary>
    public class DeviceConfigTests
    {
        /// <summary>
        /// The test cloud with socket01's timers set: normalTime one time 07:00-08:30, Monday
        /// 09:15-10:00 and Monday+Friday 18:05-19:45 (switch 2); cycleTime every day 06:00-22:00,
        /// open 00:30, off 01:15.
        /// </summary>
        static string CloudWithSchedules()
        {
            // Parsing a fresh copy of the shared cloud text means the edits below reach only this
            // test's cloud file.
            JObject cloud = JObject.Parse(Harness.CloudJson);
            // The JSONPath filter picks socket01 by its id inside the first account. A missing
            // device gives a null token, and the next line then fails.
            JArray points = (JArray)cloud.SelectToken("accounts[0].devices[?(@.id=='socket01')].dataPoints");
            // points[1] and points[2] are positions in the dataPoints array, not the points'
            // "index" fields. Schedule values are stored as Base64 text of raw bytes, the form the
            // page decodes into rows.
            points[1]["value"] = Convert.ToBase64String(new byte[] { 1, 0, 7, 0, 8, 30, 1, 2, 9, 15, 10, 0, 2, 34, 18, 5, 19, 45 });
            points[2]["value"] = Convert.ToBase64String(new byte[] { 1, 127, 6, 0, 22, 0, 0, 30, 1, 15 });
            // Harness takes the cloud as text, so the edited object is serialised back.
            return cloud.ToString();
        }

        /// <summary>
        /// Looks the address up with harness.Ref, so the HomeSeer device must already exist.
        /// Replacing &amp;nbsp; lets the padded schedule columns compare as ordinary spaces.
        /// </summary>
        static string Page(Harness harness, string tuyaAddress)
        {
            return harness.Run("config " + harness.Ref(tuyaAddress)).Replace("&nbsp;", " ");
        }

        [Fact]
        public void MappedDevicePageShowsNameSchemaTabsAndScheduleTab()
        {
            using (Harness harness = new Harness(CloudWithSchedules()))
            {
                harness.StartWithDevices();
                // Switching plug01's first child off, to value 0, gives the plug a status report
                // for its root page to show further down.
                harness.Run("control " + harness.Ref("plug01:1") + " 0");

                // "(default)" in the Settings heading marks the tab the page opens on when none
                // has been posted for this device.
                string socket = Page(harness, "socket01");
                Assert.Contains("Garden Socket (" + harness.Ref("socket01") + ")", socket);
                Assert.Contains("<h3>Settings (default)</h3>", socket);
                Assert.Contains("<h3>Schema</h3>", socket);
                Assert.Contains("Device Schema:<br>[<br>", socket);
                Assert.Contains("\"code\": \"cycleTime\"", socket);
                Assert.Contains("\"productId\": \"socketProduct\"", socket);
                Assert.Contains("Device Upgrade Info:<br>[]", socket);
                // The root lists every schedule point; cycleTime adds open and off times.
                Assert.Contains("<h3>Schedule</h3>", socket);
                Assert.Contains("Child Device Type: normalTime", socket);
                Assert.Contains("Child Device Type: cycleTime", socket);
                // The cycleTime row repeats the normalTime columns and then adds the open and off
                // durations. Every column is padded to a fixed width, so the spacing must match
                // exactly.
                Assert.Contains("Open Time      Off Time<br>01            SMTWTFS       06:00         22:00         00:30          01:15<br>", socket);

                // The status the plug reported after it was switched off.
                Assert.Contains("Last Status Reported:<br>[<br>  {<br>    \"time\":", Page(harness, "plug01"));
                // The page is rendered again for each call; both calls must show the switch-off
                // report.
                Assert.Contains("\"1\": false", Page(harness, "plug01"));

                // A schedule child shows only its own point.
                string cycle = Page(harness, "socket01:102");
                // socket01:102 is the cycleTime child: its 00:30 open time appears, but no
                // normalTime row such as OneTime.
                Assert.Contains("00:30", cycle);
                Assert.DoesNotContain("OneTime", cycle);

                // A device without a schedule point has no Schedule tab; its upgrades are shown.
                string bulb = Page(harness, "bulb01");
                Assert.Contains("Hall Bulb (", bulb);
                Assert.Contains("\"version\": \"1.0.3\"", bulb);
                // No "Schedule" text at all means neither the tab nor its heading was rendered.
                Assert.DoesNotContain("Schedule", bulb);
                // bulb01 was never controlled in this test, so it has no status block.
                Assert.DoesNotContain("Last Status Reported:", bulb);
            }
        }

        [Fact]
        public void ScheduleDaysShowAsOneTimeOneDayNameOrLettersOfTheMix()
        {
            using (Harness harness = new Harness(CloudWithSchedules()))
            {
                harness.StartWithDevices();
                string page = Page(harness, "socket01:101");
                // The day column shows OneTime for a schedule set on no weekday and the full name
                // for a single day. Several days show a seven-character mask, Sunday first, with *
                // for unset days, so Monday plus Friday gives *M***F*.
                Assert.Contains("<br>01            OneTime       07:00         08:30<br>", page);
                Assert.Contains("<br>01            Monday        09:15         10:00<br>", page);
                Assert.Contains("<br>02            *M***F*       18:05         19:45<br>", page);
            }
        }

        [Fact]
        public void PostedTabIsWhereThePageOpensNextAndDoneSaves()
        {
            using (Harness harness = new Harness(CloudWithSchedules()))
            {
                harness.StartWithDevices();
                int socket = harness.Ref("socket01");
                // Posting a tab id answers CallbackOnce, so the page is fetched again, and stores
                // the tab for this device.
                Assert.Equal("CallbackOnce", harness.Run($"configpost {socket} RendarenTuya_tabs=div_schedule"));
                Assert.Contains("data-default-tab='div_schedule'", harness.Run($"config {socket}"));
                Assert.Contains("<h3>Schedule (default)</h3>", harness.Run($"config {socket}"));
                // The tab is kept for that device only.
                Assert.Contains("data-default-tab='div_settings'", harness.Run($"config {harness.Ref("plug01")}"));
                // Done answers DoneAndSave while a Tuya device stands behind the ref.
                Assert.Equal("DoneAndSave", harness.Run($"configpost {socket} RendarenTuya_Done=Done"));
            }
        }

        [Fact]
        public void DeviceWithoutTuyaDeviceCancelsAndNewDeviceGetsEmptyPage()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                int plug = harness.Ref("plug01");
                // Even with plug01 synchronised, this direct call with these arguments returns an
                // empty page.
                Assert.Equal(string.Empty, harness.Plugin.ConfigDevice(plug, "admin", 2, true));

                // After a restart the accounts are not started, so no Tuya device is behind it.
                harness.Restart();
                // The host's devices survive the restart in the folder, so the ref is unchanged.
                Assert.Equal(plug, harness.Ref("plug01"));
                // With no Tuya device behind the ref, Done cancels instead of saving.
                Assert.Equal("DoneAndCancel", harness.Run($"configpost {plug} RendarenTuya_Done=Done"));
                Assert.Equal(string.Empty, harness.Run($"config {plug}"));
            }
        }

        /// <summary>
        /// Rows: no Gmail settings uses the account address; Gmail on with a user sends from that
        /// user; Gmail off ignores the user; Gmail on with a blank user falls back to the account
        /// address.
        /// </summary>
        [Theory]
        [InlineData("", "", "someone@example.com")]
        [InlineData("True", "me@gmail.example", "me@gmail.example")]
        [InlineData("False", "me@gmail.example", "someone@example.com")]
        [InlineData("True", " ", "someone@example.com")]
        public void SendMailsTheSchemaFromTheGmailUserOrTheAccountAddress(string useGmail, string gmailUser, string address)
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // An empty useGmail leaves the INI settings unset, as in the first row.
                if (useGmail != "")
                {
                    harness.Host.Application.SaveINISetting("Settings", "gEmailUseGmail", useGmail, "");
                    harness.Host.Application.SaveINISetting("Settings", "gGmailUser", gmailUser, "");
                }
                // Send answers CallbackOnce; the mail itself only appears as a "would send" log
                // line.
                Assert.Equal("CallbackOnce", harness.Run($"configpost {harness.Ref("bulb01")} RendarenTuya_Send=1"));
                Assert.True(harness.Logged("SendEmail: would send to=schema@vendor.example from=" + address + " cc= bcc= subject=Tuya Schema for Product ID bulbProduct attach= body=Device Schema:<br>[<br>"));
                // The log keeps the raw body, so its indentation is still &nbsp; here, unlike in
                // Page.
                Assert.True(harness.Logged("&nbsp;&nbsp;&nbsp;&nbsp;\"code\": \"flash_scene_1\","));
            }
        }

        [Fact]
        public void SendWithoutAnAddressMailsNothingAndCallsThePageBack()
        {
            JObject cloud = JObject.Parse(Harness.CloudJson);
            // The second account's user becomes a single space, leaving no sender address.
            cloud["accounts"][1]["user"] = " ";
            using (Harness harness = new Harness(cloud.ToString()))
            {
                harness.Plugin.StartAccounts();
                // Account 44 is added already marked verified, then saved and restarted so a
                // worker starts for it.
                harness.Data.AccountState.AddAccount(new Account(new TuyaSmart.TuyaCredentials(44, " ", "pass2"),
                    new Dictionary<string, string> { [ConfigPage.ENC_VERIFIED] = "True" }));
                harness.Plugin.SaveAccounts();
                harness.Plugin.StartAccounts();
                // Account ids are the country code, a dash and the user, so this one is "44- ".
                harness.Sync("44- ");
                int plug = harness.Ref("plug03");
                // DeviceExistsAddressFull answers -1 for an unknown address, so plug03 must have
                // been created.
                Assert.NotEqual(-1, plug);
                Assert.Equal("CallbackOnce", harness.Run($"configpost {plug} RendarenTuya_Send=1"));
                // No SendEmail line of any kind was logged, yet the page is still called back.
                Assert.False(harness.Logged("SendEmail"));
            }
        }
    }
}
