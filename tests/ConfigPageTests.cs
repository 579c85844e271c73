/*
 * Exercises the Config page by posting its forms through harness.Run and reading back the HTML,
 * the plug-in's INI file and PluginData. Global settings go in a Defaults section, each account
 * gets an encoded row in an Accounts section, and each account's overrides go in a section named
 * by its id. Restart followed by StartAccounts shows what is read back from storage. Accounts are
 * added with harness.AddAccount and synchronised with Sync before Device reads their HomeSeer
 * devices. The factory-reset test edits the cloud file named by TUYA_CLOUD to take a device away
 * and bring it back.
 */
using System;
using System.IO;
using Scheduler.Classes;
using Xunit;

namespace HSPI_RendarenTuya.Tests
{
    /// <summary>
    /// The Config page: global defaults, accounts with their overrides, and the factory-reset marks,
    /// each through the stand-in host's typed commands.
    /// </summary>
    public class ConfigPageTests
    {
        const string CONFIG = Harness.CONFIG;
        const string FIRST = Harness.ACCOUNT;
        /// <summary>
        /// Id of the second account, added with country code 44: the country code, a dash and the
        /// user name.
        /// </summary>
        const string OTHER = "44-other@example.com";

        static string Ini(Harness harness, string section, string key)
        {
            // An empty default means a missing key reads as an empty string, which the tests use
            // to check that a setting is absent or was removed.
            return harness.Host.Application.GetINISetting(section, key, "", harness.Plugin.IniFileName());
        }

        /// <summary>
        /// Name, locations, value and string of the HomeSeer device for a Tuya address.
        /// </summary>
        static (string Name, string Location, string Location2, double Value, string String) Device(Harness harness, string tuyaAddress)
        {
            var hs = harness.Host.Application;
            // Ref turns a Tuya address, a device id with an optional :index, into the HomeSeer
            // reference; it gives -1 once the device is gone.
            int dvRef = harness.Ref(tuyaAddress);
            DeviceClass device = hs.GetDeviceByRef(dvRef);
            return (device.get_Name(hs), device.get_Location(hs), device.get_Location2(hs), hs.DeviceValueEx(dvRef), hs.DeviceString(dvRef));
        }

        /// <summary>
        /// Both accounts added through the page, behind the expiry check; the page shown after each
        /// add is the new account's.
        /// </summary>
        static void StartBoth(Harness harness)
        {
            // Accounts are started before the adds; after a Restart the account state is null
            // until StartAccounts runs again.
            harness.Plugin.StartAccounts();
            harness.AddAccount(1, "someone@example.com", "secret");
            Assert.Contains($"<option value='{FIRST}' selected>", harness.Run("page " + CONFIG));
            harness.AddAccount(44, "other@example.com", "pass2");
            // The query names the first account, yet the page selects the account just added.
            Assert.Contains($"<option value='{OTHER}' selected>", harness.Run($"page {CONFIG} account={FIRST}"));
        }

        [Fact]
        public void DefaultsPostedAreUsedAndReadBackAfterRestart()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                // Every global default in one post. The statuses count is also checked directly in
                // the Defaults section of the INI file.
                harness.Run($"post {CONFIG} SaveDefaults=1&GlobalMqttOnly=True&GlobalUseEnergyApi=False&GlobalAutoRenameChildren=False" +
                    "&GlobalDeleteLocalOnlyDevices=True&GlobalLastStatusesToKeep=7&GlobalLoggingLevel=Debug");
                Assert.Contains("Defaults saved.", harness.Run("page " + CONFIG));
                Assert.Equal("7", Ini(harness, "Defaults", ConfigPage.LAST_STATUSES_TO_KEEP));

