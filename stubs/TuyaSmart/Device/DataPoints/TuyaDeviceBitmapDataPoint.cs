// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a data point of
// flags. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// Flags, one bit for each name in "labels" (the first label is bit 0). Its value is a long.
    /// </summary>
    public class TuyaDeviceBitmapDataPoint : TuyaDeviceDataPoint
    {
        internal TuyaDeviceBitmapDataPoint(JObject definition)
            : base(definition, TuyaDeviceDataPointTypeEnum.Bitmap)
        {
            LabelValues = ReadStrings(definition["labels"]);
        }

        public int BitCount
        {
            get { return LabelValues.Count; }
        }

        public IList<string> LabelValues { get; }

        internal override void AddDefinition(JObject json)
        {
            json["labels"] = new JArray(LabelValues);
        }

        internal override bool TryConvert(object value, out object converted)
        {
            converted = null;
            if (TryGetNumber(value, out double number) && number >= 0)
            {
                converted = (long)Math.Round(number);
            }
            return converted != null;
        }
    }
}
