/*
 * Drives the plug-in's four event actions by posting form data in the query-string shape the
 * host's action page sends, then running, formatting or querying the action held for a uid. Most
 * tests type commands such as "action 1 5 post ..." into harness.Run, where the harness keeps the
 * last named action current, so a later bare "post", "format" or "run" applies to it. The others
 * build a PostedAction, which calls ActionProcessPostUI directly and feeds each DataOut back as
 * the next DataIn, so each post builds on the last. The kept bytes are then rebuilt as
 * configuration data, or the socket's schedule data point is read after a run.
 */
using System;
using System.Linq;
using System.Web;
using HomeSeerAPI;
using TuyaSmart.Device.DataPoints;
using Xunit;

namespace HSPI_RendarenTuya.Tests
{
    /// <summary>
    /// The event actions: the flash sequence (1) and the socket schedule actions (2 add, 3 remove,
    /// 4 clear), through the host's action commands, or through ActionProcessPostUI where the kept
    /// data is read back.
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// Sets the lights tag as the target of action 1 for uid 5. Form keys end in _uid_action,
        /// and value-select keys add _ID with the uid again.
        /// </summary>
        private const string FLASH = "TargetSelect_5_1=Tag:lights";

        /// <summary>
        /// Posts to action (ta, uid) as the host does, keeping DataOut as the next DataIn, and
        /// reads the kept data back.
        /// </summary>
        private sealed class PostedAction
        {
            private readonly Harness harness;
            /// <summary>
            /// Post writes each DataOut into DataIn here, so the next post and Schedule both start
            /// from the latest kept bytes.
            /// </summary>
            internal IPlugInAPI.strTrigActInfo Info;

            /// <summary>
            /// A new action of uid 5, with that many schedule entries added one post at a time.
            /// </summary>
            internal PostedAction(Harness harness, int ta, int entries = 0)
            {
                this.harness = harness;
                // Uid 5 matches the _5_ in every key these tests post; evRef is given the same
                // number.
                Info = new IPlugInAPI.strTrigActInfo { evRef = 5, UID = 5, TANumber = ta };
                // Each post with AddSchedule adds one entry, so the count asked for is reached one
                // post at a time, leaving that many default entries before the test's own posts.
                for (int i = 0; i < entries; i++)
                {
                    Post("AddSchedule_5_2=1");
                }
            }

            internal byte[] Post(string data)
            {
                // The string is parsed as the host parses a posted form. DataOut replaces DataIn
                // even when the post changes nothing, which lets
                // InvalidPostsLeaveTheActionUnchanged compare the bytes before and after.
                Info.DataIn = harness.Plugin.ActionProcessPostUI(HttpUtility.ParseQueryString(data), Info).DataOut;
                return Info.DataIn;
            }

            internal SocketTimeActionConfigurationData Schedule
            {
                // Rebuilds configuration data from the current DataIn; the tests read it only for
                // action 2, whose data is a socket time schedule.
                get { return (SocketTimeActionConfigurationData)ActionConfigurationData.GetActionConfigurationData(Info, harness.Plugin); }
            }

            internal ScheduleEntry[] Entries
            {
                // The schedule array ends at its first null, so only filled slots are returned:
                // three added entries with one deleted give two.
                get { return Schedule.Schedule.TakeWhile(e => e != null).ToArray(); }
            }
        }

        private static ScheduleEntry[] SocketSchedule(Harness harness, int index)
        {
            // Reads the socket's schedule data point straight from the account mappings; it is
            // null once a remove or clear has emptied it.
            return ((TuyaDeviceScheduleDataPoint)harness.Data.AccountMappings.GetTuyaDeviceById("socket01").TuyaDeviceDataPoints[index]).Schedule;
        }

        [Fact]
        public void FlashActionIsBuiltPostedAndSendsTheSequenceToTheBulb()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // Action numbers run from 1 to 4, and each name is compared after its first ": "
                // separator.
                Assert.Equal(4, harness.Plugin.ActionCount());
                Assert.Equal(new[] { "Set a bulb flash sequence", "Add to a device schedule", "Remove from a device schedule", "Clear a device schedule" },
                    Enumerable.Range(1, 4).Select(n => harness.Plugin.get_ActionName(n).Split(": ")[1]));
                // Bulb point 7 is the flash-scene child; it is offered in the action's target
                // list, and the bulb's point 5 is not.
                int scene = harness.Ref("bulb01:7");

