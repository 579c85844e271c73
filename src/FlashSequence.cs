/*
 * Holds one flash color sequence as four settings plus six colors and converts it to and from a
 * hex string with two digits each for White1, White2, Delay and Mode, then six per color. The
 * constructor tries FromTuyaString first and falls back to built-in values when the string is
 * blank or rejected. ToTuyaShortString and ToTuyaLongString write one or all colors in the layout
 * FromTuyaString reads. A static constructor builds three named presets, which GetDefaultSequences
 * hands out keyed by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HSPI_RendarenTuya
{
    public class FlashSequence
    {
        #region private static

        /// <summary>
        /// Built once by the static constructor. GetDefaultSequences returns these same instances,
        /// so a change made through FromTuyaString on a returned entry is seen by later callers.
        /// </summary>
        static List<FlashSequence> DefaultSequences;

        static FlashSequence()
        {
            // default sequences
            DefaultSequences = new List<FlashSequence>();
            // FF|FF|50|01|FF|00|00|FF|00|00|FF|00|00|FF|00|00|FF|00|00|FF|00|00
            DefaultSequences.Add(new FlashSequence("Red", -1,   "FFFF5001FF0000FF0000FF0000FF0000FF0000FF0000"));
            // FF|FF|50|01|00|FF|00|FF|00|00|FF|00|00|FF|00|00|FF|00|00|FF|00|00
            DefaultSequences.Add(new FlashSequence("Green", -2, "FFFF500100FF0000FF0000FF0000FF0000FF0000FF00"));
            // FF|FF|50|01|00|00|FF|FF|00|00|FF|00|00|FF|00|00|FF|00|00|FF|00|00
            DefaultSequences.Add(new FlashSequence("Blue", -3,  "FFFF50010000FF0000FF0000FF0000FF0000FF0000FF"));
        }

        public static SortedDictionary<string, FlashSequence> GetDefaultSequences()
        {
            // Keys compare ignoring case, so looking up red or RED finds the Red preset. A new
            // dictionary is made on each call, and Add throws if two names differ only in case.
            var result = new SortedDictionary<string, FlashSequence>(StringComparer.OrdinalIgnoreCase);

            foreach (var fs in DefaultSequences)
            {
                result.Add(fs.SequenceName, fs);
            }

            return result;
        }

        #endregion


        protected string SequenceName { get; private set; }
        protected int SequenceId { get; private set; }

        protected int White1 { get; set; }
        protected int White2 { get; set; }
        protected int Delay { get; set; }
        protected int Mode { get; set; }

        protected System.Drawing.Color[] RGB { get; set; }

        public FlashSequence(string sequenceName, int sequenceId, string tuyaString = null)
        {
            this.SequenceName = sequenceName;
            this.SequenceId = sequenceId;

            // Always six slots, which fixes the long string length at 8 + 6 × 6 = 44 hex
            // characters.
            this.RGB = new System.Drawing.Color[6];

            // initialize with default values 
            if (string.IsNullOrWhiteSpace(tuyaString) || !FromTuyaString(tuyaString))
            {
                // Reached when the string is blank or FromTuyaString returns false, and it
                // overwrites any fields or colors that a failed parse set partway. When a
                // 14-character string parses, only RGB[0] is filled and the other five slots keep
                // their default Color.
                this.White1 = 255;
                this.White2 = 255;
                this.Delay = 80;
                this.Mode = 0;

                this.RGB[0] = System.Drawing.Color.FromArgb(255, 0, 0);
                this.RGB[1] = System.Drawing.Color.FromArgb(0, 255, 0);
                this.RGB[2] = System.Drawing.Color.FromArgb(0, 0, 255);

                this.RGB[3] = System.Drawing.Color.FromArgb(255, 127, 127);
                this.RGB[4] = System.Drawing.Color.FromArgb(127, 255, 127);
                this.RGB[5] = System.Drawing.Color.FromArgb(127, 127, 255);
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append(this.SequenceName).Append(':').Append(this.ToTuyaLongString());

            return sb.ToString();
        }


        public string ToTuyaShortString()
        {
            return this.ToTuyaString(1);
        }

        public string ToTuyaLongString()
        {
            return this.ToTuyaString(this.RGB.Length);
        }

        /// <summary>
        /// Writes lowercase hex, which Convert.ToInt32 with base 16 reads back. A colorCount of 1
        /// gives 8 + 6 = 14 characters.
        /// </summary>
        private string ToTuyaString(int colorCount)
        {
            var sb = new StringBuilder();

            sb.Append(this.White1.ToString("x2").Substring(0, 2));
            sb.Append(this.White2.ToString("x2"));
            sb.Append(this.Delay.ToString("x2"));

            sb.Append(this.Mode.ToString("x2"));

            for (int colorIndex = 0; colorIndex < colorCount; colorIndex++)
            {
                sb.Append(RGB[colorIndex].R.ToString("x2").Substring(0, 2));
                sb.Append(RGB[colorIndex].G.ToString("x2").Substring(0, 2));
                sb.Append(RGB[colorIndex].B.ToString("x2").Substring(0, 2));
            }

            return sb.ToString();
        }

        public bool FromTuyaString(string tuyaString)
        {
            // short form or long form
            if (tuyaString.Length != 14 && tuyaString.Length != 44)
            {
                // error
                return false;
            }

            // Non-hex digits make Convert.ToInt32 throw, and the catch turns that into false.
            try
            {

                this.White1 = Convert.ToInt32(tuyaString.Substring(0, 2), 16);
                this.White2 = Convert.ToInt32(tuyaString.Substring(2, 2), 16);
                this.Delay = Convert.ToInt32(tuyaString.Substring(4, 2), 16);
                this.Mode = Convert.ToInt32(tuyaString.Substring(6, 2), 16);

                // The color count follows the length, with 14 giving one color and 44 giving six.
                // Color n starts at offset 8 + 6n, so the last one, at n = 5, spans offsets 38 to
                // 43.
                for (int colorIndex = 0; colorIndex < ((tuyaString.Length == 14) ? 1 : 6); colorIndex++)
                {
                    RGB[colorIndex] = System.Drawing.Color.FromArgb(
                        Convert.ToInt32(tuyaString.Substring(8 + colorIndex * 6, 2), 16),
                        Convert.ToInt32(tuyaString.Substring(10 + colorIndex * 6, 2), 16),
                        Convert.ToInt32(tuyaString.Substring(12 + colorIndex * 6, 2), 16));
                }
            }
            catch
            {
                // error
                return false;
            }

            return true;
        }
    }
}
