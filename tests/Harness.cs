using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web;
using Hspi;
using HSPI_RendarenTuya;
using TuyaSmart.Device;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSPI_RendarenTuya.Tests
{
    /// <summary>
    /// The plug-in under the stand-in HomeSeer host in its own folder, with its own Tuya cloud file.
    /// The test host's domain name does not start with "HSPI_", so the plug-in's data is built here
    /// as its constructor would build it there.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        internal const string ACCOUNT = "1-someone@example.com";
        internal const string CONFIG = "RendarenTuyaConfig";

        /// <summary>
        /// Two accounts: the first with a plug, a bulb, a socket with schedules and an offline
        /// plug; the second with one plug.
        /// </summary>
        internal static string CloudJson
        {
            get { return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tuya-cloud.json")); }
        }

        internal readonly string Folder;
        internal HomeSeerHost Host;
        internal HSPI Plugin;

        internal Harness(string cloudJson = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "rendaren-tuya-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("TUYA_CLOUD", Path.Combine(Folder, "tuya-cloud.json"));
            if (cloudJson != null)
                File.WriteAllText(Path.Combine(Folder, "tuya-cloud.json"), cloudJson);
            Start();
        }

        internal PluginData Data
        {
            get { return Plugin.pluginData; }
        }

        void Start()
        {
            Host = new HomeSeerHost(Folder);
            Plugin = new HSPI();
            Plugin.pluginData = new PluginData();
            Plugin.InitializeActions();
            Assert.Equal(string.Empty, Host.Load(Plugin));
        }

        internal void Restart()
        {
            Host.Shutdown();
            Start();
        }

        internal string Run(string command)
        {
            return Host.Execute(command);
        }

        /// <summary>
        /// Waits until the account's current worker has logged in (its events are attached by
        /// then): every worker started for the account logged a login.
        /// </summary>
        internal TuyaDevices Devices(string accountId)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                TuyaDevices tuyaDevices = Data.AccountMappings.GetTuyaDevices(accountId);
                if (tuyaDevices != null && Count($"ManageDevices starting for account {accountId}") == Count($"UserLogin {accountId} success"))
                    return tuyaDevices;
                Thread.Sleep(20);
            }
            throw new TimeoutException("account " + accountId + " did not start");
        }

        internal bool Logged(string text)
        {
            lock (Host.Application.Log)
            {
                return Host.Application.Log.Exists(line => line.Contains(text));
            }
        }

        int Count(string text)
        {
            lock (Host.Application.Log)
            {
                return Host.Application.Log.FindAll(line => line.EndsWith(text, StringComparison.Ordinal)).Count;
            }
        }

        /// <summary>
        /// The value of the HomeSeer device for a Tuya address.
        /// </summary>
        internal double Value(string tuyaAddress)
        {
            return Host.Application.DeviceValueEx(Ref(tuyaAddress));
        }

        /// <summary>
        /// Starts the accounts, as the host would outside the expiry months, then adds the first
        /// account through the Config page and synchronises its devices.
        /// </summary>
        internal TuyaDevices StartWithDevices()
        {
            Plugin.StartAccounts();
            AddAccount(1, "someone@example.com", "secret");
            return Sync(ACCOUNT);
        }

        internal string AddAccount(int countryCode, string user, string password)
        {
            return Run($"post {CONFIG} AddAccount=1&CountryCode={countryCode}&User={HttpUtility.UrlEncode(user)}&Password={HttpUtility.UrlEncode(password)}");
        }

        /// <summary>
        /// The HomeSeer device for a Tuya address such as "plug01" (root) or "plug01:1".
        /// </summary>
        internal int Ref(string tuyaAddress)
        {
            return Host.Application.DeviceExistsAddressFull("Tuya_" + tuyaAddress, false);
        }

        internal TuyaDevices Sync(string accountId)
        {
            TuyaDevices tuyaDevices = Devices(accountId);
            tuyaDevices.SyncDevices().Wait();
            return tuyaDevices;
        }

        public void Dispose()
        {
            Host.Shutdown();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