                // Restart reloads from the INI file, so every value checked below comes from
                // storage.
                harness.Restart();
                PluginData data = harness.Data;
                Assert.True(data.GlobalMqttOnly);
                Assert.False(data.GlobalUseEnergyApi);
                Assert.False(data.GlobalAutoRenameChildren);
                Assert.True(data.GlobalDeleteLocalOnlyDevices);
                Assert.Equal(7, data.GlobalLastStatusesToKeep);
                Assert.Equal(HomeSeerShared.HomeSeerSharedPluginBase.LogLevels.Debug, harness.Plugin.LogLevel);
                Assert.Contains("<option value='Debug' selected", harness.Run("page " + CONFIG));

                // An account without overrides uses them: its TCP plug is seen through MQTT only,
                // and renaming the root leaves the children's names alone.
                harness.StartWithDevices();
                // With MQTT only on by default, the TCP plug's root value reads -1.
                Assert.Equal(-1, Device(harness, "plug01").Value);
                harness.Run($"rename {harness.Ref("plug01")} Kitchen");
                Assert.Equal("Desk Plug switch_1", Device(harness, "plug01:1").Name);

                // A mistake is answered on the page and changes nothing.
                harness.Run($"post {CONFIG} SaveDefaults=1&GlobalMqttOnly=False&GlobalLastStatusesToKeep=many");
                Assert.Contains("Statuses to keep must be a number", harness.Run("page " + CONFIG));
                Assert.True(harness.Data.GlobalMqttOnly);
            }
        }

        [Fact]
        public void AccountsAddedAreVerifiedSavedEncryptedStartedAndReadBackAfterRestart()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                StartBoth(harness);
                foreach (string accountId in new[] { FIRST, OTHER })
                {
                    string page = harness.Run($"page {CONFIG} account={accountId}");
                    Assert.Contains("Verified: True", page);
                    Assert.DoesNotContain("Last login: never", page);
                    // The Accounts row is Base64 text, and its decoded form does not contain the
                    // user name's domain.
                    string stored = Ini(harness, "Accounts", accountId);
                    Assert.NotEqual(string.Empty, stored);
                    Assert.DoesNotContain("example.com", TuyaSmart.Util.Base64.DecodeFrom64(stored));
                    // The verified flag is stored for the account, but not as the literal text
                    // True.
                    Assert.NotEqual(string.Empty, Ini(harness, accountId, ConfigPage.ENC_VERIFIED));
                    Assert.NotEqual("True", Ini(harness, accountId, ConfigPage.ENC_VERIFIED));
                    harness.Sync(accountId);
                }
                // plug01 comes from the first account and plug03 from the second, so both accounts
                // synchronised.
                Assert.True(harness.Ref("plug01") > 0 && harness.Ref("plug03") > 0);
                // Adding the second account started the first one again, not only the new one.
                Assert.False(harness.Logged("error adding account mapping"));

                harness.Restart();
                // After Restart there is no account state until StartAccounts reads the rows
                // again.
                Assert.Null(harness.Data.AccountState);
                harness.Plugin.StartAccounts();
                // Both accounts are verified again, in the order they were added.
                Assert.Equal(new[] { FIRST, OTHER }, harness.Data.AccountState.GetVerifiedAccountIds());
                harness.Sync(OTHER);
                Assert.Contains("Verified: True", harness.Run($"page {CONFIG} account={OTHER}"));

                // An account row that cannot be read leaves the accounts after it.
                harness.Restart();
                // The first row is overwritten in place, so StartAccounts has to read it before
                // the second account's row.
                harness.Host.Application.SaveINISetting("Accounts", FIRST, "unreadable", harness.Plugin.IniFileName());
                harness.Plugin.StartAccounts();
                Assert.Equal(new[] { OTHER }, harness.Data.AccountState.GetVerifiedAccountIds());
            }
        }

        [Theory]
        [InlineData("1", "someone@example.com", "wrong", "USER_PASSWD_WRONG")]
        [InlineData("one", "someone@example.com", "secret", "The country code must be a number.")]
        [InlineData("1", "", "secret", "Enter a user and a password.")]
        public void AccountNotAddedIsAnsweredOnThePage(string countryCode, string user, string password, string answer)
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                harness.Plugin.StartAccounts();
                harness.Run($"post {CONFIG} AddAccount=1&CountryCode={countryCode}&User={user}&Password={password}");
                // The rows give a password the cloud rejects, a country code that is not a number,
                // and an empty user.
                Assert.Contains(answer, harness.Run("page " + CONFIG));
                // Nothing is kept: no account id, no Accounts row and no device mappings for the
                // account.
                Assert.Empty(harness.Data.AccountState.GetAccountIds());
                Assert.Equal(string.Empty, Ini(harness, "Accounts", FIRST));
                Assert.Null(harness.Data.AccountMappings.GetTuyaDevices(FIRST));
            }
        }

        [Fact]
        public void WrongNewPasswordShowsTheLoginErrorAndKeepsTheAccount()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                StartBoth(harness);
                // A failed reset shows the login error on the page and records it as the last
                // login error, with text before the code, while the account itself stays.
                harness.Run($"post {CONFIG} Account={OTHER}&ResetPassword=1&NewPassword=wrong");
                string page = harness.Run($"page {CONFIG} account={OTHER}");
                Assert.Contains($"Login for {OTHER} failed: USER_PASSWD_WRONG", page);
                Assert.Matches("Last login error: [^<]+ USER_PASSWD_WRONG", page);

                // The right password saves the accounts, empties the last login error before its
                // <br>, and verifies the account again.
                harness.Run($"post {CONFIG} Account={OTHER}&ResetPassword=1&NewPassword=pass2");
                page = harness.Run($"page {CONFIG} account={OTHER}");
                Assert.Contains("Accounts saved.", page);
                Assert.Contains("Last login error: <br>", page);
                Assert.Contains("Verified: True", page);
            }
        }

        [Fact]
        public void AccountOverridesAreSavedAndUsedAndRemovingAnAccountDropsIt()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                StartBoth(harness);
                // Account overrides use 1 for on, 0 for off and -1 for the default; locations are
                // plain text.
                harness.Run($"post {CONFIG} Account={FIRST}&SaveAccount=1&Location1=Garage&Location2=Shed&LoggingLevel=Debug" +
                    "&MqttOnly=1&AutoRenameChildren=0&UseEnergyApi=-1&DeleteLocalOnlyDevices=-1");
                // Overrides are stored in the section named by the account id.
                Assert.Equal("Garage", Ini(harness, FIRST, ConfigPage.LOCATION1));
                Assert.Equal("1", Ini(harness, FIRST, ConfigPage.MQTT_ONLY));
                harness.Sync(FIRST);
                harness.Sync(OTHER);

                // The first account's locations, MQTT only and no renaming of children; the other
                // uses the defaults.
                var plug01 = Device(harness, "plug01");
                // -1 is the same MQTT-only value the defaults test sees, now coming from this
                // account's override.
                Assert.Equal(("Garage", "Shed", -1.0), (plug01.Location, plug01.Location2, plug01.Value));
                // The second account has no location override, so its plug gets the default
                // location.
                Assert.Equal("Rendaren Tuya", Device(harness, "plug03").Location);
                harness.Run($"rename {harness.Ref("plug01")} Kitchen");
                harness.Run($"rename {harness.Ref("plug03")} Porch");
                Assert.Equal("Desk Plug switch_1", Device(harness, "plug01:1").Name);
                // The second account still renames children, so its child takes the new root name
                // followed by the data point's name.
                Assert.Equal("Porch switch_1", Device(harness, "plug03:1").Name);

                // Debug logging reports each quiet synchronisation of that account only.
                harness.Sync(FIRST);
                harness.Sync(OTHER);
                Assert.True(harness.Logged($"Synchronization complete for account {FIRST}. Total"));
                Assert.False(harness.Logged($"Synchronization complete for account {OTHER}. Total"));

                // "-1" goes back to the default.
                harness.Run($"post {CONFIG} Account={FIRST}&SaveAccount=1&LoggingLevel=-1&MqttOnly=-1");
                // LoggingLevel -1 removes the key, while MqttOnly -1 is stored as the text -1;
                // both stand for the default.
                Assert.Equal(string.Empty, Ini(harness, FIRST, ConfigPage.LOGGING_LEVEL));
                Assert.Equal("-1", Ini(harness, FIRST, ConfigPage.MQTT_ONLY));

                harness.Restart();
                harness.Plugin.StartAccounts();
                // The Garage location is read back into the form after the restart.
                Assert.Contains("value='Garage'", harness.Run($"page {CONFIG} account={FIRST}"));

                // Removing an account deletes its Accounts row and empties its own section,
                // leaving only the first account id.
                harness.Run($"post {CONFIG} Account={OTHER}&RemoveAccount=1");
                Assert.DoesNotContain(OTHER, harness.Run("page " + CONFIG));
                Assert.Equal(string.Empty, Ini(harness, "Accounts", OTHER));
                Assert.Empty(harness.Host.Application.GetINISectionEx(OTHER, harness.Plugin.IniFileName()));
                Assert.Equal(new[] { FIRST }, harness.Data.AccountState.GetAccountIds());
            }
        }

        [Fact]
        public void FactoryResetMarksRootDevicesUntilTheDeviceIsDeleted()
        {
            using (Harness harness = new Harness(Harness.CloudJson))
            {
                StartBoth(harness);
                // Deleting local-only devices by default is what lets the device vanish at the end
                // of this test.
                harness.Run($"post {CONFIG} SaveDefaults=1&GlobalDeleteLocalOnlyDevices=True");
                harness.Sync(FIRST);
                harness.Sync(OTHER);
                // Marks are posted per account and per device id.
                harness.Run($"post {CONFIG} Account={FIRST}&MarkFactoryReset=1&FactoryResetDevice=plug01");
                harness.Run($"post {CONFIG} Account={FIRST}&MarkFactoryReset=1&FactoryResetDevice=socket01");
                harness.Run($"post {CONFIG} Account={OTHER}&MarkFactoryReset=1&FactoryResetDevice=plug03");
                foreach (string device in new[] { "plug01", "socket01", "plug03" })
                    Assert.Equal((-4.0, "(Scheduled for Deletion)"), (Device(harness, device).Value, Device(harness, device).String));
                Assert.Contains("plug01 Desk Plug (marked for factory reset)", harness.Run($"page {CONFIG} account={FIRST}"));

                harness.Run($"post {CONFIG} Account={FIRST}&UnmarkFactoryReset=1&FactoryResetDevice=plug01");
                // Unmarking leaves the root at -2.
                Assert.Equal(-2, Device(harness, "plug01").Value);
                // plug03 belongs to the second account, so marking it under the first is refused
                // with a message on the page.
                harness.Run($"post {CONFIG} Account={FIRST}&MarkFactoryReset=1&FactoryResetDevice=plug03");
                Assert.Contains($"Account {FIRST} has no device plug03.", harness.Run($"page {CONFIG} account={FIRST}"));

                // The device leaves the cloud: its devices go (delete local-only by default) and
                // the mark with them, so it comes back unmarked.
                string cloudFile = Environment.GetEnvironmentVariable("TUYA_CLOUD");
                string cloud = File.ReadAllText(cloudFile);
                // Renaming the id in the cloud file makes plug03 absent from the next sync of the
                // second account.
                File.WriteAllText(cloudFile, cloud.Replace("\"id\": \"plug03\"", "\"id\": \"plug03gone\""));
                harness.Sync(OTHER);
                Assert.Equal(-1, harness.Ref("plug03"));
                File.WriteAllText(cloudFile, cloud);
                harness.Sync(OTHER);
                // The device created again has root value -1 rather than the marked -4.
                Assert.Equal(-1, Device(harness, "plug03").Value);
            }
        }
    }
}
