using HomeSeerAPI;
using System.Collections.Generic;
using System.Linq;

namespace HomeSeerShared.ControlTypes
{
    /// <summary>
    /// The controls of one device as HomeSeer gave them at one time.
    /// </summary>
    public class DeviceControls
    {
        private readonly CAPI.CAPIControl[] controls;

        public DeviceControls(CAPI.CAPIControl[] controls)
        {
            this.controls = (controls ?? new CAPI.CAPIControl[0]).Where(c => c != null).ToArray();
        }

        /// <summary>
        /// All the device's controls, single-value and range entries alike (copies).
        /// </summary>
        public IEnumerable<CAPI.CAPIControl> SingleRangeControls
        {
            get { return controls.Select(Copy); }
        }

        /// <summary>
        /// A copy of the control for the value: a single-value entry with that value, else a range
        /// entry that holds it (its ControlValue set to the value), else a text box, which takes
        /// any value with its text. Null if there is none.
        /// </summary>
        public CAPI.CAPIControl ControlForValue(double value)
        {
            foreach (CAPI.CAPIControl control in controls)
            {
                if (control.SingleRangeEntry && control.ControlValue == value)
                {
                    return Copy(control);
                }
            }
            foreach (CAPI.CAPIControl control in controls)
            {
                if (!control.SingleRangeEntry && control.RangeStart <= value && value <= control.RangeEnd)
                {
                    CAPI.CAPIControl copy = Copy(control);
                    copy.ControlValue = value;
                    return copy;
                }
            }
            foreach (CAPI.CAPIControl control in controls)
            {
                if (control.ControlType == Enums.CAPIControlType.TextBox_String || control.ControlType == Enums.CAPIControlType.TextBox_Number)
                {
                    CAPI.CAPIControl copy = Copy(control);
                    copy.ControlValue = value;
                    return copy;
                }
            }
            return null;
        }

        private static CAPI.CAPIControl Copy(CAPI.CAPIControl control)
        {
            return new CAPI.CAPIControl
            {
                Ref = control.Ref,
                ControlValue = control.ControlValue,
                ControlString = control.ControlString,
                ControlType = control.ControlType,
                ControlUse = control.ControlUse,
                SingleRangeEntry = control.SingleRangeEntry,
                Label = control.Label,
                RangeStart = control.RangeStart,
                RangeEnd = control.RangeEnd,
            };
        }
    }
}
