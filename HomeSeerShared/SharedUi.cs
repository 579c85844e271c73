using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace HomeSeerShared
{
    /// <summary>
    /// Base of a plug-in's event (trigger and action) user interface.
    /// </summary>
    public class SharedUi
    {
        /// <param name="sUnique">The unique id HomeSeer gives the action's controls.</param>
        /// <param name="uid">The action's UID.</param>
        protected SharedUi(string sUnique, int uid)
        {
            this.sUnique = sUnique ?? "";
            UID = uid;
        }

        public string sUnique { get; }

        public int UID { get; }

        /// <summary>
        /// The HomeSeer page the event controls post back to.
        /// </summary>
        public string PageName
        {
            get { return "events"; }
        }

        /// <summary>
        /// A select named name with the options (key = text shown, value = value posted). The
        /// selected option is the one at selectedIndex, or with -1 the one whose value is
        /// selectedValue. With addFirstItem and a firstItemText an empty-valued first option is
        /// added.
        /// </summary>
        public string FormDropDown(string name, NameValueCollection options, int selectedIndex, int width, bool submitForm, bool multiple,
            bool addFirstItem, string postBackValue, bool enabled, string firstItemText, string selectedValue)
        {
            StringBuilder stb = new StringBuilder("<select");
            Web_UI_Util.AppendAttribute(stb, "name", name);
            Web_UI_Util.AppendAttribute(stb, "id", name);
            if (width > 0)
            {
                stb.Append(" style='width:").Append(width).Append("px'");
            }
            if (multiple)
            {
                stb.Append(" multiple");
            }
            if (submitForm)
            {
                stb.Append(" onchange='this.form.submit()'");
            }
            if (!enabled)
            {
                stb.Append(" disabled");
            }
            stb.Append('>');

            if (addFirstItem && !String.IsNullOrEmpty(firstItemText))
            {
                stb.Append("<option value=''>").Append(Web_UI_Util.Encode(firstItemText)).Append("</option>");
            }

            if (options != null)
            {
                for (int i = 0; i < options.Count; i++)
                {
                    string value = options.Get(i) ?? "";
                    bool selected = selectedIndex >= 0 ? i == selectedIndex : String.Equals(value, selectedValue, StringComparison.Ordinal);
                    stb.Append("<option value='").Append(Web_UI_Util.Encode(value)).Append('\'');
                    if (selected)
                    {
                        stb.Append(" selected");
                    }
                    stb.Append('>').Append(Web_UI_Util.Encode(options.GetKey(i))).Append("</option>");
                }
            }
            stb.Append("</select>");
            return stb.ToString();
        }

        /// <summary>
        /// Parses a time span control's value: "h:mm", "hh:mm:ss", "d.hh:mm:ss". Without
        /// allowDays a span of a day or more (or negative) fails. Sets ts on success.
        /// </summary>
        public static bool ParseTimeSpanControlEx(string value, ref TimeSpan ts, ref bool success, bool allowDays)
        {
            success = false;
            if (!String.IsNullOrWhiteSpace(value))
            {
                string text = value.Replace(" ", "").Trim();
                // A bare number would be read as days; a time control always has a ':'.
                if (text.Contains(':') && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan parsed))
                {
                    if (allowDays || (parsed >= TimeSpan.Zero && parsed < TimeSpan.FromDays(1)))
                    {
                        ts = parsed;
                        success = true;
                    }
                }
            }
            return success;
        }
    }
}