                // Opens the flash action for uid 5 and returns its UI HTML.
                string ui = harness.Run("action 1 5");
                Assert.Contains($"<option value='HomeSeer:{scene}'>", ui);
                Assert.DoesNotContain($"HomeSeer:{harness.Ref("bulb01:5")}'", ui);
                Assert.Contains("name='FlashRateValueSelect_5_1_ID5'", ui);
                Assert.Contains("name='Rgb_0_ColorPicker_5_1_ID5'", ui);
                Assert.Equal("False", harness.Run("configured"));

                // Posts two targets joined by "|", a HomeSeer device and a tag, together with mode
                // 2, rate 40 and one green colour.
                harness.Run($"post TargetSelect_5_1=HomeSeer:{scene}|Tag:lights&FlashModeValueSelect_5_1_ID5=2&FlashRateValueSelect_5_1_ID5=40&Rgb_0_ColorPicker_5_1_ID5=00ff00");
                Assert.Contains($"<option value='HomeSeer:{scene}' selected>", harness.Run("action 1 5 ui"));
                // Format shows the value that will be sent; it ends with the posted colour 00ff00,
                // and the default scene is #1.
                Assert.Equal("Set Scene #1 on the Targetted Devices to ffff280200ff00", harness.Run("format"));
                Assert.Equal("True", harness.Run("configured"));
                // refs says whether the action refers to a device: yes for the scene child, no for
                // the bulb's root.
                Assert.Equal("True", harness.Run($"refs {scene}"));
                Assert.Equal("False", harness.Run($"refs {harness.Ref("bulb01")}"));

                // run executes the action and reports success, after which the bulb's point 7
                // holds the same value format showed.
                Assert.Equal("True", harness.Run("run"));
                Assert.Equal("ffff280200ff00", harness.Data.AccountMappings.GetTuyaDeviceById("bulb01").TuyaDeviceDataPoints[7].CurrentValue);

