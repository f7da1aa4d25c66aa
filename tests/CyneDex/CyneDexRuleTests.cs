/*
 * Tests single CyneDex rules class by class without building a whole client. They cover key/value
 * validation limits, id format checks, hourly throttle credit, how remote and custom configuration
 * combine, schema id control bits, storage priority and expiry, and rewriting of the KPI file.
 * Each test writes its prod sections into a customConfiguration file under its own temporary root.
 * It builds a MetricsConfigurationHelper from that file and hands it to the class under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Text;
using System.Threading;
using CyneDex;
using CyneDex.Api;
using CyneDex.Api.Callback;
using CyneDex.Configuration;
using CyneDex.Identifiers.SchemaId;
using CyneDex.Identifiers.SchemaId.Attribute.Attributes;
using CyneDex.Infrastructure;
using CyneDex.Kpi;
using CyneDex.Metric;
using CyneDex.Storage;
using CyneDex.Throttle;
using CyneDex.Utils;
using CyneDex.Validator;
using Xunit;

namespace Program.Tests.CyneDex
{
    /// <summary>
    /// Same collection as CyneDexJobTests, so xUnit never runs these tests alongside the job tests.
    /// </summary>
    [Collection(nameof(CyneDexJobTests))]
    public class CyneDexRuleTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cynedex-rules-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        /// <summary>
        /// The configuration as the builder makes it, with a customConfiguration file of these prod
        /// sections.
        /// </summary>
        private MetricsConfigurationHelper Configuration(string prodSections = "")
        {
            // Each call overwrites the file; an empty argument writes a prod section with nothing
            // in it, so no setting is overridden.
            Directory.CreateDirectory(_root);
            File.WriteAllText(Path.Combine(_root, "customConfiguration"), "{\"prod\": {" + prodSections + "}}");
            return new MetricsConfigurationHelper(new AssetFileParser(), new DirectoryInfoWrapper(new DirectoryInfo(_root)));
        }

        /// <summary>
        /// Limits traced: 512 characters of value pass and 513 fail, and 257 pairs and a
        /// 257-character key each exceed their maximum. Nine 500-character strings make 4500
        /// characters of values and exceed the event size limit. A key starting with a digit fails,
        /// and the no pairs case adds nothing.
        /// </summary>
        public static TheoryData<string, KpiMetric?> KeyValueCases => new TheoryData<string, KpiMetric?>
        {
            { "valid with a predefined key", null },
            { "invalid pair", KpiMetric.KeyValuePairFailedValidation },
            { "no pairs", KpiMetric.MetricEventHasNoKeyValuePair },
            { "257 pairs", KpiMetric.KeyValuePairCountExceededMax },
            { "257-character key", KpiMetric.KeySizeExceededMax },
            { "513-character value", KpiMetric.ValueSizeExceededMax },
            { "4500 bytes in all", KpiMetric.MetricEventSizeExceededMax }
        };

        [Theory]
        [MemberData(nameof(KeyValueCases))]
        public void KeyValuePairsAreHeldToTheValidationLimits(string name, KpiMetric? failure)
        {
            var metricEvent = new MetricEvent("abcd1234", "ab12/2/00000000");
            switch (name)
            {
                case "valid with a predefined key":
                    metricEvent.AddPredefined(Predefined.DeviceType);
                    metricEvent.AddString("text", new string('x', 512));
                    break;
                case "invalid pair":
                    metricEvent.AddLong("items", 1);
                    metricEvent.AddLong("1items", 1);
                    break;
                case "257 pairs":
                    Enumerable.Range(0, 257).ToList().ForEach(i => metricEvent.AddLong("k" + i, i));
                    break;
                case "257-character key":
                    metricEvent.AddLong(new string('k', 257), 1);
                    break;
                case "513-character value":
                    metricEvent.AddString("text", new string('x', 513));
                    break;
                case "4500 bytes in all":
                    Enumerable.Range(0, 9).ToList().ForEach(i => metricEvent.AddString("k" + i, new string('x', 500)));
                    break;
            }

            // The validator reports failures through the service manager: exactly one KPI is
            // expected for each invalid case and none for the valid one.
            var serviceManager = new ServiceManager();
            var valid = new KeyValuePairValidator(Configuration(), serviceManager).IsValid(metricEvent);

            Assert.Equal(failure == null, valid);
            Assert.Equal(failure == null ? new KpiMetric[0] : new[] { failure.Value }, serviceManager.Failures);
        }

        [Fact]
        public void MetricEventRefusesIdsThatHoldAValidOneAmongOtherCharacters()
        {
            // Each string holds a valid id (barx0005, or barx/2/ with eight digits) among other
            // characters, and both are refused, so the whole string must match.
            Assert.Throws<ArgumentException>(() => new MetricEvent("My-Group_barx0005", "barx/2/00000000"));
            Assert.Throws<ArgumentException>(() => new MetricEvent("barx0005", "barx/2/0000000000"));
        }

        [Fact]
        public void ThrottleSpendsOneCreditAnEventAndRefillsByTheHourUpToTheMaximum()
        {
            // Throttling on, at most 3 credits, refilled at 2 an hour.
            var throttler = new MetricEventThrottler(Configuration(
                "\"ThrottleConfiguration\": {\"ThrottleSwitch\": 1, \"MaxThrottleCredit\": 3, \"DefaultThrottleCreditHour\": 2}"));
            var metricEvent = new MetricEvent("abcd1234", "ab12/2/00000000");

            // Trace: one group passes twice and is throttled on its third event.
            var throttled = Enumerable.Range(0, 3).Select(_ => throttler.ShouldThrottleMetricEvent(metricEvent)).ToArray();
            // Credit is counted per metric group, so a different group still passes.
            var otherGroup = throttler.ShouldThrottleMetricEvent(new MetricEvent("other123", "ab12/2/00000000"));
            var empty = new ThrottleProfile(0, 0);

            Assert.Equal(new[] { false, false, true }, throttled);
            Assert.False(otherGroup);
            // From an empty profile, one hour (3600000 ms) adds 2 credits. Three hours would add
            // 6, but credit is capped at the maximum of 3. The 6 here is the decimal precision of
            // the comparison.
            Assert.Equal(2, throttler.CalculateCurrentCredit(3600000, empty), 6);
            Assert.Equal(3, throttler.CalculateCurrentCredit(3 * 3600000, empty), 6);
        }

        [Fact]
        public void RemoteThrottleSettingsApplyWhenTheCustomFileHasNoThrottleSection()
        {
            // The custom file has a storage section but no throttle section, so the remote
            // MaxThrottleCredit of 300 takes effect.
            var configuration = Configuration("\"StorageConfiguration\": {\"MaxBatchEntries\": 7}");

            configuration.SetMetricsConfiguration(new AssetFileParser().ParseMetricsConfigurationFromString(
                "{\"prod\": {\"ThrottleConfiguration\": {\"MaxThrottleCredit\": 300}}}"));

            Assert.Equal(300, configuration.ThrottleConfiguration.MaxThrottleCredit);
        }

        [Fact]
        public void SchemaIdReadsItsAttributesFromTheControlBits()
        {
            var schemaId = new SchemaId("ab12/2/0a12c531");
            var attributes = schemaId.VersionedAttributes;

            Assert.Equal(new[] { true, false, true, true }, new[] { AttributeV2.AllowDsnInfo, AttributeV2.AllowCustomerInfo,
                AttributeV2.AllowChildProfile, AttributeV2.ExemptFromOptOut }.Select(attributes.GetBooleanValue));
            Assert.Equal(new[] { 5, 2, 1, 10 }, new[] { AttributeV2.MetricBusinessType, AttributeV2.UploadPriority,
                AttributeV2.StoragePriority, AttributeV2.SchemaRevision }.Select(attributes.GetIntegerValue));
            // ToString does not echo its input: the c digit comes back as 0, giving 0a120531.
            Assert.Equal("ab12/2/0a120531", schemaId.ToString());
            // Version 3 ids are not supported, and upper-case hex digits are refused.
            Assert.Throws<NotSupportedException>(() => new SchemaId("ab12/3/00000000"));
            Assert.Throws<ArgumentException>(() => new SchemaId("ab12/2/0A12C531"));
        }

        private static byte[] Batch(int size)
        {
            return Encoding.ASCII.GetBytes(new string('a', size));
        }

        /// <summary>
        /// Counts the files in each priority's subdirectory of the root, giving 0 where that
        /// directory does not exist yet.
        /// </summary>
        private int[] FilesPerPriority(params int[] priorities)
        {
            return priorities.Select(priority => Path.Combine(_root, priority.ToString()))
                .Select(path => Directory.Exists(path) ? Directory.GetFiles(path).Length : 0).ToArray();
        }

        [Fact]
        public void StorageMakesRoomForHigherPrioritiesOnlyAndDropsWhatCannotFit()
        {
            // At most 100 bytes and 2 files. Trace: 60 bytes at priority 5 is stored, then 60 at
            // priority 0 would make 120 and cannot evict the higher priority 5, so it is dropped.
            // 60 at priority 9 then evicts the priority 5 file. 10 more at 9 makes two files, and
            // 10 at priority 1 would be a third, so it is dropped. Finally 10 at 12 evicts one
            // priority 9 file.
            var configuration = Configuration("\"StorageConfiguration\": {\"MaxStorageSpaceBytes\": 100, \"MaxNumberOfBatchFiles\": 2}");
            var storage = new StorageManager(configuration, new ServiceKpiReporter(configuration), new DirectoryInfoWrapper(new DirectoryInfo(_root)), Scheduler.Default);

            storage.AddBatch(Batch(60), "us-east-1", 5);
            var droppedForSize = storage.AddBatch(Batch(60), "us-east-1", 0);
            storage.AddBatch(Batch(60), "us-east-1", 9);
            var afterSize = FilesPerPriority(0, 5, 9);
            storage.AddBatch(Batch(10), "us-east-1", 9);
            var droppedForCount = storage.AddBatch(Batch(10), "us-east-1", 1);
            storage.AddBatch(Batch(10), "us-east-1", 12);
            var afterCount = FilesPerPriority(1, 9, 12);
            storage.Shutdown();

            Assert.Equal(0, droppedForSize);
            Assert.Equal(new[] { 0, 0, 1 }, afterSize);
            Assert.Equal(0, droppedForCount);
            Assert.Equal(new[] { 0, 1, 1 }, afterCount);
        }

        [Fact]
        public void StoragePurgesBatchesOlderThanTheExpiryTime()
        {
            // Batches expire after 60 s and purges run every 10 s. The HistoricalScheduler only
            // moves when advanced, so at 50 s the batch remains, and by 70 s a purge has removed
            // it.
            var configuration = Configuration("\"StorageConfiguration\": {\"ExpiryTimeMillis\": 60000, \"PurgePeriodMillis\": 10000}");
            var scheduler = new HistoricalScheduler(DateTimeOffset.UtcNow);
            var storage = new StorageManager(configuration, new ServiceKpiReporter(configuration), new DirectoryInfoWrapper(new DirectoryInfo(_root)), scheduler);

            storage.AddBatch(Batch(10), "us-east-1", 3);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(50));
            var young = FilesPerPriority(3);
            scheduler.AdvanceBy(TimeSpan.FromSeconds(20));
            var expired = FilesPerPriority(3);
            storage.Shutdown();

            Assert.Equal(new[] { 1 }, young);
            Assert.Equal(new[] { 0 }, expired);
        }

        [Fact]
        public void KpiFileIsRewrittenWholeWhenTheNewBatchIsShorter()
        {
            // Ion text makes the file length follow the device type, so the second, shorter write
            // must replace the whole file for it to parse.
            var configuration = Configuration("\"UploadConfiguration\": {\"IonFormat\": \"text/x-amzn-ion\"}");
            var serviceKpiReporter = new ServiceKpiReporter(configuration);
            KpiBatchCreator kpiBatchCreator = null;
            foreach (var deviceType in new[] { "A1LONGERDEVICETYPE", "A1TEST" })
            {
                // The shared reporter gets one UploadClientError for abcd1234 on each pass, so 2
                // is read back from the second, shorter file.
                serviceKpiReporter.Report(KpiMetric.UploadClientError, "abcd1234", 1);
                kpiBatchCreator = new KpiBatchCreator(serviceKpiReporter, configuration,
                    new DirectoryInfoWrapper(new DirectoryInfo(_root)), new CustomDeviceUtil { DeviceType = deviceType });
                kpiBatchCreator.Shutdown();
            }

            Assert.Equal(2, kpiBatchCreator.ReadKpiBatchFile()["abcd1234"][KpiMetric.UploadClientError.MetricName()]);
        }

        /// <summary>
        /// Keeps the failures the validator reports.
        /// </summary>
        private class ServiceManager : IMinervaServiceManager
        {
            public readonly List<KpiMetric> Failures = new List<KpiMetric>();

            /// <summary>
            /// The only member the validator is expected to call; each other member throws, so any
            /// other call fails the test.
            /// </summary>
            public void ReportFailedApiValidationKpi(MetricEvent metricEvent, KpiMetric kpiMetric, string message) => Failures.Add(kpiMetric);

            public void Record(MetricEvent metricEvent) => throw new NotSupportedException();

            public void Record(MetricEvent metricEvent, IMetricRecordCallback callback) => throw new NotSupportedException();

            public void Record(string metricGroupId, string metricSchemaId, string metricEventId, long utcTimestamp,
                int localOffsetMinutes, List<DataPoint> dataPoints) => throw new NotSupportedException();

            public void Shutdown() => throw new NotSupportedException();

            public void ShutdownWithUpload(CancellationToken cancellationToken = default) => throw new NotSupportedException();

            public void Flush() => throw new NotSupportedException();
        }
    }
}
