// Stand-in for HomeSeer HS3: the Scheduler part of its SDK (the device object DeviceClass, the
// device enumerator, the jQuery page controls clsJQuery and the page builder helpers).
// Written from what the plug-in and HomeSeerShared call; not HomeSeer's own code. The page
// controls build plain HTML form controls whose names are their ids.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using HomeSeerAPI;
using HomeSeerAPI.DeviceTypeInfo_m;

namespace Scheduler.Classes
{
    /// <summary>
    /// One HomeSeer device. The get_/set_ methods are HomeSeer's parameterised properties; the
    /// hs argument is not needed here and may be null.
    /// </summary>
    public class DeviceClass
    {
        // Everything is kept in these fields; HomeSeerApplication reads and writes them directly.
        internal readonly int Ref;
        internal Hspi.HomeSeerApplication Owner;
        internal string Name = "";
        internal string Location = "";
        internal string Location2 = "";
        internal string Address = "";
        internal string Interface = "";
        internal string InterfaceInstance = "";
        internal string DeviceTypeString = "";
        internal DeviceTypeInfo TypeInfo = new DeviceTypeInfo();
        internal DateTime LastChange = DateTime.Now;
        internal Enums.eRelationship Relationship = Enums.eRelationship.Not_Set;
        internal double Value;
        internal string StringValue = "";
        internal Enums.dvMISC Misc;
        internal List<int> Associated = new List<int>();
        internal List<VSVGPairs.VSPair> VSPairs = new List<VSVGPairs.VSPair>();
        internal List<VSVGPairs.VGPair> VGPairs = new List<VSVGPairs.VGPair>();
        internal EnergyAPIModule.enumEnergyDevice? EnergyDevice;

        internal DeviceClass(int dvRef, Hspi.HomeSeerApplication owner)
        {
            Ref = dvRef;
            Owner = owner;
        }

        public int get_Ref(IHSApplication hs)
        {
            return Ref;
        }

        public string get_Name(IHSApplication hs)
        {
            return Name;
        }

        public void set_Name(IHSApplication hs, string value)
        {
            Name = value ?? "";
        }

        public string get_Location(IHSApplication hs)
        {
            return Location;
        }

        public void set_Location(IHSApplication hs, string value)
        {
            Location = value ?? "";
        }

        public string get_Location2(IHSApplication hs)
        {
            return Location2;
        }

        public void set_Location2(IHSApplication hs, string value)
        {
            Location2 = value ?? "";
        }

        public string get_Address(IHSApplication hs)
        {
            return Address;
        }

        public void set_Address(IHSApplication hs, string value)
        {
            Address = value ?? "";
        }

        public string get_Interface(IHSApplication hs)
        {
            return Interface;
        }

        public void set_Interface(IHSApplication hs, string value)
        {
            Interface = value ?? "";
        }

        public string get_InterfaceInstance(IHSApplication hs)
        {
            return InterfaceInstance;
        }

        public void set_InterfaceInstance(IHSApplication hs, string value)
        {
            InterfaceInstance = value ?? "";
        }

        public string get_Device_Type_String(IHSApplication hs)
        {
            return DeviceTypeString;
        }

        public void set_Device_Type_String(IHSApplication hs, string value)
        {
            DeviceTypeString = value ?? "";
        }

        public DeviceTypeInfo get_DeviceType_Get(IHSApplication hs)
        {
            return new DeviceTypeInfo { Device_API = TypeInfo.Device_API, Device_Type = TypeInfo.Device_Type };
        }

        public void set_DeviceType_Set(IHSApplication hs, DeviceTypeInfo value)
        {
            TypeInfo = value == null ? new DeviceTypeInfo() : new DeviceTypeInfo { Device_API = value.Device_API, Device_Type = value.Device_Type };
        }

        public DateTime get_Last_Change(IHSApplication hs)
        {
            return LastChange;
        }

        public void set_Last_Change(IHSApplication hs, DateTime value)
        {
            LastChange = value;
        }

        public Enums.eRelationship get_Relationship(IHSApplication hs)
        {
            return Relationship;
        }

        public void set_Relationship(IHSApplication hs, Enums.eRelationship value)
        {
            Relationship = value;
        }

        public double get_devValue(IHSApplication hs)
        {
            return Value;
        }

        public string get_devString(IHSApplication hs)
        {
            return StringValue;
        }

