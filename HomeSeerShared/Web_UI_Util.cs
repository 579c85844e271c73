using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace HomeSeerShared
{
    /// <summary>
    /// Plain HTML building blocks for plug-in pages, and reading what a page posts back. Controls
    /// are named by their ids, so a post comes back with those keys.
    /// </summary>
    public static class Web_UI_Util
    {
        public enum HTML_Align
        {
            Left,
            Center,
            Right,
        }

        /// <summary>
        /// A table start tag; a negative cellSpacing or widthPercent is left out.
        /// </summary>
        public static string HTML_StartTable(int border, int cellSpacing, int widthPercent, string style, string className)
        {
            StringBuilder stb = new StringBuilder();
            stb.Append("<table border='").Append(border).Append('\'');
            if (cellSpacing >= 0)
            {
                stb.Append(" cellspacing='").Append(cellSpacing).Append('\'');
            }
            if (widthPercent >= 0)
            {
                stb.Append(" width='").Append(widthPercent).Append("%'");
            }
            AppendAttribute(stb, "style", style);
            AppendAttribute(stb, "class", className);
            stb.Append(">\r\n");
            return stb.ToString();
        }

        public static string HTML_StartRow()
        {
            return "<tr>";
        }

        public static string HTML_StartCell(string className, int colspan, HTML_Align align = HTML_Align.Left)
        {
            StringBuilder stb = new StringBuilder("<td");
            AppendAttribute(stb, "class", className);
            if (colspan > 1)
            {
                stb.Append(" colspan='").Append(colspan).Append('\'');
            }
            stb.Append(" align='").Append(align.ToString().ToLowerInvariant()).Append("'>");
            return stb.ToString();
        }

        /// <summary>
        /// A button named name. With submitForm it is a submit button that posts name=label (or
        /// name=name when there is no label); with an image it shows the image.
        /// </summary>
        public static string FormButton(string pageName, string name, string label, bool submitForm, string imagePath, string pressedImagePath,
            string toolTip, bool enabled, string className, bool visible)
        {
            StringBuilder stb = new StringBuilder("<button");
            stb.Append(" type='").Append(submitForm ? "submit" : "button").Append('\'');
            AppendAttribute(stb, "name", name);
            AppendAttribute(stb, "id", name);
            stb.Append(" value='").Append(Encode(String.IsNullOrEmpty(label) ? name : label)).Append('\'');
            AppendAttribute(stb, "title", toolTip);
            AppendAttribute(stb, "class", className);
            if (!visible)
            {
                stb.Append(" style='display:none'");
            }
            if (!enabled)
            {
                stb.Append(" disabled");
            }
            stb.Append('>');
            if (!String.IsNullOrEmpty(imagePath))
            {
                stb.Append("<img src='").Append(Encode(imagePath)).Append("' alt='").Append(Encode(label ?? "")).Append("'>");
            }
            else
            {
                stb.Append(Encode(label ?? ""));
            }
            stb.Append("</button>");
            return stb.ToString();
        }

        /// <summary>
        /// The posted value of the key, or defaultValue when it was not posted.
        /// </summary>
        public static string GetWebDataString(NameValueCollection nvc, string key, string defaultValue)
        {
            return nvc?[key] ?? defaultValue;
        }

        /// <summary>
        /// True when a key that is, or starts with, name was posted: a clicked button posts its
        /// name, and ids may carry a suffix such as the action's unique id.
        /// </summary>
        public static bool IsButtonSubmitting(NameValueCollection nvc, string name)
        {
            return FindKey(nvc, name) != null;
        }

        /// <summary>
        /// The value posted under partialKey, or else under the first key starting with it.
        /// </summary>
        public static bool GetWebDataByPartialKey(NameValueCollection nvc, string partialKey, out string value)
        {
            string key = FindKey(nvc, partialKey);
            value = key == null ? null : nvc[key];
            return key != null;
        }

        private static string FindKey(NameValueCollection nvc, string partialKey)
        {
            if (nvc == null || String.IsNullOrEmpty(partialKey))
            {
                return null;
            }
            string[] keys = nvc.AllKeys;
            foreach (string key in keys)
            {
                if (String.Equals(key, partialKey, StringComparison.Ordinal))
                {
                    return key;
                }
            }
            foreach (string key in keys)
            {
                if (key != null && key.StartsWith(partialKey, StringComparison.Ordinal))
                {
                    return key;
                }
            }
            return null;
        }

        internal static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        internal static void AppendAttribute(StringBuilder stb, string attribute, string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                stb.Append(' ').Append(attribute).Append("='").Append(Encode(value)).Append('\'');
            }
        }
    }
}
