/*
 * Sends one serialized batch asynchronously and yields an upload result, with optional
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CyneDex.Transport {
    internal interface IMetricsTransporter
    {
        Task<UploadResult> Transmit(SerializedBatch batch, CancellationToken token = default);
    }
}
