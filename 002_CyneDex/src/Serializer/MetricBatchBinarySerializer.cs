using System.Collections.Generic;
using CyneDex.Metric;

namespace CyneDex.Serializer
{
    /// <summary>
    /// Serializer/DeSerializer implementation for Ion Binary format
    /// </summary>
    internal class MetricBatchBinarySerializer : IMetricBatchSerializer
    {
        /// <summary>
        /// Params:
        /// 1. ionMetricEvents: Enumerable set of IonMetricEvents to be serialized
        /// </summary>
        public byte[] Serialize(IEnumerable<IonMetricEvent> ionMetricEvents)
        {
            return IonMetricEventConverter.ConvertIonMetricEventsToIonBinary(ionMetricEvents);
        }

        /// <summary>
        /// Params:
        /// 1. ionByteArray: The Ion byte array to be deserialized into IonMetricEvents
        /// </summary>
        /// <returns>list of IonMetricEvents deserialized from the Ion byte array</returns>
        public IEnumerable<IonMetricEvent> Deserialize(byte[] ionByteArray)
        {
            return IonMetricEventConverter.ConvertIonBinaryToIonMetricEvents(ionByteArray);
        }
    }
}
