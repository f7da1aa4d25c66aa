/*
 * Lists five upload outcomes: success, client error, server error, no connection and unexpected
 * error.
 */
namespace CyneDex.Transport {
    public enum UploadStatus
    {
        Success,
        ClientError,
        ServerError,
        NoConnection,
        UnexpectedError,
    }
}