        public int[] get_AssociatedDevices(IHSApplication hs)
        {
            lock (Associated)
            {
                return Associated.ToArray();
            }
        }

        /// <summary>
        /// Links a device to this one. The other device records this one too, so a child's
        /// AssociatedDevices holds its parent.
        /// </summary>
        public void AssociatedDevice_Add(IHSApplication hs, int dvRef)
        {
            AddAssociation(dvRef);
            DeviceClass other = Owner?.GetDeviceByRef(dvRef);
            if (other != null && other != this)
            {
                other.AddAssociation(Ref);
            }
        }

        internal void AddAssociation(int dvRef)
        {
            lock (Associated)
            {
                if (!Associated.Contains(dvRef))
                {
                    Associated.Add(dvRef);
                }
            }
        }

        internal void RemoveAssociation(int dvRef)
        {
            lock (Associated)
            {
                Associated.Remove(dvRef);
            }
        }

        public void MISC_Set(IHSApplication hs, Enums.dvMISC flag)
        {
            Misc |= flag;
        }

        public void MISC_Clear(IHSApplication hs, Enums.dvMISC flag)
        {
            Misc &= ~flag;
        }

        public bool MISC_Check(IHSApplication hs, Enums.dvMISC flag)
        {
            return (Misc & flag) == flag;
        }
    }

    /// <summary>
    /// Walks a snapshot of the devices taken when it was made.
    /// </summary>
    public class clsDeviceEnumeration
    {
        private readonly List<DeviceClass> devices;
        private int position;

        internal clsDeviceEnumeration(List<DeviceClass> devices)
        {
            this.devices = devices;
        }

        public bool Finished
        {
            get { return position >= devices.Count; }
        }

        public DeviceClass GetNext()
        {
            if (Finished)
            {
                return null;
            }
            return devices[position++];
        }
    }
}

namespace Scheduler
{
    /// <summary>
    /// HomeSeer's jQuery page controls, here as plain HTML form controls.
    /// </summary>
    public static class clsJQuery
    {
        private static string Attr(string value)
        {
            return WebUtility.HtmlEncode(value ?? "");
        }

        public class jqMultiSelect
        {
            private readonly List<(string Label, string Value, bool Selected)> items = new List<(string, string, bool)>();

            public string id;
            public string label = "";
            public int width;
            public bool enabled = true;

            /// <summary>
            /// pageName and submitForm are ignored in this stub, so the select posts nothing when
            /// it changes, unlike HomeSeer's control, which adds script that posts the change back
            /// to the named page.
            /// </summary>
            public jqMultiSelect(string id, string pageName, bool submitForm)
            {
                this.id = id;
            }

            public void AddItem(string label, string value, bool selected)
            {
                items.Add((label, value, selected));
            }

            public void ClearItems()
            {
                items.Clear();
            }

            public string Build()
            {
                StringBuilder stb = new StringBuilder();
                if (!String.IsNullOrEmpty(label))
                {
                    stb.Append("<label for='" + Attr(id) + "'>" + WebUtility.HtmlEncode(label) + "</label>");
                }
                stb.Append("<select multiple name='" + Attr(id) + "' id='" + Attr(id) + "'");
                if (width > 0)
                {
                    stb.Append(" style='width:" + width + "px'");
                }
                if (!enabled)
                {
                    stb.Append(" disabled");
                }
                stb.Append(">");
                foreach (var item in items)
                {
                    stb.Append("<option value='" + Attr(item.Value) + "'" + (item.Selected ? " selected" : "") + ">");
                    stb.Append(WebUtility.HtmlEncode(item.Label ?? ""));
                    stb.Append("</option>");
                }
                stb.Append("</select>");
                return stb.ToString();
            }
        }

        public class jqTimeSpanPicker
        {
            private readonly string id;
            private readonly string label;

            public bool enabled = true;
            public string toolTip = "";
            public bool showDays = true;
            public bool showSeconds = true;
            public TimeSpan defaultTimeSpan;
            public bool modal;
            public bool visible = true;

            /// <summary>
            /// pageName and submitForm are ignored here, and modal plays no part in Build, so the
            /// picker is a bare text box with no pop-up or postback, unlike HomeSeer's scripted
            /// time span picker.
            /// </summary>
            public jqTimeSpanPicker(string id, string label, string pageName, bool submitForm)
            {
                this.id = id;
                this.label = label;
            }

