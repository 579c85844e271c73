// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the client of one
// account's cloud session. Written from what the plug-in calls; not Tuya's own code.
using System;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart.Cloud;
using TuyaSmart.Cloud.Model;

namespace TuyaSmart
{
    /// <summary>
    /// One account's session with the Tuya cloud. The keys, region and device id name the
    /// caller to the real cloud; the stand-in's cloud is the tuya-cloud.json file and needs only
    /// the credentials. Its session never expires, so the re-login callback is not kept.
    /// </summary>
    public class TuyaClient : IDisposable
    {
        public enum AccessKeyTypeEnum
        {
            Market,
        }

        public TuyaClient(AccessKeyTypeEnum keyType, string accessId, string accessKey, string region, string deviceId,
            TuyaCredentials credentials, Func<TuyaClient, CancellationToken, Task<ResponseMessage>> userLogin)
        {
            Credentials = credentials;
        }

        internal TuyaCredentials Credentials { get; }

        public string AccountId
        {
            get { return Credentials.AccountId; }
        }

        /// <summary>
        /// Checks the account and its password against the cloud file.
        /// </summary>
        public Task<ResponseMessage> UserLogin()
        {
            return Task.FromResult(TuyaCloud.UserLogin(Credentials));
        }

        public void Dispose()
        {
        }
    }
}
