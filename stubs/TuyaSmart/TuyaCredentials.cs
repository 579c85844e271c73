// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the login of one
// Tuya account. Written from what the plug-in calls; not Tuya's own code.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TuyaSmart
{
    /// <summary>
    /// The login of one Tuya account: country code, user name (an e-mail address) and password.
    /// The account id is "countryCode-userName".
    /// </summary>
    public class TuyaCredentials
    {
        public TuyaCredentials(int countryCode, string userName, string password)
        {
            CountryCode = countryCode;
            UserName = userName;
            Password = password;
        }

        internal int CountryCode { get; }
        internal string UserName { get; }
        internal string Password { get; }

        public string AccountId
        {
            get { return ToAccountId(CountryCode, UserName); }
        }

        /// <summary>
        /// The Tuya data centre for the country code: AY for China (86), AZ for the Americas (1),
        /// EU for the rest. The stand-in's cloud is one file, so it only names it.
        /// </summary>
        public string Region
        {
            get { return CountryCode == 86 ? "AY" : CountryCode == 1 ? "AZ" : "EU"; }
        }

        public static string ToAccountId(int countryCode, string id)
        {
            return $"{countryCode}-{id}";
        }

        public string ToStorageString()
        {
            JObject storage = new JObject();
            storage["countryCode"] = CountryCode;
            storage["userName"] = UserName;
            storage["password"] = Password;
            return storage.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads what ToStorageString wrote. Text that is not such JSON gives null.
        /// </summary>
        public static TuyaCredentials FromStorageString(string storageString)
        {
            try
            {
                JObject storage = JObject.Parse(storageString);
                int? countryCode = (int?)storage["countryCode"];
                string userName = (string)storage["userName"];
                string password = (string)storage["password"];
                if (countryCode == null || string.IsNullOrEmpty(userName) || password == null)
                {
                    return null;
                }
                return new TuyaCredentials(countryCode.Value, userName, password);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