                // Setting all six colour pickers to black turns the action back to not configured.
                harness.Run("post " + string.Join("&", Enumerable.Range(0, 6).Select(i => $"Rgb_{i}_ColorPicker_5_1_ID5=000000")));
                Assert.Equal("False", harness.Run("configured"));
            }
        }

        [Fact]
        public void ScheduleActionsAddRemoveAndClearTheSocketSchedule()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // Point 101 is the socket's normal schedule and is offered as a target, while
                // point 102 is not.
                int normal = harness.Ref("socket01:101");
                // {0} is the uid_action suffix and {1} the uid for the _ID key. The entry is
                // switch 2 on days 2|4 from 07:00 to 08:30.
                string entry = "SwitchNumber_0_ValueSelect_{0}_ID{1}=2&Days_0__{0}=2|4&StartTime_0__{0}=07:00&EndTime_0__{0}=08:30";

                string ui = harness.Run("action 2 6");
                Assert.Contains($"<option value='HomeSeer:{normal}'>", ui);
                Assert.DoesNotContain($"HomeSeer:{harness.Ref("socket01:102")}'", ui);
                Assert.Contains("name='AddSchedule_6_2'", ui);
                // Targets point 101 and adds one empty entry, which the next post fills in.
                harness.Run($"post TargetSelect_6_2=HomeSeer:{normal}&AddSchedule_6_2=1");
                harness.Run("post " + string.Format(entry, "6_2", 6));
                Assert.Contains("name='StartTime_0__6_2' id='StartTime_0__6_2' value='07:00'", harness.Run("action 2 6 ui"));
                Assert.Equal("True", harness.Run("configured"));
                Assert.Equal("True", harness.Run("run"));
                ScheduleEntry added = Assert.Single(SocketSchedule(harness, 101));
                // Days 2 and 4 come back as Monday and Tuesday, and both times round-trip as
                // hh:mm.
                Assert.Equal(((byte)2, ScheduleDays.Monday | ScheduleDays.Tuesday, "07:00", "08:30"),
                    (added.SwitchNumber, added.Days, $"{added.StartTime.ToTimeSpan():hh\\:mm}", $"{added.EndTime.ToTimeSpan():hh\\:mm}"));

                // Action 3 for uid 7 removes an entry with the same fields; the socket then has
                // none left, so its schedule reads null.
                harness.Run($"action 3 7 post TargetSelect_7_3=HomeSeer:{normal}&AddSchedule_7_3=1");
                harness.Run("post " + string.Format(entry, "7_3", 7));
                Assert.Equal("True", harness.Run("run"));
                Assert.Null(SocketSchedule(harness, 101));

                // Running the uid 6 add action again puts the entry back, so the clear below has
                // something to clear.
                harness.Run("action 2 6 run");
                Assert.NotNull(SocketSchedule(harness, 101));
                // The clear action has no entries to fill and counts as configured as soon as a
                // target is posted.
                Assert.Equal("False", harness.Run("action 4 8 configured"));
                harness.Run($"post TargetSelect_8_4=HomeSeer:{normal}");
                Assert.Equal("True", harness.Run("configured"));
                Assert.Equal("True", harness.Run("run"));
                Assert.Null(SocketSchedule(harness, 101));
            }
        }

        [Fact]
        public void PostedTagsRecordTheActionsThatUseThem()
        {
            using (Harness harness = new Harness())
            {
                harness.Run("action 1 5 post TargetSelect_5_1=Tag:lights|Tag:hall");
                harness.Run("action 4 9 post TargetSelect_9_4=Tag:lights|HomeSeer:3");
                // lights is used by uid 5 and uid 9, and hall only by uid 5.
                Assert.Equal(2, harness.Plugin.IsTagInUseByAction("lights"));
                Assert.Equal(1, harness.Plugin.IsTagInUseByAction("hall"));

                // Reposting uid 5's target replaces its tags rather than adding to them, and
                // posting the same target twice counts it only once.
                harness.Run("action 1 5 post TargetSelect_5_1=Tag:hall");
                harness.Run("action 1 5 post TargetSelect_5_1=Tag:hall");
                Assert.Equal(1, harness.Plugin.IsTagInUseByAction("lights"));
                Assert.Equal(1, harness.Plugin.IsTagInUseByAction("hall"));
                Assert.Equal(0, harness.Plugin.IsTagInUseByAction("garden"));
            }
        }

        [Theory]
        [InlineData(2, "Add to Random Schedule schedule on the lights")]
        [InlineData(3, "Remove from Random Schedule schedule on the lights")]
        [InlineData(4, "Clear Random Schedule schedule on the lights")]
        public void FormatDescribesTheScheduleTypeAndTargets(int ta, string expected)
        {
            using (Harness harness = new Harness())
            {
                // randomTime selects the random schedule type, and the tag target is described by
                // the tag's name.
                harness.Run($"action {ta} 6 post TargetSelect_6_{ta}=Tag:lights&ScheduleTypeValueSelect_6_{ta}_ID6=randomTime");
                Assert.Equal(expected, harness.Run("format"));
            }
        }

        [Fact]
        public void FlashScenesTwoAndFourCarrySixColoursTheOthersOne()
        {
            using (Harness harness = new Harness())
            {
                // Scene 4 carries six colours, so a sixth picker (index 5) appears in the UI and
                // the value is longer than scene 3's.
                harness.Run($"action 1 5 post {FLASH}&FlashSceneValueSelect_5_1_ID5=flash_scene_4");
                Assert.Equal("Set Scene #4 on the lights to ffff3201ff000000ff000000ffffff0000ffffffffff", harness.Run("format"));
                Assert.Contains("name='Rgb_5_ColorPicker_5_1_ID5'", harness.Run("action 1 5 ui"));

                // Scene 3 takes one colour, so only picker 0 is shown.
                harness.Run("post FlashSceneValueSelect_5_1_ID5=flash_scene_3");
                Assert.Equal("Set Scene #3 on the lights to ffff3201ff0000", harness.Run("format"));
                Assert.DoesNotContain("Rgb_1_", harness.Run("action 1 5 ui"));
            }
        }

        [Theory]
        [InlineData(1, "FlashSceneValueSelect_5_1_ID5=flash_scene_9")]
        [InlineData(1, "FlashRateValueSelect_5_1_ID5=256")]
        [InlineData(1, "FlashRateValueSelect_5_1_ID5=fast")]
        [InlineData(1, "FlashModeValueSelect_5_1_ID5=5")]
        [InlineData(1, "Rgb_0_ColorPicker_5_1_ID5=1000000")]
        [InlineData(1, "Rgb_0_ColorPicker_5_1_ID5=green")]
        [InlineData(1, "Rgb_0_ColorPicker_5_1_ID5=ffffffffff")]
        [InlineData(2, "SwitchNumber_0_ValueSelect_5_2_ID5=9")]
        [InlineData(2, "SwitchNumber_0_ValueSelect_5_2_ID5=two")]
        public void InvalidPostsLeaveTheActionUnchanged(int ta, string data)
        {
            using (Harness harness = new Harness())
            {
                // One entry is added so the switch-number key for entry 0 has an entry to apply
                // to.
                PostedAction action = new PostedAction(harness, ta, 1);
                byte[] before = action.Post($"TargetSelect_5_{ta}=Tag:lights");
                // The rows give scene 9, rate 256 or a word, mode 5, a colour past six hex digits
                // or not hex, and switch 9 or a word. Each must leave the kept bytes equal to
                // those after the valid target post.
                Assert.Equal(before, action.Post(data));
            }
        }

        [Fact]
        public void DeletedEntriesAreCompactedAndAddedEntriesGoLast()
        {
            using (Harness harness = new Harness())
            {
                PostedAction action = new PostedAction(harness, 2, 3);
                // Entries 1 and 2 get start hours 1 and 2 in the same post that deletes entry 0,
                // and both move up to slots 0 and 1.
                action.Post("StartTime_1__5_2=01:00&StartTime_2__5_2=02:00&DeleteSchedule_0__5_2=1");
                Assert.Equal(new[] { 1, 2 }, action.Entries.Select(e => e.StartTime.Hour));

                // Deleting slot 0 (hour 1) while adding leaves hour 2 first and the new entry,
                // whose start hour is 0, last.
                action.Post("DeleteSchedule_0__5_2=1&AddSchedule_5_2=1");
                Assert.Equal(new[] { 2, 0 }, action.Entries.Select(e => e.StartTime.Hour));
            }
        }

        [Fact]
        public void PostedDaysReplaceTheEntrysDays()
        {
            using (Harness harness = new Harness())
            {
                PostedAction action = new PostedAction(harness, 2, 1);
                // Day value 4 in the second post replaces 2|4 rather than merging with it, leaving
                // Tuesday alone.
                action.Post("Days_0__5_2=2|4");
                action.Post("Days_0__5_2=4");
                Assert.Equal(ScheduleDays.Tuesday, action.Entries[0].Days);
            }
        }

        [Fact]
        public void ChangingTheScheduleTypeConvertsTheEntriesWithinItsLimit()
        {
            using (Harness harness = new Harness())
            {
                PostedAction action = new PostedAction(harness, 2, 30);
                // Entry 0 gets switch 3, day 64 (Saturday) and end time 08:30 in the same post
                // that changes the type to cycleTime, and those fields carry into the converted
                // entry.
                action.Post("TargetSelect_5_2=Tag:lights&SwitchNumber_0_ValueSelect_5_2_ID5=3&Days_0__5_2=64&EndTime_0__5_2=08:30&ScheduleTypeValueSelect_5_2_ID5=cycleTime");
                // Open and off times are fields of the cycle entry. Even with the add in this
                // post, the thirty entries end as 25, the count this type keeps.
                action.Post("OpenTime_0__5_2=00:10&OffTime_0__5_2=00:20&AddSchedule_5_2=1");
                CycleEntry first = Assert.IsType<CycleEntry>(action.Entries[0]);
                Assert.Equal(((byte)3, ScheduleDays.Saturday, 8, 10, 20), (first.SwitchNumber, first.Days, first.EndTime.Hour, first.OpenTime.Minute, first.OffTime.Minute));
                Assert.Equal(25, action.Entries.Length);
                Assert.True(action.Schedule.IsValid);

                // Back on normalTime, entry 0 keeps switch 3 but is no longer a cycle entry, and
                // an add now takes the count past 25 to 26.
                action.Post("ScheduleTypeValueSelect_5_2_ID5=normalTime");
                action.Post("AddSchedule_5_2=1");
                Assert.Equal(26, action.Entries.Length);
                Assert.IsNotType<CycleEntry>(action.Entries[0]);
                Assert.Equal(3, action.Entries[0].SwitchNumber);
            }
        }
    }
}
