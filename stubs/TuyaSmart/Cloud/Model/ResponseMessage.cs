// Stand-in for the Tuya cloud, the Tuya devices and their library (TuyaSmart): the cloud's answer
// to a request. Written from what the plug-in calls; not Tuya's own code.

namespace TuyaSmart.Cloud.Model
{
    /// <summary>
    /// Success, or an error code with its message.
    /// </summary>
    public class ResponseMessage
    {
        private readonly bool successful;
        private readonly string errorCode;
        private readonly string errorMsg;

        private ResponseMessage(bool successful, string errorCode, string errorMsg)
        {
            this.successful = successful;
            this.errorCode = errorCode;
            this.errorMsg = errorMsg;
        }

        public bool IsSuccessful()
        {
            return successful;
        }

        public string GetErrorCode()
        {
            return errorCode;
        }

        public string GetErrorMsg()
        {
            return errorMsg;
        }

        public static ResponseMessage GetErrorResponse(string code, string msg)
        {
            return new ResponseMessage(false, code, msg);
        }

        internal static ResponseMessage GetSuccessResponse()
        {
            return new ResponseMessage(true, string.Empty, string.Empty);
        }
    }
}
