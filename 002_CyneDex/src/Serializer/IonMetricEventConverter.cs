/*
 * Converts sequences of metric events to and from Ion, in binary or text form. On the write side,
 * each event becomes a struct with five named fields, and all the structs go into one Ion list
 * that a binary or text writer then emits. On the read side, a reader walks a top-level list,
 * steps into each struct and rebuilds events from the known field names. A recursive reader turns
 * scalars and nested structs or lists into in-memory Ion values. Both directions share the
 * field-name constants and one value factory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyneDex.Metric;
using Amazon.IonDotnet.Builders;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using CyneDex.Api;
using Newtonsoft.Json;
using CyneDex.Utils;

namespace CyneDex.Serializer
{
    // Convert list of IonEvents into Ion binary data
    internal class IonMetricEventConverter
    {
        /// <summary>
        /// These five names tie writing to reading: ConvertToIonList stores event properties under
        /// them and ConvertIonBinaryToIonMetricEvents matches fields by them, so changing one makes
        /// the reader ignore that field in data written under the old name.
        /// </summary>
        private static readonly string IonFieldNameMetricGroupId = "metricGroupId";
        private static readonly string IonFieldNameMetricSchemaId = "metricSchemaId";
        private static readonly string IonFieldNameClientTimeStamp = "clientTimestamp";
        private static readonly string IonFieldNameMetricEventId = "metricEventId";
        private static readonly string IonFieldNameKeyValuePairs = "keyValuePairs";

        /// <summary>
        /// One static factory builds every Ion value here, for both the list builder and the
        /// recursive reader.
        /// </summary>
        private static readonly ValueFactory IonValueFactory = new ValueFactory();

        /// <summary>
        /// Params:
        /// 1. the list of IonMetricEvents to be serialized
        /// Returns:
        /// byte array containing the IonBinary of the given IonMetricEvents
        /// </summary>
        public static byte[] ConvertIonMetricEventsToIonBinary(IEnumerable<IonMetricEvent> ionMetricEvents)
        {
            // The whole event sequence is first built as an in-memory Ion list, then written in
            // one pass.
            IIonValue ionList = ConvertToIonList(ionMetricEvents);
            using (var memoryStream = new MemoryStream())
            {
                using (var ionBinaryWriter = IonBinaryWriterBuilder.Build(memoryStream))
                {
                    ionList.WriteTo(ionBinaryWriter);
                    // Finish flushes the writer into the stream, so it must run before ToArray or
                    // the returned bytes can miss buffered output.
                    ionBinaryWriter.Finish();

                    return memoryStream.ToArray();
                }
            }
        }
        
        /// <summary>
        /// Params:
        /// 1. the list of IonMetricEvents to be serialized
        /// Returns:
        /// string containing the IonText of the given IonMetricEvents
        /// </summary>
        public static string ConvertIonMetricEventsToIonText(IEnumerable<IonMetricEvent> ionMetricEvents)
        {
            IIonValue ionList = ConvertToIonList(ionMetricEvents);
            using (var stringWriter = new StringWriter())
            {
                using (var ionTextWriter = IonTextWriterBuilder.Build(stringWriter))
                {
                    ionList.WriteTo(ionTextWriter);
                    // Same order as the binary path: Finish runs before the StringWriter is read.
                    ionTextWriter.Finish();

                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Params:
        /// 1. ionByteArray: The Ion byte array to be deserialized into IonMetricEvents
        /// Returns:
        /// list of IonMetricEvent contained within the given byte array
        /// </summary>
        public static IEnumerable<IonMetricEvent> ConvertIonBinaryToIonMetricEvents(byte[] ionByteArray)
        {
            // Expects one top-level list of structs, the shape ConvertToIonList produces.
            var reader = IonReaderBuilder.Build(ionByteArray);
            var ionMetricEvents = new List<IonMetricEvent>();

            // Empty input, or a first top-level value that is not a list, yields an empty result
            // rather than an error; nothing after the first top-level value is read.
            if (reader.MoveNext() != Amazon.IonDotnet.IonType.List)
            {
                return ionMetricEvents;
            }

            reader.StepIn();
            while (true)
            {
                // List elements that are neither structs nor the end are skipped without stepping
                // in; an untyped null element ends the loop, so elements after it are not read.
                var type = reader.MoveNext();
                if (type == Amazon.IonDotnet.IonType.None || type == Amazon.IonDotnet.IonType.Null)
                    break;

                if (type == Amazon.IonDotnet.IonType.Struct)
                {
                    reader.StepIn();

                    IIonSymbol ionMetricGroupId = null;
                    IIonSymbol ionMetricSchemaId = null;
                    IIonTimestamp ionClientTimestamp = null;
                    IIonString ionMetricEventId = null;
                    IIonStruct ionKeyValuePairs = null;

                    while (true)
                    {
                        // Field order inside the struct does not matter; a field with an unknown
                        // name matches no branch below and is passed over by the next MoveNext.
                        var t = reader.MoveNext();
                        if (t == Amazon.IonDotnet.IonType.None)
                            break;
                        // A field holding an untyped null is skipped.
                        if (t == Amazon.IonDotnet.IonType.Null)
                            continue;

                        string fieldName = reader.CurrentFieldName;

                        // The branches are separate ifs, so a repeated field name overwrites the
                        // earlier value, and a field that never appears stays null and reaches the
                        // IonMetricEvent constructor as null.
                        if (fieldName.Equals(IonFieldNameMetricGroupId))
                        {
                            // The value is read with the accessor for the field's expected type,
                            // symbol here, not the type the reader reported in t.
                            ionMetricGroupId = (IIonSymbol)RecursiveReadIonValueByIonType(reader, Amazon.IonDotnet.IonType.Symbol);
                        }
                        if (fieldName.Equals(IonFieldNameMetricSchemaId))
                        {
                            ionMetricSchemaId = (IIonSymbol)RecursiveReadIonValueByIonType(reader, Amazon.IonDotnet.IonType.Symbol);
                        }
                        if (fieldName.Equals(IonFieldNameClientTimeStamp))
                        {
                            ionClientTimestamp = (IIonTimestamp)RecursiveReadIonValueByIonType(reader, Amazon.IonDotnet.IonType.Timestamp);
                        }
                        if (fieldName.Equals(IonFieldNameMetricEventId))
                        {
                            ionMetricEventId = (IIonString)RecursiveReadIonValueByIonType(reader, Amazon.IonDotnet.IonType.String);
                        }
                        if (fieldName.Equals(IonFieldNameKeyValuePairs))
                        {
                            // Key-value pairs are read recursively, so nested structs and lists
                            // inside them are copied in full.
                            ionKeyValuePairs = (IIonStruct)RecursiveReadIonValueByIonType(reader, Amazon.IonDotnet.IonType.Struct);
                        }
                    }

                    // Built only after the struct's end is reached, once every field present has
                    // been collected.
                    var ionMetricEvent = new IonMetricEvent(ionMetricGroupId, ionMetricSchemaId, ionClientTimestamp,
                            ionMetricEventId, ionKeyValuePairs);
                    ionMetricEvents.Add(ionMetricEvent);

                    // Leaving the struct puts the reader back inside the list, so the outer
                    // MoveNext reaches the next element.
                    reader.StepOut();
                }
            }
            // Balances the StepIn into the top-level list.
            reader.StepOut();

            return ionMetricEvents;
        }

        /// <summary>
        /// Combine all the ionevents into a list of ionstructs (knonwn as an Ion List)
        /// </summary>
        private static IIonValue ConvertToIonList(IEnumerable<IonMetricEvent> ionMetricEvents)
        {
            // Events are appended in enumeration order, which is the order the reader later
            // returns them in.
            IIonValue ionList = IonValueFactory.NewEmptyList();
            foreach (IonMetricEvent ionMetricEvent in ionMetricEvents)
            {
                IIonValue ionStruct = IonValueFactory.NewEmptyStruct();
                // Each of the five event properties becomes one field of the struct, under the
                // same names the reader matches.
                ionStruct.SetField(IonFieldNameMetricGroupId, ionMetricEvent.MetricGroupId);
                ionStruct.SetField(IonFieldNameMetricSchemaId, ionMetricEvent.MetricSchemaId);
                ionStruct.SetField(IonFieldNameClientTimeStamp, ionMetricEvent.ClientTimestamp);
                ionStruct.SetField(IonFieldNameMetricEventId, ionMetricEvent.MetricEventId);
                ionStruct.SetField(IonFieldNameKeyValuePairs, ionMetricEvent.KeyValuePairs);

                ((IIonContainer)ionList).Add(ionStruct);
            }
            return ionList;
        }

        /// <summary>
        /// Scalar types handled below, structs and lists are read; other types return null and are
        /// dropped by the container branch.
        /// </summary>
        internal static IIonValue RecursiveReadIonValueByIonType(IIonReader reader, Amazon.IonDotnet.IonType ionType)
        {
            // The reader must already be positioned on the value; the result stays null for types
            // with no branch below, such as blobs or s-expressions, and
            // ConvertIonBinaryToIonMetricEvents casts it directly.
            IIonValue value = null;
            // Read the values inside the struct
            if (ionType == Amazon.IonDotnet.IonType.Symbol)
            {
                value = IonValueFactory.NewSymbol(reader.SymbolValue());
            }
            else if (ionType == Amazon.IonDotnet.IonType.String)
            {
                value = IonValueFactory.NewString(reader.StringValue());
            }
            else if (ionType == Amazon.IonDotnet.IonType.Bool)
            {
                value = IonValueFactory.NewBool(reader.BoolValue());
            }
            else if (ionType == Amazon.IonDotnet.IonType.Int)
            {
                value = IonValueFactory.NewInt(reader.IntValue());
            }
            else if (ionType == Amazon.IonDotnet.IonType.Float)
            {
                value = IonValueFactory.NewFloat(reader.DoubleValue());
            }
            else if (ionType == Amazon.IonDotnet.IonType.Timestamp)
            {
                value = IonValueFactory.NewTimestamp(reader.TimestampValue());
            }
            else if (ionType == Amazon.IonDotnet.IonType.Decimal)
            {
                value = IonValueFactory.NewDecimal(reader.DecimalValue());
            }
            else if (ionType == Amazon.IonDotnet.IonType.Struct || ionType == Amazon.IonDotnet.IonType.List)
            {
                // This StepIn and the StepOut below are paired, so the reader ends just past this
                // container, where the caller's next MoveNext continues.
                reader.StepIn();

                // Read the values inside the Map/Struct (map of KPI symbol -> double) or the List
                // (such as an aggregated value's values and counts)
                IIonValue map = ionType == Amazon.IonDotnet.IonType.List ? IonValueFactory.NewEmptyList() : IonValueFactory.NewEmptyStruct();

                while (true)
                {
                    Amazon.IonDotnet.IonType t = reader.MoveNext();
                    if (t == Amazon.IonDotnet.IonType.None)
                        break;

                    // The name is captured before the recursive call, which may step into and out
                    // of a nested container.
                    string fieldName = reader.CurrentFieldName;
                    // Recursion uses the type the reader actually reports, so nesting of any depth
                    // is copied, one call level per level of nesting.
                    IIonValue ionValue = RecursiveReadIonValueByIonType(reader, t);
                    // List elements are appended in order without a name, while struct members
                    // keep their field name.
                    if (ionValue != null && ionType == Amazon.IonDotnet.IonType.List)
                    {
                        ((IIonContainer)map).Add(ionValue);
                    }
                    else if (ionValue != null)
                    {
                        map.SetField(fieldName, ionValue);
                    }
                }

                reader.StepOut();

                value = map;
            }

            return value;
        }
    }
}
