// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a text data point.
// Written from what the plug-in calls; not Tuya's own code.
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// Text of at most "maxLength" characters (default 255). Longer text is refused.
    /// </summary>
    public class TuyaDeviceStringDataPoint : TuyaDeviceDataPoint
    {
        internal TuyaDeviceStringDataPoint(JObject definition)
            : this(definition, TuyaDeviceDataPointTypeEnum.String, 255)
        {
        }

        internal TuyaDeviceStringDataPoint(JObject definition, TuyaDeviceDataPointTypeEnum dataPointType, int defaultMaxLength)
            : base(definition, dataPointType)
        {
            MaxLength = (int?)definition["maxLength"] ?? defaultMaxLength;
        }

        public int MaxLength { get; }

        internal override void AddDefinition(JObject json)
        {
            json["maxLength"] = MaxLength;
        }

        internal override bool TryConvert(object value, out object converted)
        {
            string text = ToText(value);
            converted = text.Length <= MaxLength ? text : null;
            return converted != null;
        }
    }
}
