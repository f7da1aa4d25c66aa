/*
 * Outcome of one upload attempt: the status ProcessUploadResult switches on, a message for logs,
 * and a response body that the transporter fills only for HTTP 200.
 */
namespace CyneDex.Transport
{
    internal class UploadResult
    {
        public UploadResult(UploadStatus uploadStatus, string uploadMessage, byte[] responsePayload = null)
        {
            UploadStatus = uploadStatus;
            UploadMessage = uploadMessage;
            ResponsePayload = responsePayload;
        }

        public UploadStatus UploadStatus { get; }
        public string UploadMessage { get; }
        public byte[] ResponsePayload { get; }
    }
}
