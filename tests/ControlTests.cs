/*
 * Checks that HomeSeer controls on child devices reach the held Tuya data points and that each
 * child's HomeSeer value follows. Single controls are typed as harness commands, "control ref
 * value" for buttons and sliders and "controltext" for text boxes, or built with Control and sent
 * through the host's CAPIControlsHandler. One test calls SetIOMulti directly to see how a batch is
 * grouped. Held reads a data point's current value from the account mappings, while Value and Text
 * read what HomeSeer shows, so most tests check both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HomeSeerAPI;
using TuyaSmart.Device;
using Xunit;

namespace HSPI_RendarenTuya.Tests
{
    /// <summary>
    /// HomeSeer controls reaching Tuya devices through the plug-in's SetIOMulti.
    /// </summary>
    public class ControlTests
    {
        /// <summary>
        /// Control values just above int.MinValue select the Down and Up buttons and the number
        /// box, as the replies naming Button 'Up' and 'Down' show.
        /// </summary>
        const int DOWN = int.MinValue + 1;
        const int UP = int.MinValue + 2;
        const int NUMBER_BOX = int.MinValue + 3;

        static object Held(Harness harness, string deviceId, int index)
        {
            return harness.Data.AccountMappings.GetTuyaDeviceById(deviceId).TuyaDeviceDataPoints[index].CurrentValue;
        }

        static string Text(Harness harness, string address)
        {
            return harness.Host.Application.DeviceString(harness.Ref(address));
        }

        /// <summary>
        /// The device's control of that type, as HomeSeer hands it on with the given value.
        /// </summary>
        static CAPI.CAPIControl Control(Harness harness, string address, Enums.CAPIControlType type, double value)
        {
            // Takes the first control of that type. A single-value control must also match the
            // value, so fixed-value buttons pick the right one, while range controls such as
            // sliders and pickers accept any value, which is then written into the control.
            CAPI.CAPIControl control = harness.Host.Application.CAPIGetControl(harness.Ref(address)).First(c => c.ControlType == type && (!c.SingleRangeEntry || c.ControlValue == value));
            control.ControlValue = value;
            return control;
        }

        static void Send(Harness harness, params CAPI.CAPIControl[] controls)
        {
            // Fails the test unless the host reports that the controls were handled.
            Assert.True(harness.Host.Application.CAPIControlsHandler(controls));
        }

        [Fact]
        public void OnOffButtonsSwitchThePlugAndTheChildFollowsItsReport()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                int child = harness.Ref("plug01:1");

                // On is 255 and Off is 0, and the reply starts with the button's label.
                Assert.StartsWith("Sent Button 'On'", harness.Run($"control {child} 255"));
                // The Tuya point holds a bool, while the child shows 255 or 0.
                Assert.Equal(true, Held(harness, "plug01", 1));
                Assert.Equal(255, harness.Value("plug01:1"));

                Assert.StartsWith("Sent Button 'Off'", harness.Run($"control {child} 0"));
                Assert.Equal(false, Held(harness, "plug01", 1));
                Assert.Equal(0, harness.Value("plug01:1"));
            }
        }

        [Theory]
        [InlineData("control", "ValuesRangeSlider", 300)]
        [InlineData("controltext", "TextBox_Number", 420)]
        public void BrightnessSliderAndNumberBoxSetTheBulb(string command, string control, int value)
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // The slider and the number box both reach point 3; Convert.ToInt64 lets the held
                // number be compared whatever integer type it comes back as.
                Assert.StartsWith("Sent " + control, harness.Run($"{command} {harness.Ref("bulb01:3")} {value}"));
                Assert.Equal(value, Convert.ToInt64(Held(harness, "bulb01", 3)));
                Assert.Equal(value, harness.Value("bulb01:3"));
            }
        }

        [Fact]
        public void BrightnessStepButtonsMoveByOnePercentOfTheRange()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                int child = harness.Ref("bulb01:3");
                // Gives a known starting brightness of 500.
                harness.Run($"control {child} 500");

                // Range 10..1000: a step of 9.9, and the result is cut to a whole number.
                Assert.StartsWith("Sent Button 'Up'", harness.Run($"control {child} {UP}"));
                Assert.Equal(509L, Convert.ToInt64(Held(harness, "bulb01", 3)));
                Assert.Equal(509, harness.Value("bulb01:3"));

                // From 509, a step down of 9.9 gives 499.1, which is cut to 499.
                Assert.StartsWith("Sent Button 'Down'", harness.Run($"control {child} {DOWN}"));
                Assert.Equal(499L, Convert.ToInt64(Held(harness, "bulb01", 3)));
                Assert.Equal(499, harness.Value("bulb01:3"));
            }
        }

        [Fact]
        public void TheNumberBoxMarkerAloneChangesNothing()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                harness.Run($"control {harness.Ref("bulb01:3")} {NUMBER_BOX}");
                Assert.Equal(500L, Convert.ToInt64(Held(harness, "bulb01", 3)));
            }
        }

        [Fact]
        public void ColourPickerSetsTheBulbColourAndTheChildValue()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // The picker sends 0x12AB34; the held string starts with those hex digits, and the
                // child shows the same number and the text 12ab34.
                Send(harness, Control(harness, "bulb01:5", Enums.CAPIControlType.Color_Picker, 0x12AB34));
                Assert.StartsWith("12ab34", ((string)Held(harness, "bulb01", 5)).ToLowerInvariant());
                Assert.Equal(0x12AB34, harness.Value("bulb01:5"));
                Assert.Equal("12ab34", Text(harness, "bulb01:5").ToLowerInvariant());
            }
        }

        [Theory]
        [InlineData(0)]             // black from the picker
        [InlineData(0x1000000)]     // past 24 bits
        public void ColourPickerIgnoresBlackAndValuesPast24Bits(int value)
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                Send(harness, Control(harness, "bulb01:5", Enums.CAPIControlType.Color_Picker, value));
                // Point 5 still holds the value it had before the control was sent.
                Assert.Equal("ff8000001effff", Held(harness, "bulb01", 5));
            }
        }

        [Fact]
        public void ColourStepButtonsMoveEachChannelByOne()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                int child = harness.Ref("bulb01:5");
                // Starts all three channels at 0x80.
                Send(harness, Control(harness, "bulb01:5", Enums.CAPIControlType.Color_Picker, 0x808080));

                Assert.StartsWith("Sent Button 'Up'", harness.Run($"control {child} {UP}"));
                // Up adds one to each channel, so 80 becomes 81.
                Assert.StartsWith("818181", (string)Held(harness, "bulb01", 5));
                Assert.Equal(0x818181, harness.Value("bulb01:5"));

                harness.Run($"control {child} {DOWN}");
                harness.Run($"control {child} {DOWN}");
                // Two Downs from 81 give 7f in each channel.
                Assert.StartsWith("7f7f7f", (string)Held(harness, "bulb01", 5));
                Assert.Equal(0x7F7F7F, harness.Value("bulb01:5"));
            }
        }

        [Theory]
        [InlineData(0xFFFF00, UP, "ffffff")]
        [InlineData(0x000001, DOWN, "000000")]
        public void ColourStepsPastEitherEndAreClampedTo24Bits(int from, int step, string expected)
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                Send(harness, Control(harness, "bulb01:5", Enums.CAPIControlType.Color_Picker, from));
                // The results show the whole 24-bit value is clamped, not each channel: 0xFFFF00
                // plus 0x010101 is 0x1010001, past 0xFFFFFF, so ffffff; 0x000001 minus 0x010101 is
                // below zero, so 000000.
                harness.Run($"control {harness.Ref("bulb01:5")} {step}");
                Assert.StartsWith(expected, (string)Held(harness, "bulb01", 5));
                Assert.Equal(Convert.ToInt32(expected, 16), harness.Value("bulb01:5"));
            }
        }

        [Fact]
        public void EnumButtonSetsTheWorkMode()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // Button value 2 selects the scene mode, and the child's value is that button's
                // number.
                Assert.StartsWith("Sent Button 'scene'", harness.Run($"control {harness.Ref("bulb01:2")} 2"));
                Assert.Equal("scene", Held(harness, "bulb01", 2));
                Assert.Equal(2, harness.Value("bulb01:2"));
            }
        }

        [Fact]
        public void TextBoxSetsAHexFlashSceneAndRefusesOtherText()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                int child = harness.Ref("bulb01:7");
                Assert.StartsWith("Sent TextBox_String", harness.Run($"controltext {child} 00ff00"));
                Assert.Equal("00ff00", Held(harness, "bulb01", 7));
                Assert.Equal("00ff00", Text(harness, "bulb01:7"));

                // zz is not hex, so the text is refused and point 7 keeps 00ff00.
                harness.Run($"controltext {child} 00ffzz");
                Assert.Equal("00ff00", Held(harness, "bulb01", 7));
            }
        }

        [Fact]
        public void TextLongerThanMaxLengthIsCutBeforeTheHexCheck()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                string hundred = string.Concat(Enumerable.Repeat("0123456789", 10));
                // A hundred digits followed by zz: cutting to the maximum length removes the zz,
                // so what remains passes the hex check and is kept.
                harness.Run($"controltext {harness.Ref("bulb01:7")} {hundred}zz");
                Assert.Equal(hundred, Held(harness, "bulb01", 7));
            }
        }

        [Fact]
        public void TwoControlsForOneDeviceGoInOneBatch()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                TuyaDevices devices = harness.StartWithDevices();
                var batches = new List<int[]>();
                // Records the data-point indices carried by each change event.
                devices.DeviceChangedEvent += (sender, changes) => batches.Add(changes.Select(change => change.Item1).ToArray());

                // Both controls go to the plug-in in one SetIOMulti call; button value 1 selects
                // the colour mode.
                harness.Plugin.SetIOMulti(new List<CAPI.CAPIControl>
                {
                    Control(harness, "bulb01:3", Enums.CAPIControlType.ValuesRangeSlider, 700),
                    Control(harness, "bulb01:2", Enums.CAPIControlType.Button, 1),
                });

                // There is exactly one change event, carrying both indices 2 and 3.
                Assert.Equal(new[] { 2, 3 }, Assert.Single(batches).OrderBy(index => index));
                Assert.Equal(700L, Convert.ToInt64(Held(harness, "bulb01", 3)));
                Assert.Equal("colour", Held(harness, "bulb01", 2));
            }
        }

        [Fact]
        public void AFailedBatchWritesTheRequestedValuesBack()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                Send(harness,
                    Control(harness, "plug02:1", Enums.CAPIControlType.Button, 255),
                    Control(harness, "plug02:3", Enums.CAPIControlType.ValuesRangeSlider, 300));

                // The switch point was not switched, yet the children show the requested 255 and
                // 300.
                Assert.Equal(false, Held(harness, "plug02", 1));
                Assert.Equal(255, harness.Value("plug02:1"));
                Assert.Equal(300, harness.Value("plug02:3"));
            }
        }
    }
}
