/*
 * Tests the public helpers: flash sequences read from and written to Tuya hex strings,
 * named-colour lookups in both directions, and GetHomeSeerRootDevices as reached by command text
 * and by another plug-in's PluginFunction call. Each device test builds a Harness, starts it with
 * devices and gets device references by name through Ref. Roots wraps the plug-in call and unpacks
 * its two-part answer.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace HSPI_RendarenTuya.Tests
{
    /// <summary>
    /// The public helpers: FlashSequence, Colors, and GetHomeSeerRootDevices as other plug-ins reach it.
    /// </summary>
    public class HelpersTests
    {
        // White1 255, White2 255, delay 80, mode 0, then red, green, blue, and their pale forms.
        const string DEFAULT_LONG = "ffff5000ff000000ff000000ffff7f7f7fff7f7f7fff";
        /// <summary>
        /// The string is a four-byte header and six three-byte colours, 44 hex digits in all. Its
        /// first 14 digits, the header plus the first colour, are the short form.
        /// </summary>
        const string LONG = "01020304" + "0a0b0c" + "1d2e3f" + "405162" + "738495" + "a6b7c8" + "d9eafb";

        [Fact]
        public void FlashSequenceDefaultsAndTuyaStringsBothWays()
        {
            SortedDictionary<string, FlashSequence> defaults = FlashSequence.GetDefaultSequences();
            // The keys enumerate as "Blue", "Green", "Red", yet the lowercase "red" lookup that
            // follows must succeed, so the dictionary compares keys without regard to case.
            Assert.Equal(new[] { "Blue", "Green", "Red" }, defaults.Keys);
            Assert.Equal("ffff5001ff0000", defaults["red"].ToTuyaShortString(), ignoreCase: true);
            // ToString puts the name and a colon before the long form. Each default repeats one
            // colour six times after the same header.
            Assert.Equal("Green:ffff5001" + string.Concat(Enumerable.Repeat("00ff00", 6)), defaults["Green"].ToString(), ignoreCase: true);
            Assert.Equal("ffff5001" + string.Concat(Enumerable.Repeat("0000ff", 6)), defaults["Blue"].ToTuyaLongString(), ignoreCase: true);

            FlashSequence sequence = new FlashSequence("Mine", 7, LONG);
            Assert.Equal(LONG, sequence.ToTuyaLongString(), ignoreCase: true);
            Assert.Equal(LONG.Substring(0, 14), sequence.ToTuyaShortString(), ignoreCase: true);

            // The short form sets the header and the first colour; the other five stay.
            Assert.True(sequence.FromTuyaString("F0E1D2C3B4A596"));
            Assert.Equal("f0e1d2c3b4a596" + LONG.Substring(14), sequence.ToTuyaLongString(), ignoreCase: true);
            // The constructor also accepts a 14-digit short string.
            Assert.Equal("f0e1d2c3b4a596", new FlashSequence("Short", 8, "F0E1D2C3B4A596").ToTuyaShortString(), ignoreCase: true);
        }

        [Theory]
        [InlineData("ffff5001ff00")]
        [InlineData("ffff5001ff0000ff0000ff0000ff0000ff0000ff00zz")]
        public void FlashSequenceRefusesAWrongLengthOrBadHexAndTheDefaultsStay(string tuyaString)
        {
            // Bad hex in the last colour: the fields read before it are set, then the defaults overwrite them.
            Assert.Equal("Bad:" + DEFAULT_LONG, new FlashSequence("Bad", 1, tuyaString).ToString(), ignoreCase: true);
            // A failed parse returns false rather than throwing.
            Assert.False(new FlashSequence("Mine", 2, LONG).FromTuyaString(tuyaString));
        }

        [Fact]
        public void ColorsMapNamesToRgbAndIntegersAndBack()
        {
            Assert.Equal("#F0F8FF", Colors.ColorToRgb("AliceBlue"));
            Assert.Equal(0xF0F8FF, Colors.ColorToInteger("AliceBlue"));
            Assert.Equal("AliceBlue", Colors.RgbToColor("#F0F8FF"));
            Assert.Equal("AliceBlue", Colors.IntToColor(0xF0F8FF));

            IList<string> names = Colors.ColorNames();
            // The test requires exactly 140 names, from AliceBlue to YellowGreen. The loop
            // requires each name to come back from both round trips, so no two names may share a
            // value.
            Assert.Equal(140, names.Count);
            Assert.Equal("AliceBlue", names[0]);
            Assert.Equal("YellowGreen", names[names.Count - 1]);
            foreach (string name in names)
            {
                Assert.Equal(name, Colors.RgbToColor(Colors.ColorToRgb(name)));
                Assert.Equal(name, Colors.IntToColor(Colors.ColorToInteger(name)));
            }
        }

        [Fact]
        public void ColorsAnswerNothingForAnUnknownNameOrValue()
        {
            // Lookups match case exactly, so a lowercase name or lowercase hex finds nothing. An
            // unknown name gives int.MinValue as its integer answer, not null.
            Assert.Null(Colors.ColorToRgb("aliceblue"));
            Assert.Equal(int.MinValue, Colors.ColorToInteger("NoSuchColor"));
            Assert.Null(Colors.RgbToColor("#f0f8ff"));
            Assert.Null(Colors.IntToColor(0x123456));
        }

        [Fact]
        public void FunctionGetHomeSeerRootDevicesGivesTheVersionAndTheRoots()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // The reply text is the version number 1, then the matching root references in
                // brackets.
                Assert.Equal("1, [" + harness.Ref("plug01") + "]", harness.Run("function GetHomeSeerRootDevices cur_power true"));
            }
        }

        [Fact]
        public void OtherPluginsGetRootDevicesByExactOrStartingCode()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // With the flag true, "cur" matches as a prefix. With it false, a code must match
                // exactly, so "cur" finds nothing. Several codes give the union of their matches.
                Assert.Equal(new[] { harness.Ref("plug01") }, Roots(harness, true, "cur"));
                Assert.Empty(Roots(harness, false, "cur"));
                Assert.Equal(new[] { harness.Ref("plug01"), harness.Ref("bulb01"), harness.Ref("plug02") }.OrderBy(r => r),
                    Roots(harness, false, "bright_value", "cur_power"));
                Assert.Empty(Roots(harness, true, "nothing_here"));
            }
        }

        /// <summary>
        /// Passes the code array and the flag to the host's PluginFunction. It checks that the
        /// answer is a two-item list of the version 1, as a long, and a set of ints. It returns the
        /// set sorted so that tests can compare it in order.
        /// </summary>
        static IEnumerable<int> Roots(Harness harness, bool startsWith, params string[] codes)
        {
            object answer = harness.Host.Application.PluginFunction("Rendaren Tuya", "", "GetHomeSeerRootDevices", new object[] { codes, startsWith });
            List<object> list = Assert.IsType<List<object>>(answer);
            Assert.Equal(2, list.Count);
            Assert.Equal(1L, list[0]);
            return Assert.IsAssignableFrom<ISet<int>>(list[1]).OrderBy(r => r);
        }
    }
}
