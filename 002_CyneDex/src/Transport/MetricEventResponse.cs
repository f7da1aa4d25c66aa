/*
 * Immutable pair of an Ion string event ID and an Ion symbol status, set once in the constructor
 * and exposed read-only.
 */
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;

namespace CyneDex.Transport
{
    internal class MetricEventResponse
    {
        public MetricEventResponse(IIonString metricEventId, IIonSymbol status)
        {
            MetricEventId = metricEventId;
            Status = status;
        }

        public IIonString MetricEventId { get; }
        public IIonSymbol Status { get; }
    }
}
