// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): a data point that
// takes commands. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TuyaSmart.Device.DataPoints
{
    /// <summary>
    /// Takes the "commands" listed for it, each {"name", "value", "sortOrder"}. Its value is the
    /// last one sent: a number (a long when whole) or text.
    /// </summary>
    public class TuyaDeviceCommandDataPoint : TuyaDeviceDataPoint
    {
        internal TuyaDeviceCommandDataPoint(JObject definition)
            : base(definition, TuyaDeviceDataPointTypeEnum.Command)
        {
            Commands = (definition["commands"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(command => new TuyaDeviceDataPointCommand((string)command["name"] ?? string.Empty, (double?)command["value"] ?? 0, (int?)command["sortOrder"] ?? 0))
                .ToList().AsReadOnly();
        }

        public ReadOnlyCollection<TuyaDeviceDataPointCommand> Commands { get; }

        internal override void AddDefinition(JObject json)
        {
            JArray commands = new JArray();
            foreach (TuyaDeviceDataPointCommand command in Commands)
            {
                JObject entry = new JObject();
                entry["name"] = command.CommandName;
                entry["value"] = command.CommandValue;
                entry["sortOrder"] = command.SortOrder;
                commands.Add(entry);
            }
            json["commands"] = commands;
        }

        internal override bool TryConvert(object value, out object converted)
        {
            converted = null;
            if (value is string text)
            {
                converted = text;
            }
            else if (TryGetNumber(value, out double number))
            {
                converted = number == Math.Floor(number) ? (object)(long)number : number;
            }
            return converted != null;
        }
    }
}
