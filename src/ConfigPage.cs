/*
 * Builds the plug-in's configuration form and acts on what it posts back. GetWebPage renders the
 * global defaults and, once account state exists, the selected account's status, overrides and
 * factory-reset list, followed by an add-account form. PostBackProc works out which submit button
 * was pressed, runs the matching handler and stores a message that the next GetWebPage shows once
 * and then clears. configuringAccountId carries the selected account from one request to the next.
 * Adding an account or resetting a password logs in to the cloud first, and only after a
 * successful login are the accounts saved and restarted through RestartAccounts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using HomeSeerShared;
using TuyaSmart.Device;
using static HomeSeerShared.HomeSeerSharedPluginBase;

namespace HSPI_RendarenTuya
{
    /// <summary>
    /// The plug-in's "Config" page: the global defaults, the accounts with their overrides and
    /// login state, and the devices marked for factory reset. Keys starting "Enc_" are stored
    /// encrypted and keys starting "Vol_" are never stored; no other key starts with "Enc".
    /// </summary>
    internal class ConfigPage
    {
        public const string ENC_VERIFIED = "Enc_Verified";
        public const string LOCATION1 = "Location1";
        public const string LOCATION2 = "Location2";
        public const string DELETE_LOCAL_ONLY_DEVICES = "DeleteLocalOnlyDevices";
        public const string LOGGING_LEVEL = "LoggingLevel";
        public const string MQTT_ONLY = "MqttOnly";
        public const string AUTO_RENAME_CHILDREN = "AutoRenameChildren";
        public const string USE_ENERGY_API = "UseEnergyApi";
        public const string LAST_STATUSES_TO_KEEP = "LastStatusesToKeep";
        public const string LAST_LOGIN = "LastLogin";
        public const string VOL_LASTLOGINERROR = "Vol_LastLoginError";
        public const string VOL_LASTSMARTLINKUTC = "Vol_LastSmartLinkUtc";
        public const string VOL_NEWACCOUNT = "Vol_NewAccount";

        /// <summary>
        /// Keys whose per-account override has three states: "-1" (use the global default), "1" or
        /// "0". GetWebPage and SaveAccount both loop over this array, so a key added here gets both
        /// a form field and saving.
        /// </summary>
        static readonly string[] BOOL_DEFAULTS = { MQTT_ONLY, USE_ENERGY_API, AUTO_RENAME_CHILDREN, DELETE_LOCAL_ONLY_DEVICES };

        readonly HSPI plugin;
        /// <summary>
        /// Ids of devices marked for factory reset, compared ignoring case. Every read and change
        /// of the set happens while locking the set itself, because it is touched by page posts and
        /// by the two public helpers below.
        /// </summary>
        readonly HashSet<string> factoryResetDeviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Account shown in the account section. It is kept between requests, so a render without
        /// an "account" query value shows the same account as before.
        /// </summary>
        string configuringAccountId = string.Empty;
        /// <summary>
        /// One-shot status text. Post handlers set it, and the next GetWebPage shows it and then
        /// clears it.
        /// </summary>
        string message = string.Empty;

        internal ConfigPage(HSPI plugin)
        {
            this.plugin = plugin;
        }

        internal string PageName
        {
            get { return "RendarenTuyaConfig"; }
        }

        PluginData Data
        {
            get { return plugin.pluginData; }
        }

        internal bool FactoryResetContainsDevice(TuyaDevice tuyaDevice)
        {
            lock (factoryResetDeviceIds)
            {
                // A null device yields false rather than an error.
                return tuyaDevice != null && factoryResetDeviceIds.Contains(tuyaDevice.Id);
            }
        }

        /// <summary>
        /// Drops the mark of a deleted device, so the set does not keep ids that no longer exist.
        /// </summary>
        internal void FactoryResetDeviceDeleted(TuyaDevice tuyaDevice)
        {
            lock (factoryResetDeviceIds)
            {
                if (tuyaDevice != null)
                    factoryResetDeviceIds.Remove(tuyaDevice.Id);
            }
        }

        internal string GetWebPage(string user, int userRights, string queryString)
        {
            // An "account" value in the query string wins over the remembered id. For example,
            // with no query the id from the last request is used.
            string requested = HttpUtility.ParseQueryString(queryString ?? string.Empty)["account"] ?? configuringAccountId;
            StringBuilder stb = new StringBuilder();
            stb.Append("<form method='post' action='").Append(PageName).Append("'>\r\n");
            if (!string.IsNullOrEmpty(message))
                stb.Append("<p class='message'>").Append(HttpUtility.HtmlEncode(message)).Append("</p>\r\n");
            // Cleared right after it is appended, so each message is shown only once.
            message = string.Empty;

            stb.Append("<h3>Defaults</h3>\r\n");
            AppendSelect(stb, "Global" + MQTT_ONLY, "MQTT only", Data.GlobalMqttOnly.ToString(), "True", "False");
            AppendSelect(stb, "Global" + USE_ENERGY_API, "Use the energy API", Data.GlobalUseEnergyApi.ToString(), "True", "False");
            AppendSelect(stb, "Global" + AUTO_RENAME_CHILDREN, "Rename and move child devices with their root", Data.GlobalAutoRenameChildren.ToString(), "True", "False");
            AppendSelect(stb, "Global" + DELETE_LOCAL_ONLY_DEVICES, "Delete devices no longer in the cloud", Data.GlobalDeleteLocalOnlyDevices.ToString(), "True", "False");
            AppendTextBox(stb, "Global" + LAST_STATUSES_TO_KEEP, "Statuses to keep", Data.GlobalLastStatusesToKeep.ToString());
            // Lists every LogLevels name; AppendSelect marks the current level as selected.
            AppendSelect(stb, "Global" + LOGGING_LEVEL, "Log level", plugin.LogLevel.ToString(), Enum.GetNames(typeof(LogLevels)));
            AppendButton(stb, "SaveDefaults", "Save defaults");

            AccountState accountState = Data.AccountState;
            // Without account state only the defaults section is rendered, and the form is closed
            // early. PostBackProc rejects every post except SaveDefaults in the same case.
            if (accountState == null)
            {
                stb.Append("<p>Accounts are not started, so only the global defaults can be changed.</p>\r\n</form>\r\n");
                return stb.ToString();
            }

            stb.Append("<h3>Accounts</h3>\r\n");
            // Stored so that a later post without an Account field falls back to this id.
            configuringAccountId = accountState.GetConfiguringOrFirstAccountId(requested);
            IList<string> accountIds = accountState.GetAccountIds();
            if (accountIds.Count > 0)
                AppendSelect(stb, "Account", "Account", configuringAccountId, new List<string>(accountIds).ToArray());
            Account account = accountState.GetAccountById(configuringAccountId);
            if (account != null)
            {
                long lastLogin = account.GetLongSetting(LAST_LOGIN);
                // Login stores the login time as DateTime.ToBinary of UTC. Here a value of
                // long.MinValue is shown as "never", and anything else is converted back and shown
                // in local time.
                stb.Append("<p>Last login: ").Append(lastLogin == long.MinValue ? "never" : DateTime.FromBinary(lastLogin).ToLocalTime().ToString()).Append("<br>\r\n");
                stb.Append("Last login error: ").Append(HttpUtility.HtmlEncode(account.GetSetting(VOL_LASTLOGINERROR))).Append("<br>\r\n");
                stb.Append("Verified: ").Append(account.GetBoolSetting(ENC_VERIFIED)).Append("</p>\r\n");
                AppendTextBox(stb, LOCATION1, "Location", account.GetSetting(LOCATION1));
                AppendTextBox(stb, LOCATION2, "Location 2", account.GetSetting(LOCATION2));
                // "-1" is added as an extra option meaning no override; SaveAccount removes the
                // setting when it is chosen.
                AppendSelect(stb, LOGGING_LEVEL, "Log level (-1 uses the default)", account.GetSetting(LOGGING_LEVEL, "-1"), new List<string>(Enum.GetNames(typeof(LogLevels))) { "-1" }.ToArray());
                foreach (string key in BOOL_DEFAULTS)
                {
                    bool? value = account.GetNullableBoolSetting(key);
                    // Maps the nullable setting to an option: null gives "-1", true gives "1" and
                    // false gives "0".
                    AppendSelect(stb, key, key + " (-1 uses the default)", value == null ? "-1" : (value == true ? "1" : "0"), "-1", "1", "0");
                }
                AppendButton(stb, "SaveAccount", "Save account");
                AppendTextBox(stb, "NewPassword", "New password", string.Empty);
                AppendButton(stb, "ResetPassword", "Reset password");
                AppendButton(stb, "RemoveAccount", "Remove account");

                stb.Append("<h3>Factory reset</h3>\r\n");
                TuyaDevices tuyaDevices = Data.AccountMappings.GetTuyaDevices(account.AccountId);
                // A missing device list becomes an empty list. The ids are sorted ignoring case so
                // the list keeps a stable order.
                List<string> deviceIds = new List<string>(tuyaDevices?.GetDeviceIds() ?? new HashSet<string>());
                deviceIds.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string deviceId in deviceIds)
                {
                    // tuyaDevices cannot be null here, because deviceIds has entries only when it
                    // came from tuyaDevices.
                    TuyaDevice tuyaDevice = tuyaDevices.GetDeviceById(deviceId);
                    stb.Append(HttpUtility.HtmlEncode(deviceId)).Append(' ').Append(HttpUtility.HtmlEncode(tuyaDevice?.Name))
                        .Append(FactoryResetContainsDevice(tuyaDevice) ? " (marked for factory reset)" : string.Empty).Append("<br>\r\n");
                }
                AppendTextBox(stb, "FactoryResetDevice", "Device id", string.Empty);
                AppendButton(stb, "MarkFactoryReset", "Mark for factory reset");
                AppendButton(stb, "UnmarkFactoryReset", "Remove the mark");
            }

            stb.Append("<h3>Add an account</h3>\r\n");
            AppendTextBox(stb, "CountryCode", "Country code", string.Empty);
            AppendTextBox(stb, "User", "User", string.Empty);
            AppendTextBox(stb, "Password", "Password", string.Empty);
            AppendButton(stb, "AddAccount", "Add account");
            stb.Append("</form>\r\n");
            return stb.ToString();
        }

        internal string PostBackProc(string data, string user, int userRights)
        {
            // The body is URL-encoded form data. Each submit button posts its own name, so the
            // presence of a key tells which button was pressed. SaveDefaults is checked first
            // because it is the only action that works without account state.
            NameValueCollection post = HttpUtility.ParseQueryString(data ?? string.Empty);
            if (post["SaveDefaults"] != null)
                SaveDefaults(post);
            else if (Data.AccountState == null)
                message = "Accounts are not started, so only the global defaults can be changed.";
            else if (post["AddAccount"] != null)
                AddAccount(post["CountryCode"], post["User"], post["Password"]);
            else
            {
                // Uses the posted Account select value, or the remembered id when the form had no
                // select (no accounts listed).
                string accountId = post["Account"] ?? configuringAccountId;
                Account account = string.IsNullOrEmpty(accountId) ? null : Data.AccountState.GetAccountById(accountId);
                if (account == null)
                    message = "No account is selected.";
                else if (post["ResetPassword"] != null)
                    ResetPassword(account, post["NewPassword"]);
                else if (post["RemoveAccount"] != null)
                    RemoveAccount(account);
                else if (post["SaveAccount"] != null)
                    SaveAccount(account, post);
                else if (post["MarkFactoryReset"] != null || post["UnmarkFactoryReset"] != null)
                    MarkFactoryReset(account, post["FactoryResetDevice"], post["MarkFactoryReset"] != null);
                // Set after the handler has run, so this id replaces any id that RestartAccounts
                // chose.
                configuringAccountId = accountId;
            }
            // Always returns an empty string; the page is rebuilt by GetWebPage.
            return string.Empty;
        }

        void SaveDefaults(NameValueCollection post)
        {
            // Both values are checked before anything is stored, so one bad value leaves every
            // default unchanged. A missing field falls back to the current value; "-3" or "abc" is
            // rejected. IsDefined is needed because Enum.TryParse also accepts numeric strings
            // such as "42" that name no level.
            if (!int.TryParse(post["Global" + LAST_STATUSES_TO_KEEP] ?? Data.GlobalLastStatusesToKeep.ToString(), out int lastStatusesToKeep) || lastStatusesToKeep < 0
                || !Enum.TryParse(post["Global" + LOGGING_LEVEL] ?? plugin.LogLevel.ToString(), out LogLevels logLevel) || !Enum.IsDefined(typeof(LogLevels), logLevel))
            {
                message = "Statuses to keep must be a number and the log level one of the listed levels.";
                return;
            }
            // A field that is missing or does not parse keeps the current value. bool.TryParse
            // accepts the "True"/"False" option values ignoring case.
            Data.GlobalMqttOnly = ReadBool(post, "Global" + MQTT_ONLY, Data.GlobalMqttOnly);
            Data.GlobalUseEnergyApi = ReadBool(post, "Global" + USE_ENERGY_API, Data.GlobalUseEnergyApi);
            Data.GlobalAutoRenameChildren = ReadBool(post, "Global" + AUTO_RENAME_CHILDREN, Data.GlobalAutoRenameChildren);
            Data.GlobalDeleteLocalOnlyDevices = ReadBool(post, "Global" + DELETE_LOCAL_ONLY_DEVICES, Data.GlobalDeleteLocalOnlyDevices);
            Data.GlobalLastStatusesToKeep = lastStatusesToKeep;
            plugin.LogLevel = logLevel;
            Data.WriteSettings(plugin);
            // The statuses count is also written to the "Defaults" section of the INI file under
            // its own key.
            plugin.HsApplication.SaveINISetting("Defaults", LAST_STATUSES_TO_KEEP, lastStatusesToKeep.ToString(), plugin.IniFileName());
            message = "Defaults saved.";
        }

        static bool ReadBool(NameValueCollection post, string key, bool current)
        {
            // A missing key gives null, TryParse fails, and the current value is returned.
            return bool.TryParse(post[key], out bool value) ? value : current;
        }

        void AddAccount(string countryCodeText, string userName, string password)
        {
            // Accepts only a positive integer; "0", "-1" and text are rejected before any login is
            // tried.
            if (!int.TryParse(countryCodeText, out int countryCode) || countryCode <= 0)
            {
                message = "The country code must be a number.";
                return;
            }
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            {
                message = "Enter a user and a password.";
                return;
            }
            // The user name is trimmed for both the existence check and the credentials, so " bob"
            // and "bob" count as the same account.
            if (Data.AccountState.AccountExists(countryCode, userName.Trim()))
            {
                message = "The account exists already; reset its password instead.";
                return;
            }
            TuyaSmart.TuyaCredentials tuyaCredentials = new TuyaSmart.TuyaCredentials(countryCode, userName.Trim(), password);
            Dictionary<string, string> settings = new Dictionary<string, string>();
            // On failure Login has already set the message, and nothing is added.
            if (!Login(tuyaCredentials, settings))
                return;
            Data.AccountState.AddAccount(new Account(tuyaCredentials, settings));
            RestartAccounts(tuyaCredentials.AccountId);
        }

        void ResetPassword(Account account, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                message = "Enter the new password.";
                return;
            }
            // Splits the account id at its first '-' into country code and user, so "49-a-b" gives
            // 49 and "a-b". int.Parse throws when the first part is not a number.
            string[] parts = account.AccountId.Split(new char[] { '-' }, 2);
            TuyaSmart.TuyaCredentials tuyaCredentials = new TuyaSmart.TuyaCredentials(int.Parse(parts[0]), parts[1], password);
            Dictionary<string, string> settings = new Dictionary<string, string>();
            // Copies the existing settings, so the replacement account keeps its overrides; Login
            // then adds or removes its own keys in this copy.
            foreach (KeyValuePair<string, string> setting in account.GetAllSettings())
                settings[setting.Key] = setting.Value;
            if (!Login(tuyaCredentials, settings))
            {
                // Only the error is copied back, and the old account stays in place unchanged
                // otherwise.
                account.AddSetting(VOL_LASTLOGINERROR, settings[VOL_LASTLOGINERROR]);
                return;
            }
            // Removing and then adding replaces the account with one holding the new password.
            Data.AccountState.RemoveAccount(account.AccountId);
            Data.AccountState.AddAccount(new Account(tuyaCredentials, settings));
            RestartAccounts(tuyaCredentials.AccountId);
        }

        /// <summary>
        /// Logs in once with the credentials. On success the settings are marked verified with the
        /// login time; on failure the error is kept in the settings and shown.
        /// </summary>
        bool Login(TuyaSmart.TuyaCredentials tuyaCredentials, Dictionary<string, string> settings)
        {
            // Derived from the SHA-1 of the account id, so an account always logs in with the same
            // device id.
            string deviceId = "HomeSeer_" + Sha1Utils.SHA1HashStringForUTF8String(tuyaCredentials.AccountId);
            using (TuyaSmart.TuyaClient tuyaClient = new TuyaSmart.TuyaClient(TuyaSmart.TuyaClient.AccessKeyTypeEnum.Market, Data.androidAccessId, Data.androidAccessKey, tuyaCredentials.Region, deviceId, tuyaCredentials, (client, token) => client.UserLogin()))
            {
                // Blocks the page request until the login finishes; the using block disposes the
                // client afterwards.
                TuyaSmart.Cloud.Model.ResponseMessage result = tuyaClient.UserLogin().GetAwaiter().GetResult();
                if (!result.IsSuccessful())
                {
                    // Stamped with the local time followed by the error code and message.
                    settings[VOL_LASTLOGINERROR] = $"{DateTime.Now} {result.GetErrorCode()}:{result.GetErrorMsg()}";
                    message = $"Login for {tuyaCredentials.AccountId} failed: {result.GetErrorCode()}:{result.GetErrorMsg()}";
                    return false;
                }
            }
            // Set only after a successful login, and any earlier login error is removed.
            settings[ENC_VERIFIED] = true.ToString();
            settings[LAST_LOGIN] = DateTime.UtcNow.ToBinary().ToString();
            settings.Remove(VOL_LASTLOGINERROR);
            return true;
        }

        void RemoveAccount(Account account)
        {
            Data.AccountState.RemoveAccount(account.AccountId);
            // After the account leaves the account state, its INI section is cleared too.
            plugin.HsApplication.ClearINISection(account.AccountId, plugin.IniFileName());
            RestartAccounts(string.Empty);
        }

        void SaveAccount(Account account, NameValueCollection post)
        {
            // A missing field keeps the current value.
            account.AddSetting(LOCATION1, post[LOCATION1] ?? account.GetSetting(LOCATION1));
            account.AddSetting(LOCATION2, post[LOCATION2] ?? account.GetSetting(LOCATION2));
            string logLevel = post[LOGGING_LEVEL];
            // "-1" removes the override. A missing or undefined level leaves the setting as it
            // was.
            if (logLevel == "-1")
                account.RemoveSetting(LOGGING_LEVEL);
            else if (Enum.TryParse(logLevel, out LogLevels level) && Enum.IsDefined(typeof(LogLevels), level))
                account.AddSetting(LOGGING_LEVEL, level.ToString());
            foreach (string key in BOOL_DEFAULTS)
            {
                // Only the three tri-state values are stored; "-1" is stored as text, whereas the
                // log level override is removed instead.
                if (post[key] == "-1" || post[key] == "0" || post[key] == "1")
                    account.AddSetting(key, post[key]);
            }
            // Saves without restarting the accounts.
            plugin.SaveAccounts();
            message = $"Account {account.AccountId} saved.";
        }

        void MarkFactoryReset(Account account, string deviceId, bool mark)
        {
            // A null device id is looked up as an empty string, and an account without a device
            // list yields null.
            TuyaDevice tuyaDevice = Data.AccountMappings.GetTuyaDevices(account.AccountId)?.GetDeviceById(deviceId ?? string.Empty);
            if (tuyaDevice == null)
            {
                message = $"Account {account.AccountId} has no device {deviceId}.";
                return;
            }
            lock (factoryResetDeviceIds)
            {
                if (mark)
                    factoryResetDeviceIds.Add(tuyaDevice.Id);
                else
                    factoryResetDeviceIds.Remove(tuyaDevice.Id);
            }
            // Called after the lock is released, once the set has changed.
            plugin.UpdateDeviceConnectionStatus(tuyaDevice);
        }

        /// <summary>
        /// Accounts are saved and started again; this runs only while accounts were already started.
        /// StartAccounts reads them back from the settings file, so the new account is flagged after.
        /// </summary>
        void RestartAccounts(string newAccountId)
        {
            plugin.SaveAccounts();
            plugin.StartAccounts();
            Data.AccountState.GetAccountById(newAccountId)?.AddSetting(VOL_NEWACCOUNT, true);
            configuringAccountId = newAccountId;
            // Keeps a message that a handler has already set.
            if (string.IsNullOrEmpty(message))
                message = "Accounts saved.";
        }

        static void AppendTextBox(StringBuilder stb, string name, string label, string value)
        {
            // Only the value is attribute-encoded; the name and label are written as given.
            stb.Append(label).Append(": <input type='text' name='").Append(name).Append("' value='").Append(HttpUtility.HtmlAttributeEncode(value)).Append("'><br>\r\n");
        }

        static void AppendSelect(StringBuilder stb, string name, string label, string selected, params string[] values)
        {
            stb.Append(label).Append(": <select name='").Append(name).Append("'>");
            foreach (string value in values)
            {
                // Matches the selected value ignoring case, so "true" would still select the
                // "True" option.
                stb.Append("<option value='").Append(HttpUtility.HtmlAttributeEncode(value)).Append('\'')
                    .Append(string.Equals(value, selected, StringComparison.OrdinalIgnoreCase) ? " selected" : string.Empty)
                    .Append('>').Append(HttpUtility.HtmlEncode(value)).Append("</option>");
            }
            stb.Append("</select><br>\r\n");
        }

        static void AppendButton(StringBuilder stb, string name, string label)
        {
            // Every button is a submit input, so clicking one posts its name, which PostBackProc
            // tests for.
            stb.Append("<input type='submit' name='").Append(name).Append("' value='").Append(label).Append("'><br>\r\n");
        }
    }
}
