/*
 * Converts a sequence of Ion metric events into one byte array and back again.
 */
using CyneDex.Metric;
using System.Collections.Generic;

namespace CyneDex.Serializer {
    internal interface IMetricBatchSerializer
    {
        byte[] Serialize(IEnumerable<IonMetricEvent> ionMetricEvents);        
        IEnumerable<IonMetricEvent> Deserialize(byte[] ionByteArray);
    }
}
