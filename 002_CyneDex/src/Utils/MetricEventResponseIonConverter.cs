using System.Collections.Generic;
using CyneDex.Serializer;
using Amazon.IonDotnet;
using Amazon.IonDotnet.Builders;
using Amazon.IonDotnet.Tree;

namespace CyneDex.Utils
{
    /// <summary>
    /// Parses an upload response into a map from metric event id to status.
    /// </summary>
    internal static class MetricEventResponseIonConverter
    {
        private const string ResponseFieldNameMetricEventId = "metricEventId";
        private const string ResponseFieldNameStatus = "status";

        /// <summary>
        /// Converts ion binary encoded data to a MetricEvent Response map if the ion data represents a valid response,
        /// otherwise returns an empty map. Valid response is an ion encoded list of structs where each struct has
        /// the keys (metricEventId, status) and the corresponding values are (string, symbol).
        /// </summary>
        /// <returns>Valid Map for a valid response, otherwise returns an empty Map</returns>
        public static IDictionary<string, string> ConvertIonBinaryToResponseMap(byte[] ionByteArray)
        {
            var responseMap = new Dictionary<string, string>();
            using var reader = IonReaderBuilder.Build(ionByteArray);
            
            // Anything other than a top-level list yields an empty map.
            if (reader.MoveNext() != IonType.List)
            {
                return responseMap;
            }

            //Step in the Ion List
            reader.StepIn();
            while (reader.MoveNext() != IonType.None)
            {
                //Step in the Ion Struct
                if (reader.CurrentType == IonType.Struct)
                {
                    reader.StepIn();
                    IIonString metricEventIdString = null;
                    IIonSymbol statusSymbol = null;
                    while (reader.MoveNext() != IonType.None)
                    {
                        switch (reader.CurrentFieldName)
                        {
                            case ResponseFieldNameMetricEventId:
                                metricEventIdString = (IIonString)
                                    IonMetricEventConverter.RecursiveReadIonValueByIonType(reader, IonType.String);
                                break;
                            case ResponseFieldNameStatus:
                                statusSymbol = (IIonSymbol)
                                    IonMetricEventConverter.RecursiveReadIonValueByIonType(reader, IonType.Symbol);
                                break;
                            default:
                                break;
                        }
                    }

                    //skip incomplete or invalid structs
                    if (metricEventIdString != null && statusSymbol != null)
                    {
                        //success
                        responseMap[metricEventIdString.StringValue] = statusSymbol.StringValue;
                    }

                    reader.StepOut();
                }
            }

            return responseMap;
        }
    }
}
