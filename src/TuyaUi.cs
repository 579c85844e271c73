/*
 * Builds HTML controls for the event pages: a value drop-down and a colour picker. Each control id
 * joins a prefix, the control kind, sUnique, "_ID" and UID, so controls with different prefixes
 * get different ids. ParseColorSelector splits a posted colour value.
 */
using System;
using HomeSeerAPI;
using HomeSeerShared;
using Newtonsoft.Json;
using System.Collections.Specialized;
using System.Text;
using Scheduler;
using System.Linq;

namespace HSPI_RendarenTuya
{
	/// <summary>
	/// Defines the web interface
	/// </summary>
	internal partial class TuyaUi : SharedUi
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="sUnique">The Web/Ajax page name (not really used)</param>
		internal TuyaUi(string sUnique, int uid)
			: base(sUnique, uid)
		{
		}

		internal StringBuilder BuildValueSelector(StringBuilder html, NameValueCollection options, string selectedValueString, bool enabled = true, string prefix = "", int width = 200)
		{
			// A null builder is replaced by a new one, and the builder is returned so calls can be
			// chained.
			if (html == null)
				html = new StringBuilder();

			// For example, prefix "Rate" gives the id "RateValueSelect" + sUnique + "_ID" + UID.
			html.Append(FormDropDown(prefix + "ValueSelect" + sUnique + "_ID" + UID, options, -1, width, true, false, true,
								postBackValue: "", enabled: enabled, firstItemText: "(Select a value)", selectedValueString));
			return html;
		}

		internal StringBuilder BuildColorSelector(StringBuilder html, string color, bool enabled = true, string prefix = "")
		{
			if (html == null)
				html = new StringBuilder();

			// The id is built the same way as the drop-down's, with "ColorPicker" as the control
			// kind.
			var colorPicker = new Scheduler.clsJQuery.jqColorPicker(prefix + "ColorPicker" + sUnique + "_ID" + UID, "Events", 40, color);
			colorPicker.enabled = enabled;
			colorPicker.submitForm = true;

			html.Append( colorPicker.Build());

			return html;
		}

		internal static bool ParseColorSelector(string postValue, out string color)
		{
			// Splits only at the first comma: "ff0000,x" gives color "ff0000" and true. A value
			// with no comma is returned whole, with false.
			string[] postValues = postValue.Split(new char[] { ',' }, 2);
			if(postValues.Length == 2)
			{
				color = postValues[0];
				return true;
			}
			else
			{
				color = postValue;
				return false;
			}
		}
	}
}
