/*
 * Checks the Ion serializers for metric batches. Events built by MakeEvent, which CyneDexJobTests
 * also uses, go through the binary and text serializers and must come back equal. Aggregated
 * values and timestamps are checked in their Ion text form through ToText. The upload response
 * converter is fed a list of response structs in both forms.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Amazon.IonDotnet.Builders;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using CyneDex.Metric;
using CyneDex.Serializer;
using CyneDex.Utils;
using Xunit;

namespace Program.Tests.CyneDex
{
    public class SerializerTests
    {
        private static readonly ValueFactory Factory = new ValueFactory();

        internal static IonMetricEvent MakeEvent(params DataPoint[] dataPoints)
        {
            return MakeEvent(Guid.NewGuid().ToString(), dataPoints);
        }

        /// <summary>
        /// Every field but the id and data points is fixed: region us-east-1, group abcd1234,
        /// schema ab12/2/00000001, a UTC timestamp of 1797000000123 ms and a local offset of 60
        /// minutes.
        /// </summary>
        internal static IonMetricEvent MakeEvent(string metricEventId, params DataPoint[] dataPoints)
        {
            return new IonMetricEventBuilder()
                .WithRegion("us-east-1")
                .WithMetricGroupId("abcd1234")
                .WithSchemaId("ab12/2/00000001")
                .WithMetricEventId(metricEventId)
                .WithUtcTimestamp(1797000000123)
                .WithLocalOffsetMinutes(60)
                .WithDataPoints(dataPoints)
                .Build();
        }

        private static string ToText(IIonValue value)
        {
            using var stringWriter = new StringWriter();
            using var writer = IonTextWriterBuilder.Build(stringWriter);
            value.WriteTo(writer);
            // Finish flushes the writer before the string is read.
            writer.Finish();
            return stringWriter.ToString();
        }

        public static TheoryData<string> Serializers => new TheoryData<string> { "binary", "text" };

        [Theory]
        [MemberData(nameof(Serializers))]
        public void EveryKindOfValueComesBackEqual(string form)
        {
            IMetricBatchSerializer serializer = form == "binary" ? new MetricBatchBinarySerializer() : new MetricBatchTextSerializer();
            // The first event covers each value kind the test uses: a boolean, a negative long, a
            // small double, and a timestamp with milliseconds and a -05:00 offset. It also has a
            // string with quotes, é and a newline, a symbol with a space, and an aggregated
            // double.
            var events = new[]
            {
                MakeEvent(
                    new DataPoint("flag", TypedValues.MakeBoolean(true)),
                    new DataPoint("count", TypedValues.MakeLong(-1234567890123)),
                    new DataPoint("ratio", TypedValues.MakeDouble(0.125e-7)),
                    new DataPoint("when", TypedValues.MakeTimestamp(new DateTimeOffset(2026, 12, 13, 9, 8, 7, 654, TimeSpan.FromHours(-5)))),
                    new DataPoint("note", TypedValues.MakeString("say \"é\"\n")),
                    new DataPoint("kind", TypedValues.MakeSymbol("needs quotes")),
                    new DataPoint("wait", TypedValues.MakeAggregatedDouble(new AggregatedDouble(new() { 2.0 }, new() { 2 })))),
                MakeEvent(new DataPoint("count", TypedValues.MakeLong(300)))
            };

            var bytes = serializer.Serialize(events);

            // Ion binary starts with the version marker E0 01 00 EA; the text form must not.
            Assert.Equal(form == "binary", bytes.Take(4).SequenceEqual(new byte[] { 0xE0, 0x01, 0x00, 0xEA }));
            // Passes only if IonMetricEvent equality compares contents, since the events read back
            // are new objects.
            Assert.Equal(events, serializer.Deserialize(bytes).ToArray());
        }

        [Fact]
        public void AggregatedValueIsAStructOfValuesAndCounts()
        {
            var aggregated = TypedValues.MakeAggregatedLong(new AggregatedLong(new() { 4, 6 }, new() { 1, 2 }));

            // Written as a struct of two lists, values then counts, in the order they were given.
            Assert.Equal("{values: [4, 6], counts: [1, 2]}", ToText(aggregated.IonValue));
        }

        [Fact]
        public void TimestampKeepsItsMilliseconds()
        {
            var timestamp = TimeHelper.MakeTimestampWithPrecision(
                new DateTimeOffset(2026, 12, 13, 14, 40, 45, 678, TimeSpan.FromHours(1)));

            // Both the .678 milliseconds and the +01:00 offset survive.
            Assert.Equal("2026-12-13T14:40:45.678+01:00", ToText(timestamp));
        }

        [Theory]
        [MemberData(nameof(Serializers))]
        public void ResponseListBecomesAMapAndSkipsStructsWithoutStatus(string form)
        {
            // Event b gets no status, so the converter leaves it out of the map.
            var list = Factory.NewEmptyList();
            foreach (var (id, status) in new[] { ("a", "VALIDATION_FAILURE"), ("b", null), ("c", "SERVER_ERROR") })
            {
                var response = Factory.NewEmptyStruct();
                response.SetField("metricEventId", Factory.NewString(id));
                if (status != null)
                {
                    response.SetField("status", Factory.NewSymbol(status));
                }

                list.Add(response);
            }

            using var stream = new MemoryStream();
            using var writer = IonBinaryWriterBuilder.Build(stream);
            list.WriteTo(writer);
            writer.Finish();
            // The text form goes to the same method, so ConvertIonBinaryToResponseMap reads Ion
            // text as well as binary.
            var bytes = form == "binary" ? stream.ToArray() : Encoding.ASCII.GetBytes(ToText(list));

            var map = MetricEventResponseIonConverter.ConvertIonBinaryToResponseMap(bytes);

            // Sorted by key so the check does not rely on the map's order.
            Assert.Equal(new[] { ("a", "VALIDATION_FAILURE"), ("c", "SERVER_ERROR") },
                map.OrderBy(pair => pair.Key).Select(pair => (pair.Key, pair.Value)));
        }
    }
}
