using System.Collections.Generic;
using System.Text;
using CyneDex.Metric;

namespace CyneDex.Serializer
{
    /// <summary>
    /// Serializer/DeSerializer implementation for Ion Text format
    /// </summary>
    internal class MetricBatchTextSerializer : IMetricBatchSerializer
    {
        /// <summary>
        /// Params:
        /// 1. ionMetricEvents: Enumerable set of IonMetricEvents to be serialized
        /// </summary>
        public byte[] Serialize(IEnumerable<IonMetricEvent> ionMetricEvents)
        {
            return Encoding.UTF8.GetBytes(
                IonMetricEventConverter.ConvertIonMetricEventsToIonText(ionMetricEvents));
        }

        /// <summary>
        /// Params:
        /// 1. ionByteArray: The Ion byte array to be deserialized into IonMetricEvents
        /// </summary>
        /// <returns>list of IonMetricEvents deserialized from the Ion byte array</returns>
        public IEnumerable<IonMetricEvent> Deserialize(byte[] ionByteArray)
        {
            // Reads with the generic Ion reader, which accepts the text bytes produced by
            // Serialize as well as binary.
            return IonMetricEventConverter.ConvertIonBinaryToIonMetricEvents(ionByteArray);
        }
    }
}
