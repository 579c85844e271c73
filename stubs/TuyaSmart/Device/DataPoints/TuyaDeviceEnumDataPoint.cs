// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a data point with
// named values. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// One of the names in "enumValues". Its value is the name. It takes a name (in any case),
    /// or a number: the name that is that number when there is one (as in ["1h", "2", "3"]),
    /// else the name at that position.
    /// </summary>
    public class TuyaDeviceEnumDataPoint : TuyaDeviceDataPoint
    {
        internal TuyaDeviceEnumDataPoint(JObject definition)
            : base(definition, TuyaDeviceDataPointTypeEnum.Enum)
        {
            EnumValues = ReadStrings(definition["enumValues"]);
        }

        public IList<string> EnumValues { get; }

        internal override void AddDefinition(JObject json)
        {
            json["enumValues"] = new JArray(EnumValues);
        }

        internal override bool TryConvert(object value, out object converted)
        {
            converted = null;
            if (value is string text)
            {
                foreach (string name in EnumValues)
                {
                    if (string.Equals(name, text.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        converted = name;
                        return true;
                    }
                }
            }

            if (TryGetNumber(value, out double number) && number == Math.Floor(number))
            {
                string numberText = ((long)number).ToString(CultureInfo.InvariantCulture);
                if (EnumValues.Contains(numberText))
                {
                    converted = numberText;
                }
                else if (number >= 0 && number < EnumValues.Count)
                {
                    converted = EnumValues[(int)number];
                }
            }
            return converted != null;
        }
    }
}
