/*
 * Accepts Ion metric events one at a time and offers flush and shutdown.
 */
using CyneDex.Metric;

namespace CyneDex.Storage {
    internal interface IBatchCreatorManager
    {
        void AddMetricEvent(IonMetricEvent ionMetricEvent);
        void Shutdown();
        void Flush();
    }
}
