/*
 * Records client KPI Ion metric events and keeps a settable flag telling whether an upload is
 * running.
 */
using CyneDex.Metric;

namespace CyneDex.Storage {
    internal interface IKpiBatchCreator
    {
        bool IsUploading { get; set; }
        void SendUploadDoneSignal();
        void RecordClientKpiMetricEvent(IonMetricEvent ionMetricEvent);
        void Shutdown();
    }
}
