/*
 * Checks how synchronising a Tuya account creates, updates, saves and removes HomeSeer devices,
 * and exercises DeviceMappings and its energy queue directly. Most tests edit tuya-cloud.json in
 * the Harness folder, which the plug-in reads at each synchronisation, then call Harness.Sync and
 * read the results through the host's device API or its saved devices file. Addresses are "Tuya_"
 * plus the Tuya id, with ":index" for a data point child. Restart tests build a new plug-in over
 * the same folder, so what they find came from files saved there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using HomeSeerAPI;
using Newtonsoft.Json.Linq;
using Scheduler.Classes;
using TuyaSmart.Device;
using Xunit;

namespace HSPI_RendarenTuya.Tests
{
    public class DeviceSyncTests
    {
        /// <summary>
        /// The four devices of the first account. The order matters because root values are
        /// compared position by position.
        /// </summary>
        static readonly string[] TuyaIds = { "plug01", "bulb01", "socket01", "plug02" };

        // Rewrites the cloud file; edit gets account 1's device list.
        static void EditCloud(Harness harness, Action<JArray> edit)
        {
            // The file the TUYA_CLOUD variable points at; edits take effect at the next
            // synchronisation.
            string path = Path.Combine(harness.Folder, "tuya-cloud.json");
            JObject cloud = JObject.Parse(File.ReadAllText(path));
            edit((JArray)cloud["accounts"][0]["devices"]);
            File.WriteAllText(path, cloud.ToString());
        }

        /// <summary>
        /// First throws when no device has that id, so a typo fails the test at once.
        /// </summary>
        static JObject TuyaDevice(JArray devices, string id) => (JObject)devices.First(device => (string)device["id"] == id);

        /// <summary>
        /// Matches a data point by its "index" field, not its position, and replaces only its
        /// value.
        /// </summary>
        static void SetCloudValue(JArray devices, string id, int index, JToken value) =>
            TuyaDevice(devices, id)["dataPoints"].First(point => (int)point["index"] == index)["value"] = value;

        static DeviceClass Device(Harness harness, string tuyaAddress) => harness.Host.Application.GetDeviceByRef(harness.Ref(tuyaAddress));


        /// <summary>
        /// Walks the host's enumerator until Finished. Refs are kept in enumeration order, and the
        /// restart test compares two such lists, so order counts.
        /// </summary>
        static List<int> AllRefs(Harness harness)
        {
            List<int> refs = new List<int>();
            clsDeviceEnumeration devices = harness.Host.Application.GetDeviceEnumerator();
            while (!devices.Finished)
                refs.Add(devices.GetNext().get_Ref(null));
            return refs;
        }

        // The value-status pairs HomeSeer saved for a device, as "value: status".
        static List<string> SavedStatusPairs(Harness harness, string tuyaAddress)
        {
            // Reads the devices file HomeSeer saved. First throws if the address was never saved;
            // ToList builds the strings before the JsonDocument is disposed.
            using (JsonDocument saved = JsonDocument.Parse(File.ReadAllText(harness.Host.Application.DevicesFile)))
                return saved.RootElement.GetProperty("Devices").EnumerateArray().First(d => d.GetProperty("Address").GetString() == "Tuya_" + tuyaAddress)
                    .GetProperty("StatusPairs").EnumerateArray().Select(p => p.GetProperty("Pair"))
                    .Select(p => p.GetProperty("Value").GetDouble() + ": " + p.GetProperty("Status").GetString()).ToList();
        }

        /// <summary>
        /// Each control of the device as "label=value", in the order the host returns them.
        /// </summary>
        static List<string> ControlLabels(Harness harness, string tuyaAddress) =>
            harness.Host.Application.CAPIGetControl(harness.Ref(tuyaAddress)).Select(c => c.Label + "=" + c.ControlValue).ToList();

        [Fact]
        public void SyncCreatesARootAndAChildPerDataPointAndFindsThemAgainAfterARestart()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                // A read-only enum point at index 8 is added to bulb01 before the first start, so
                // the synchronisation must create a child for it.
                EditCloud(harness, devices => ((JArray)TuyaDevice(devices, "bulb01")["dataPoints"]).Add(
                    JObject.Parse("{ 'index': 8, 'code': 'light_state', 'type': 'enum', 'mode': 'ro', 'enumValues': [ 'off', 'warming_up_now', 'on' ], 'value': 'on' }")));
                harness.StartWithDevices();

                foreach (string id in TuyaIds)
                {
                    DeviceClass root = Device(harness, id);
                    Assert.Equal("Rendaren Tuya Root Device", root.get_Device_Type_String(null));
                    Assert.Equal(Enums.eRelationship.Parent_Root, root.get_Relationship(null));
                    // Every root gets the same six status pairs, in this saved order, including
                    // the negative connection and stop states.
                    Assert.Equal(new[] { "0: Offline", "-1: MQTT", "-2: TCP", "-3: Orphaned", "-5: Plugin Stopped", "-4: Removing" }, SavedStatusPairs(harness, id));
                }
                // Root values follow the status pairs: plug01 -2 (TCP), bulb01 -1 (MQTT), socket01
                // -2 (TCP) and plug02 0 (Offline).
                Assert.Equal(new[] { -2.0, -1, -2, 0 }, TuyaIds.Select(id => harness.Value(id)));
                // Children are associated in data point index order: 1, 9, then 19.
                Assert.Equal(new[] { "plug01:1", "plug01:9", "plug01:19" }.Select(harness.Ref), Device(harness, "plug01").get_AssociatedDevices(null));
                // Roots and children together, bulb01's added point included.
                Assert.Equal(17, AllRefs(harness).Count);
                // A boolean switch gets the two controls Off=0 and On=255.
                Assert.Equal(new[] { "Off=0", "On=255" }, ControlLabels(harness, "plug01:1"));
                Assert.Contains("Up=" + (int.MinValue + 2), ControlLabels(harness, "bulb01:3"));
                // The power reading and the read-only enum get no controls.
                Assert.Empty(ControlLabels(harness, "plug01:19"));
                Assert.Empty(ControlLabels(harness, "bulb01:8"));
                // Only the power reading is registered as an energy device.
                Assert.Equal(new[] { harness.Ref("plug01:19") }, harness.Host.Application.EnergyDevices.Keys);

                List<int> refs = AllRefs(harness);
                harness.Restart();
                // The restart runs PreReadHomeSeerDevices before StartAccounts. The identical ref
                // list afterwards shows the synchronisation reused the existing devices instead of
                // adding new ones.
                harness.Plugin.PreReadHomeSeerDevices();
                harness.Plugin.StartAccounts();
                harness.Sync(Harness.ACCOUNT);

                Assert.Equal(refs, AllRefs(harness));
                // The INI mappings are keyed by the full "Tuya_" address, while DeviceMappings
                // takes the bare Tuya address.
                Assert.Equal(harness.Ref("socket01:102"), harness.Data.IniFileDeviceMappings["Tuya_socket01:102"]);
                Assert.Equal(harness.Ref("socket01:102"), harness.Data.DeviceMappings.GetHomeSeerDevice("socket01:102"));
            }
        }

        [Fact]
        public void ReportedChangesUpdateTheChildrenAndChangesBeforeTheirDevicesAreReplayed()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                // A bitmap point at index 6 with one label is added to bulb01.
                EditCloud(harness, devices => ((JArray)TuyaDevice(devices, "bulb01")["dataPoints"]).Add(
                    JObject.Parse("{ 'index': 6, 'code': 'fault', 'type': 'bitmap', 'mode': 'ro', 'labels': [ 'lamp' ], 'value': 0 }")));
                harness.StartWithDevices();

                // Reported when the devices came online, before their HomeSeer devices existed.
                Assert.Equal(255, harness.Value("plug01:1"));
                Assert.Equal(500, harness.Value("bulb01:3"));
                Assert.Equal(0xff8000, harness.Value("bulb01:5"));
                Assert.Empty(harness.Data.CachedDataPointsChanged);

                // One change per point type: two booleans, an enum, a number, a colour, a bitmap
                // and a string.
                EditCloud(harness, devices =>
                {
                    SetCloudValue(devices, "plug01", 1, false);
                    SetCloudValue(devices, "socket01", 1, true);
                    SetCloudValue(devices, "bulb01", 2, "colour");
                    SetCloudValue(devices, "bulb01", 3, 700);
                    SetCloudValue(devices, "bulb01", 5, "00ff00007803e8");
                    SetCloudValue(devices, "bulb01", 6, 1);
                    SetCloudValue(devices, "bulb01", 7, "ab,cd");
                });
                harness.Sync(Harness.ACCOUNT);

                // The plug goes to 0 and the socket to 255. For the colour "00ff00007803e8", only
                // the first six hex digits become the value, 0x00ff00.
                Assert.Equal(new[] { 0.0, 255, 1, 700, 0x00ff00, 1, 1 },
                    new[] { "plug01:1", "socket01:1", "bulb01:2", "bulb01:3", "bulb01:5", "bulb01:6", "bulb01:7" }.Select(a => harness.Value(a)));
                // The same six digits are kept as the device string.
                Assert.Equal("00ff00", Device(harness, "bulb01:5").get_devString(null));
                // The string point keeps its text as the device string while its value is 1.
                Assert.Equal("ab,cd", Device(harness, "bulb01:7").get_devString(null));
            }
        }

        [Fact]
        public void PowerReadingsReachTheEnergyDataAndShutdownMarksTheRootsStopped()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                // A new power reading of 2000 is only queued by the synchronisation, so nothing
                // has reached the energy data yet.
                EditCloud(harness, devices => SetCloudValue(devices, "plug01", 19, 2000));
                harness.Sync(Harness.ACCOUNT);
                Assert.Empty(harness.Host.Application.EnergyData);

                // Shutdown both flushes the queued readings and marks every root stopped.
                harness.Host.Shutdown();

                List<EnergyAPIModule.EnergyData> sent = harness.Host.Application.EnergyData[harness.Ref("plug01:19")];
                // The amounts sent are the start-up reading, 12.34, and the later 2000, which
                // arrives as 20.0.
                Assert.Equal(new[] { 12.34, 20.0 }, sent.Select(data => data.Amount).Distinct());
                Assert.Single(harness.Host.Application.EnergyData);
                // Every root ends at -5 (Plugin Stopped) with its device string cleared.
                Assert.All(TuyaIds, id => Assert.Equal((-5.0, ""), (harness.Value(id), Device(harness, id).get_devString(null))));
            }
        }

        [Fact]
        public void DeviceCacheAndSyncDataAreSavedEncryptedAndReadBackAtTheNextStart()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                foreach (string file in new[] { "tuyadevices.dat", "tuyasync.dat" })
                {
                    // Single fails unless exactly one such file exists anywhere under the folder.
                    byte[] saved = File.ReadAllBytes(Directory.GetFiles(harness.Folder, file, SearchOption.AllDirectories).Single());
                    // 0x1f 0x8b is the gzip header; a file that starts with it would be gzip
                    // output only.
                    Assert.False(saved[0] == 0x1f && saved[1] == 0x8b, file + " is only compressed");
                }
                // The switch goes off in HomeSeer while the plug-in is stopped.
                harness.Host.Application.SetDeviceValueByRef(harness.Ref("plug01:1"), 0, false);
                // After the restart, the accounts start without a synchronisation, so the plug
                // comes from the saved device cache and is not connected.
                harness.Restart();
                harness.Plugin.StartAccounts();
                TuyaDevices tuyaDevices = harness.Devices(Harness.ACCOUNT);

                TuyaDevice plug = tuyaDevices.GetDeviceById("plug01");
                Assert.False(plug.IsConnected);
                Assert.Equal(true, plug.TuyaDeviceDataPoints[1].CurrentValue);
                // The HomeSeer switch is back at 255, the cached Tuya value, though it was set to
                // 0 while the plug-in was stopped.
                Assert.Equal(255, harness.Value("plug01:1"));

                // The cloud cannot be read: the plug-in synchronises from the saved sync data.
                File.WriteAllText(Path.Combine(harness.Folder, "tuya-cloud.json"), "unreadable");
                // The cloud file no longer parses, yet the plug connects and its root shows -2
                // (TCP).
                tuyaDevices.SyncDevices().Wait();
                Assert.True(plug.IsConnected);
                Assert.Equal(-2, harness.Value("plug01"));
            }
        }

        /// <summary>
        /// The deletion of local-only devices is turned on either for the one account or as a
        /// global default.
        /// </summary>
        [Theory]
        [InlineData("Account=1-someone@example.com&SaveAccount=1&DeleteLocalOnlyDevices=1")]
        [InlineData("SaveDefaults=1&GlobalDeleteLocalOnlyDevices=True")]
        public void ARemovedDeviceLosesItsMappingsAndIsDeletedWhenMarkedForFactoryReset(string deleteLocalOnly)
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                int bulb = harness.Ref("bulb01");
                // Marking plug01 for factory reset sets its root to -4 (Removing).
                harness.Run($"post {Harness.CONFIG} Account={Harness.ACCOUNT}&MarkFactoryReset=1&FactoryResetDevice=plug01");
                Assert.Equal(-4, harness.Value("plug01"));
                harness.Run($"post {Harness.CONFIG} {deleteLocalOnly}");

                // Both devices disappear from the cloud, but only plug01 was marked.
                EditCloud(harness, devices =>
                {
                    TuyaDevice(devices, "plug01").Remove();
                    TuyaDevice(devices, "bulb01").Remove();
                });
                harness.Sync(Harness.ACCOUNT);

                // The marked plug's root and all three children are deleted from HomeSeer.
                Assert.Equal(new[] { -1, -1, -1, -1 }, new[] { "plug01", "plug01:1", "plug01:9", "plug01:19" }.Select(harness.Ref));
                // The unmarked bulb keeps its HomeSeer device but loses its mappings: the root
                // lookup is null and the child lookup is 0.
                Assert.Equal(bulb, harness.Ref("bulb01"));
                Assert.Null(harness.Data.DeviceMappings.GetHomeSeerDevices("bulb01"));
                Assert.Equal(0, harness.Data.DeviceMappings.GetHomeSeerDevice("bulb01:3"));
                Assert.Equal(12, AllRefs(harness).Count);
            }
        }

        [Fact]
        public void RenamingOrMovingARootRenamesItsChildrenAndDeletingDropsTheMappings()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.StartWithDevices();
                int root = harness.Ref("plug01");
                // Renaming and moving the root must carry over to every child.
                harness.Run($"rename {root} Office Plug");
                harness.Run($"move {root} Office \"First Floor\"");

                DeviceClass child = Device(harness, "plug01:19");
                // A child is named after its root plus its data point code, and takes the root's
                // two locations.
                Assert.Equal(new[] { "Office Plug cur_power", "Office", "First Floor" }, new[] { child.get_Name(null), child.get_Location(null), child.get_Location2(null) });
                // Other roots' children keep their names.
                Assert.Equal("Hall Bulb bright_value", Device(harness, "bulb01:3").get_Name(null));

                // ToList copies the refs first, since each delete changes the mappings being read.
                foreach (int deviceRef in harness.Data.DeviceMappings.GetHomeSeerDevices("plug01").ToList())
                    harness.Run($"delete {deviceRef}");
                Assert.Null(harness.Data.DeviceMappings.GetHomeSeerDevices("plug01"));
                Assert.Equal(0, harness.Data.DeviceMappings.GetHomeSeerDevice("plug01:1"));

                // Found again at the next synchronisation, where the user had put it.
                harness.Sync(Harness.ACCOUNT);
                child = Device(harness, "plug01:1");
                // The devices are re-created with a new root ref, yet they keep the name and
                // locations set before the delete.
                Assert.NotEqual(root, harness.Ref("plug01"));
                Assert.Equal(new[] { "Office Plug switch_1", "Office", "First Floor" }, new[] { child.get_Name(null), child.get_Location(null), child.get_Location2(null) });
            }
        }

        [Fact]
        public void MappingsKeepOneRefPerAddressAndForgetADeviceWithItsLastRef()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                TuyaDevices tuyaDevices = harness.StartWithDevices();
                DeviceMappings mappings = new DeviceMappings();
                // An address with the "Tuya_" prefix and no index maps as the root; a bare
                // "id:index" maps to that data point.
                mappings.AddHomeSeerDevice(10, "Tuya_plug01", false, "Root Device");
                mappings.AddHomeSeerDevice(11, "plug01:1", false, "switch_1");
                mappings.AddHomeSeerDevice(12, "gone01:1", false, "switch_1");
                Assert.Equal(("plug01", DeviceMappings.ROOT_DEVICE), mappings.GetTuyaDevice(10));
                Assert.Equal(("plug01", 1), mappings.GetTuyaDevice(11));

                // A new ref for the same address replaces the old one.
                mappings.AddHomeSeerDevice(13, "plug01:1", false, "switch_1");
                Assert.Equal(13, mappings.GetHomeSeerDevice("plug01:1"));
                // Ref 11 was replaced, so it now maps to no device: (null, 0).
                Assert.Equal(((string)null, 0), mappings.GetTuyaDevice(11));

                // New on the cloud: the three not mapped; gone01 is no device of this account.
                var differences = mappings.GetDeviceDifferences(tuyaDevices);
                // Only account devices with no mapping are new; plug01 is mapped, and gone01,
                // which the account doesn't have, is not reported as old either.
                Assert.Equal(new[] { "bulb01", "plug02", "socket01" }, differences.newOnCloud.OrderBy(id => id));
                Assert.Empty(differences.oldOnCloud);

                // With the flag true, "SWITCH" still finds ref 13, whose code is switch_1.
                Assert.Contains(13, mappings.GetHomeSeerDevicesByDataPointCode(new[] { "Root Device", "SWITCH" }, true));
                Assert.DoesNotContain(10, mappings.GetHomeSeerDevicesByDataPointCode("switch", true));
                mappings.RemoveHomeSeerDevice(12);
                // Removing gone01's only ref forgets the device itself.
                Assert.Null(mappings.GetHomeSeerDevices("gone01"));
                Assert.DoesNotContain(12, mappings.GetHomeSeerDevicesByDataPointCode("switch_1", false));
                // Only the ref mapped through "Tuya_plug01" made a root.
                Assert.Equal(new[] { "plug01" }, mappings.GetRootDevices());

                // The refs handed out stay readable while mappings change.
                foreach (int deviceRef in mappings.GetAllDevices())
                    mappings.AddHomeSeerDevice(deviceRef + 100, "copy01:" + deviceRef, false, "switch_1");
                // Refs 10 and 13 were left, and each gained a copy while enumerating, so 2 + 2 =
                // 4.
                Assert.Equal(4, mappings.TotalHomeSeerDeviceCount);
            }
        }

        [Fact]
        public void EnergyReadingsAreSentWhenFlushedOrWhenMoreThanTenWait()
        {
            // With no cloud text, no cloud file is written; this test uses only the host.
            using (Harness harness = new Harness())
            {
                IHSApplication hs = harness.Host.Application;
                Dictionary<int, List<EnergyAPIModule.EnergyData>> sent = harness.Host.Application.EnergyData;
                DeviceMappings mappings = new DeviceMappings();
                mappings.AddHomeSeerDevice(5, "plug01:19", true, "cur_power");
                mappings.AddHomeSeerDevice(6, "plug01:1", false, "switch_1");

                // Readings 0 to 11 W are queued without a flush, so nothing is sent yet.
                for (int watts = 0; watts <= 11; watts++)
                    mappings.UpdateEnergyDevice(hs, 5, watts, false);
                // Ref 6 was not mapped as an energy device, so even a flushed reading sends
                // nothing.
                mappings.UpdateEnergyDevice(hs, 6, 7, true);
                Assert.Empty(sent);

                // The twelfth reading sends the eleven waiting (0 W is never queued).
                mappings.UpdateEnergyDevice(hs, 5, 12, false);
                // Readings 1 to 11 go out; the twelfth, 12 W, stays queued.
                Assert.Equal(Enumerable.Range(1, 11).Select(w => (double)w), sent[5].Select(data => data.Amount));
                Assert.All(sent[5], data => Assert.True(data.Amount_End >= data.Amount_Start));

                // A flush sends what is still waiting, so 12 W arrives last.
                mappings.WriteAllEnergyDevices(hs, true);
                Assert.Equal(12, sent[5].Last().Amount);
                Assert.Equal(new[] { 5 }, sent.Keys);

                // A removed device's readings are dropped.
                mappings.RemoveHomeSeerDevice(5);
                mappings.UpdateEnergyDevice(hs, 5, 3, true);
                mappings.WriteAllEnergyDevices(hs, true);
                // The 3 W reading for the removed ref was dropped, leaving the earlier 11 + 1 =
                // 12.
                Assert.Equal(12, sent[5].Count);

                // An energy device mapped while all are written waits for the next write.
                mappings.AddHomeSeerDevice(8, "plug05:19", true, "cur_power");
                mappings.UpdateEnergyDevice(hs, 8, 4, false);
                // DispatchProxy.Create builds an IHSApplication whose calls all go to
                // MappingWhileSending.Invoke.
                IHSApplication mapping = DispatchProxy.Create<IHSApplication, MappingWhileSending>();
                ((MappingWhileSending)mapping).Set(hs, mappings);
                // Ref 9 is mapped while ref 8's reading is being sent; the write still sends ref
                // 8's single queued reading.
                mappings.WriteAllEnergyDevices(mapping, true);
                Assert.Equal(4, sent[8].Single().Amount);
            }
        }

        /// <summary>
        /// Hands each call on to HomeSeer; while readings are sent, another device is mapped, as a
        /// synchronisation may do on its own thread.
        /// </summary>
        public class MappingWhileSending : DispatchProxy
        {
            /// <summary>
            /// Set fills both fields after creation, because DispatchProxy.Create builds the proxy
            /// with its parameterless constructor.
            /// </summary>
            IHSApplication hs;
            DeviceMappings mappings;

            internal void Set(IHSApplication hs, DeviceMappings mappings) => (this.hs, this.mappings) = (hs, mappings);

            protected override object Invoke(MethodInfo method, object[] args)
            {
                // Each Energy_AddDataArray call maps ref 9 before the call is forwarded.
                if (method.Name == nameof(IHSApplication.Energy_AddDataArray))
                    mappings.AddHomeSeerDevice(9, "plug06:19", true, "cur_power");
                // Every call, including the energy one, is passed to the real host by reflection.
                return method.Invoke(hs, args);
            }
        }
    }
}
