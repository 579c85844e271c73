/*
 * Builds the tag and device choices for a jQuery multi-select, and finds the parent devices of
 * HomeSeer devices mapped to Tuya data point codes. The multi-select list is memoized in mSelCache
 * under a key made from every input plus the tag change count, and the cached entry holds only
 * while DeviceInfoCache.ChangeCount is unchanged. The filter text is split on '|' by
 * BuildDeviceFilter, and each part is matched as a case-insensitive substring by
 * DeviceFilterMatches and TagFilterMatches. The static arrays hold status labels, image paths and
 * control uses, paired index for index, for battery, SD card and vacuum features.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Collections.Generic;
using HomeSeerAPI;
using HomeSeerShared;
using HomeSeerShared.ApiCaches;
using TuyaSmart;

namespace HSPI_RendarenTuya
{
	public partial class HSPI : HomeSeerSharedPluginBase
	{
		private static readonly int MAX_CACHED_DEVICES = 128;
		private static readonly int MAX_CACHED_DATAPOINTS = 128;

		/// <summary>
		/// Product ids whose devices are treated as vacuums; the set built from them below compares
		/// ids ignoring case.
		/// </summary>
		private static readonly string[] iViewVacuumProductIds = {
			"i8ON8tHZ3zV6kFmA",
			"gGUj6WJeZHA1QBDU"
		};
		private static readonly HashSet<string> iViewVacuumDevices = new HashSet<string>(iViewVacuumProductIds, StringComparer.OrdinalIgnoreCase);

		private static readonly string ROOT_DEVICE_STRING = "Root Device";

		private static readonly List<string> EMPTY_STRING_LIST = new List<string>();
		/// <summary>
		/// Battery labels and images are paired by index, so entry 2 of each array describes the
		/// same "33%" level; the five-entry pair adds an external-power state at index 4.
		/// </summary>
		private static string[] batteryStatus4 = { "100%", "66%", "33%", "10%" };
		private static string[] batteryGraphics4 = { "/images/HomeSeer/status/battery_100.png", "/images/HomeSeer/status/battery_75.png", "/images/HomeSeer/status/battery_25.png", "/images/HomeSeer/status/battery_0.png" };
		private static string[] batteryStatus5 = { "100%", "66%", "33%", "10%", "100% External Power" };
		private static string[] batteryGraphics5 = { "/images/HomeSeer/status/battery_100.png", "/images/HomeSeer/status/battery_75.png", "/images/HomeSeer/status/battery_25.png", "/images/HomeSeer/status/battery_0.png", "/images/HomeSeer/status/electricity.gif" };
		/// <summary>
		/// Labels and images for the SD card formatting states, paired by index; the arrays must
		/// keep the same length.
		/// </summary>
		private static string[] sdFormatStateNames = { "Formatting", "Formatting Error", "No SD Card", "SD Card Error", "Progress (value)%" };
		private static string[] sdFormatStateGraphics = { "/images/HomeSeer/status/counters.png", "/images/HomeSeer/status/alarm.png", "/images/HomeSeer/status/alarm.png", "/images/HomeSeer/status/eject.png", "/images/HomeSeer/status/counters.png" };

		/// <summary>
		/// Labels and images for SD card status, paired by index.
		/// </summary>
		private static string[] sdStatusNames = { "Normal", "Error", "Insufficient space", "Formatting", "No SD Card" };
		private static string[] sdStatusGraphics = { "/images/HomeSeer/status/ok.png", "/images/HomeSeer/status/alarm.png", "/images/HomeSeer/status/alarm.png", "/images/HomeSeer/status/counters.png", "/images/HomeSeer/status/eject.png" };

		/// <summary>
		/// The three direction arrays are parallel: index 0 "Unknown" has no control use, the four
		/// movement directions are alternate-on controls, and index 5 "Stop" is the off control.
		/// </summary>
		private static string[] vacuumDirectionStatus = { "Unknown", "Forward", "Back", "Left", "Right", "Stop" };
		private static string[] vacuumDirectionGraphics = { "/images/HomeSeer/status/nostatus.gif", "/images/HomeSeer/status/swipe-up.png", "/images/HomeSeer/status/swipe-down.png", "/images/HomeSeer/status/swipe-left.png", "/images/HomeSeer/status/swipe-right.png", "/images/HomeSeer/status/stop.png" };
		private static ePairControlUseLatest[] vacuumDirectionControlUse = { ePairControlUseLatest.Not_Specified, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._Off };
		/// <summary>
		/// Mode labels, images and control uses are parallel: index 0 "Stop" is the off control and
		/// every other mode is an alternate-on control.
		/// </summary>
		private static string[] vacuumModeStatus = { "Stop", "Automatic Cleaning", "Fixed Cleaning", "Single Cleaning", "Side Cleaning", "Automatic Recharging" };
		private static string[] vacuumModeGraphics = { "/images/HomeSeer/status/stop.png", "/images/HomeSeer/status/ok.png", "/images/HomeSeer/status/ok.png", "/images/HomeSeer/status/ok.png", "/images/HomeSeer/status/ok.png", "/images/HomeSeer/status/electricity.gif" };
		private static ePairControlUseLatest[] vacuumModeControlUse = { ePairControlUseLatest._Off, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._On_Alternate, ePairControlUseLatest._On_Alternate };
		/// <summary>
		/// Error labels indexed by error code, from 0 "No Error" to 8; no image array is paired
		/// with them here.
		/// </summary>
		private static string[] vacuumErrorStatus = { "No Error", "Left Scan Error", "Rught Scan Error", "Middle Scan Error", "Left Wheel Error", "Right Wheel Error", "Fan Error", "Drop Error", "Lifted Error"};

		/// <summary>
		/// Shared empty sets used in place of null selections, so the Contains checks below need no
		/// null tests.
		/// </summary>
		internal static readonly ISet<int> EMPTY_INT_SET = new HashSet<int>();

		internal static readonly ISet<string> EMPTY_STRING_SET = new HashSet<string>();

		/// <summary>
		/// Fills multiSelect with matching tags and mapped devices, or swaps in the cached list. On
		/// a cache hit the ref parameter is replaced with the stored instance, so callers must use
		/// the value left in the variable after the call.
		/// </summary>
		private void CachedDeviceMultSelItems(
			ref Scheduler.clsJQuery.jqMultiSelect multiSelect,
			string id,
			ISet<int> selectedDevices,
			ISet<string> selectedTags,
			string filter,
			string dataPointCodeStart
		)
		{
			long tagsChangeCount;
			Dictionary<string, ISet<int>> tags = tagsApiCache.GetTagsAndDevices(HS, false, out tagsChangeCount);
			// The tag change count is part of the key, so a tag edit yields a new key even when
			// the device change count is the same.
			string cacheKey = mSelCache.BuildKey("CachedTargetDeviceMultSelItems", id, selectedDevices, selectedTags, filter, tagsChangeCount, dataPointCodeStart);
			if (!mSelCache.Get(cacheKey, DeviceInfoCache.ChangeCount, out Scheduler.clsJQuery.jqMultiSelect cached))
			{
				List<Tuple<int, string, bool>> allDevices = new List<Tuple<int, string, bool>>();
				List<Tuple<string, string, bool>> allTags = new List<Tuple<string, string, bool>>();

				// Clears the caller's list before filling it, because this same instance is stored
				// in the cache below.
				multiSelect.ClearItems();
				try
				{
					HashSet<string> deviceFilters = BuildDeviceFilter(filter);

					if (selectedDevices == null)
					{
						selectedDevices = EMPTY_INT_SET;
					}
					if (selectedTags == null)
					{
						selectedTags = EMPTY_STRING_SET;
					}

					if (tags != null) 
					{
						foreach (string tag in tags.Keys)
						{
							// A selected tag is always listed even when no filter matches, so the
							// current choices never drop out of the control.
							if (selectedTags.Contains(tag) || TagFilterMatches(deviceFilters, tag))
							{
								bool selected = selectedTags.Contains(tag);
								allTags.Add(new Tuple<string, string, bool>(tag, tag, selected));
							}
						}
					}

					List<int> hsDevices = new List<int>();
					// Only devices mapped to data point codes that match dataPointCodeStart are
					// offered; a null result leaves the list empty.
					ISet<int> devicesForCode = pluginData.DeviceMappings.GetHomeSeerDevicesByDataPointCode(dataPointCodeStart, true);
					if (devicesForCode != null)
					{
						hsDevices.AddRange(devicesForCode);
					}
					// Devices with no cached info sort as an empty name, and the loop below skips
					// them.
					hsDevices.Sort((x, y) => {
						DeviceInfo p1 = DeviceInfoCache.GetDeviceInfo(x);
						DeviceInfo p2 = DeviceInfoCache.GetDeviceInfo(y);
						string s1 = p1?.FullName ?? "";
						string s2 = p2?.FullName ?? "";
						return string.Compare(s1, s2);
					});
					
					foreach (int deviceReference in hsDevices)
					{
						DeviceInfo d = DeviceInfoCache.GetDeviceInfo(deviceReference);
						if (d != null)
						{
							// As with tags, a selected device is kept even when it fails the
							// filter.
							if (selectedDevices.Contains(d.ReferenceId) || DeviceFilterMatches(deviceFilters, d))
							{
								bool selected = selectedDevices.Contains(d.ReferenceId);

								allDevices.Add(new Tuple<int, string, bool>(d.ReferenceId, d.DecoratedFullName, selected));
							}
						}

					}

					// Tags come first, ordered by name, with values such as "Tag:Kitchen"; devices
					// follow, ordered by decorated name, with values such as "HomeSeer:42".
					foreach (Tuple<string, string, bool> tagItem in allTags.OrderBy(x => x.Item1).ToList())
					{
						multiSelect.AddItem(tagItem.Item2, "Tag:" + tagItem.Item1, tagItem.Item3);
					}

					foreach (Tuple<int, string, bool> deviceItem in allDevices.OrderBy(x => x.Item2).ToList())
					{
						multiSelect.AddItem(deviceItem.Item2, "HomeSeer:" + deviceItem.Item1, deviceItem.Item3);
					}
				}
				catch (Exception ex)
				{
					HS.WriteLog(PluginName + " Error", "Exception in CachedTargetDeviceMultSelItems: " + ex.Message);
				}
				// Put runs after the catch, so the list is stored whether or not filling it
				// completed.
				mSelCache.Put(cacheKey, DeviceInfoCache.ChangeCount, multiSelect);
			}
			else
			{
				multiSelect = cached;
			}
		}

		/// <summary>
		/// Splits the filter text on '|' into a set, for example "Lamp||Hall| " gives {"Lamp",
		/// "Hall"}: the split drops the empty part and the whitespace check drops " ". Parts are
		/// not trimmed, so "Lamp | Hall" keeps "Lamp " and " Hall".
		/// </summary>
		private HashSet<string> BuildDeviceFilter(string deviceFilters)
		{
			HashSet<string> filters = new HashSet<string>();
			if (string.IsNullOrWhiteSpace(deviceFilters))
			{
				return filters;
			}
			string[] filterArr = deviceFilters.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string filter in filterArr)
			{
				if (string.IsNullOrWhiteSpace(filter))
				{
					continue;
				}
				filters.Add(filter);
			}


			return filters;
		}

		/// <returns>True if device info matches the filters</returns>
		private bool DeviceFilterMatches(HashSet<string> filters, DeviceInfo deviceInfo)
		{
			// No filters means every device matches; otherwise any filter found inside the
			// decorated name, ignoring case, is enough.
			if (filters.Count == 0)
			{
				return true;
			}

			foreach (string filter in filters)
			{
				if (deviceInfo.DecoratedFullName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <returns>True if tag matches the filters</returns>
		protected bool TagFilterMatches(HashSet<string> filters, string tag)
		{
			// An empty filter set or an empty tag always matches.
			if (filters.Count == 0 || string.IsNullOrEmpty(tag))
			{
				return true;
			}

			foreach (string filter in filters)
			{
				// Spaces are removed from the filter but not from the tag, so the filter "Living
				// Room" matches the tag "LivingRoom".
				if (tag.IndexOf(filter.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns a two-item list: the API version, then a set of parent device references for
		/// every HomeSeer device mapped to the given codes.
		/// </summary>
		public List<object> GetHomeSeerRootDevices(IEnumerable<string> codes, bool startsWith)
		{
			object[] ret = new object[2] {
				getHomeSeerRootDevicesApiVersion,
				new HashSet<int>()
			};
			// roots is the same set object stored in ret[1], so adding to it fills the returned
			// result.
			ISet<int> roots = (ISet<int>)ret[1];
			// A null mapping result is read as no devices, and devices that share a parent add
			// that parent only once.
			foreach (int d in pluginData.DeviceMappings.GetHomeSeerDevicesByDataPointCode(codes, startsWith) ?? EMPTY_INT_SET)
			{
				// Devices with no parent info are skipped rather than added.
				DeviceInfo root = DeviceInfoCache.GetParentDeviceInfo(d);
				if (root != null)
				{
					roots.Add(root.ReferenceId);
				}
			}

			return ret.ToList();
		}
	}
}
