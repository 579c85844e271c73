// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the cloud itself,
// which here is a JSON file. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TuyaSmart.Cloud.Model;

namespace TuyaSmart.Cloud
{
    /// <summary>
    /// The Tuya cloud: the file named by the TUYA_CLOUD environment variable, or tuya-cloud.json
    /// in the working folder, read again at each call. It holds the accounts (country code, user,
    /// password), each with its devices and their data points (see TuyaDevice and
    /// TuyaDeviceDataPoint for the fields).
    /// </summary>
    public static class TuyaCloud
    {
        internal const int StatusOk = 200;
        internal const int StatusNotFound = 404;
        internal const int StatusCloudUnreadable = 500;
        internal const int StatusOffline = 503;

        private static readonly object fileLock = new object();

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("TUYA_CLOUD");
                return string.IsNullOrEmpty(path) ? Path.Combine(Environment.CurrentDirectory, "tuya-cloud.json") : path;
            }
        }

        internal static string ReadText()
        {
            lock (fileLock)
            {
                return File.ReadAllText(FilePath);
            }
        }

        /// <summary>
        /// Parses JSON leaving date-like strings as strings.
        /// </summary>
        internal static JObject Parse(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }

        /// <summary>
        /// The account with the credentials' country code and user (the user in any case), or null.
        /// </summary>
        internal static JObject FindAccount(JObject cloud, TuyaCredentials credentials)
        {
            foreach (JObject account in (cloud["accounts"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if ((int?)account["countryCode"] == credentials.CountryCode &&
                    string.Equals((string)account["user"], credentials.UserName, StringComparison.OrdinalIgnoreCase))
                {
                    return account;
                }
            }
            return null;
        }

        internal static ResponseMessage UserLogin(TuyaCredentials credentials)
        {
            JObject account;
            try
            {
                account = FindAccount(Parse(ReadText()), credentials);
            }
            catch (Exception ex)
            {
                return ResponseMessage.GetErrorResponse("CLOUD_UNREACHABLE", ex.Message);
            }

            if (account == null)
            {
                return ResponseMessage.GetErrorResponse("USER_NAME_IS_NOT_EXIST", "The account does not exist");
            }
            if (!string.Equals((string)account["password"], credentials.Password, StringComparison.Ordinal))
            {
                return ResponseMessage.GetErrorResponse("USER_PASSWD_WRONG", "Incorrect account or password");
            }
            return ResponseMessage.GetSuccessResponse();
        }

        /// <summary>
        /// Reaches one device through the cloud: 404 when the account or device is not in the file,
        /// 503 when the device is offline there, 500 when the file cannot be read. Otherwise runs
        /// update on the device's entry, writes the file when it returns true, and answers 200.
        /// </summary>
        internal static int UpdateDevice(TuyaCredentials credentials, string deviceId, Func<JObject, bool> update)
        {
            lock (fileLock)
            {
                JObject cloud;
                JObject device;
                try
                {
                    cloud = Parse(File.ReadAllText(FilePath));
                    JObject account = FindAccount(cloud, credentials);
                    device = (account?["devices"] as JArray ?? new JArray()).OfType<JObject>()
                        .FirstOrDefault(d => (string)d["id"] == deviceId);
                }
                catch (Exception)
                {
                    return StatusCloudUnreadable;
                }

                if (device == null)
                {
                    return StatusNotFound;
                }
                if (!string.Equals((string)device["online"], "tcp", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals((string)device["online"], "mqtt", StringComparison.OrdinalIgnoreCase))
                {
                    return StatusOffline;
                }
                if (update(device))
                {
                    File.WriteAllText(FilePath, cloud.ToString(Formatting.Indented));
                }
                return StatusOk;
            }
        }
    }
}