            /// <summary>
            /// One text box holding the time as "hh:mm" ("d.hh:mm" with days, ":ss" with seconds).
            /// </summary>
            public string Build()
            {
                TimeSpan ts = defaultTimeSpan;
                string text = ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00");
                text = (showDays ? ts.Days + "." : "") + text + (showSeconds ? ":" + ts.Seconds.ToString("00") : "");
                StringBuilder stb = new StringBuilder();
                if (!String.IsNullOrEmpty(label))
                {
                    stb.Append("<font class='label'>" + WebUtility.HtmlEncode(label) + "</font>&nbsp;");
                }
                stb.Append("<input type='text' name='" + Attr(id) + "' id='" + Attr(id) + "' value='" + Attr(text) + "' size='8'");
                if (!String.IsNullOrEmpty(toolTip))
                {
                    stb.Append(" title='" + Attr(toolTip) + "'");
                }
                if (!visible)
                {
                    stb.Append(" style='display:none'");
                }
                if (!enabled)
                {
                    stb.Append(" disabled");
                }
                stb.Append(">");
                return stb.ToString();
            }
        }

        public class Tab
        {
            public string tabTitle = "";
            public string tabDIVID = "";
            public string tabContent = "";
        }

        public class jqTabs
        {
            private readonly string id;

            /// <summary>
            /// Build never reads postOnTabClick, so a tab click posts nothing in this stub, unlike
            /// HomeSeer's tabs, which can post the page on a click.
            /// </summary>
            public bool postOnTabClick;
            public List<Tab> tabs = new List<Tab>();
            public string defaultTab = "";

            /// <summary>
            /// pageName is ignored in this stub, unlike HomeSeer's tabs, which use it to post back
            /// to the page.
            /// </summary>
            public jqTabs(string id, string pageName)
            {
                this.id = id;
            }

            /// <summary>
            /// A div per tab with its title and content; the default tab is marked.
            /// </summary>
            public string Build()
            {
                StringBuilder stb = new StringBuilder();
                stb.Append("<div id='" + Attr(id) + "' class='tabs' data-default-tab='" + Attr(defaultTab) + "'>");
                foreach (Tab tab in tabs)
                {
                    bool isDefault = !String.IsNullOrEmpty(defaultTab) && tab.tabDIVID != null && tab.tabDIVID.EndsWith(defaultTab, StringComparison.Ordinal);
                    stb.Append("<div id='" + Attr(tab.tabDIVID) + "' class='tab" + (isDefault ? " default" : "") + "'>");
                    stb.Append("<h3>" + WebUtility.HtmlEncode(tab.tabTitle ?? "") + (isDefault ? " (default)" : "") + "</h3>");
                    stb.Append(tab.tabContent);
                    stb.Append("</div>");
                }
                stb.Append("</div>");
                return stb.ToString();
            }
        }

        public class jqScrollingRegion
        {
            private readonly string id;

            public string content = "";

            public jqScrollingRegion(string id)
            {
                this.id = id;
            }

            public string Build()
            {
                return "<div id='" + Attr(id) + "' style='overflow:auto'>" + content + "</div>";
            }
        }

        public class jqColorPicker
        {
            private readonly string id;
            private readonly int width;
            private readonly string color;

            public bool enabled = true;
            /// <summary>
            /// Build never reads submitForm, and pageName is dropped by the constructor, so picking
            /// a colour posts nothing in this stub, unlike HomeSeer's scripted colour picker.
            /// </summary>
            public bool submitForm;

            public jqColorPicker(string id, string pageName, int width, string color)
            {
                this.id = id;
                this.width = width;
                this.color = color;
            }

            public string Build()
            {
                StringBuilder stb = new StringBuilder();
                stb.Append("<input type='text' name='" + Attr(id) + "' id='" + Attr(id) + "' value='" + Attr(color) + "'");
                if (width > 0)
                {
                    stb.Append(" style='width:" + width + "px'");
                }
                if (!enabled)
                {
                    stb.Append(" disabled");
                }
                stb.Append(">");
                return stb.ToString();
            }
        }
    }
}

namespace Scheduler.PageBuilderAndMenu
{
    public class clsPageBuilder
    {
        public static string DivStart(string id, string cls)
        {
            return "<div id='" + WebUtility.HtmlEncode(id ?? "") + "' class='" + WebUtility.HtmlEncode(cls ?? "") + "'>";
        }

        public static string DivEnd()
        {
            return "</div>";
        }
    }
}
