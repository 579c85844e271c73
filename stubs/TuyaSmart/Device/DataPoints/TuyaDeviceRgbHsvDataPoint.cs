// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a colour data
// point. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Drawing;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// A colour as hex text that starts with RRGGBB. ColorToDataPoint writes the older Tuya form
    /// RRGGBB HHHH SS VV (hue 0..360, saturation and value 0..255), 14 hex digits.
    /// </summary>
    public class TuyaDeviceRgbHsvDataPoint : TuyaDeviceDataPoint
    {
        internal TuyaDeviceRgbHsvDataPoint(JObject definition)
            : base(definition, TuyaDeviceDataPointTypeEnum.Colour)
        {
        }

        public static string ColorToDataPoint(Color color)
        {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));
            int hue = (int)Math.Round(color.GetHue()) % 360;
            int saturation = max == 0 ? 0 : (max - min) * 255 / max;
            return $"{color.R:x2}{color.G:x2}{color.B:x2}{hue:x4}{saturation:x2}{max:x2}";
        }

        internal override bool TryConvert(object value, out object converted)
        {
            converted = null;
            if (value is string text && text.Length >= 6 &&
                int.TryParse(text.Substring(0, 6), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _))
            {
                converted = text;
            }
            return converted != null;
        }
    }
}
