/*
 * Declares an initial upload run and a shutdown for metric transmission.
 */
namespace CyneDex.Transport {
    internal interface IMetricsTransmissionManager
    {
        void RunInitialUpload();
        void Shutdown();
    }
}
