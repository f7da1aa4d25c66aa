/*
 * Drives the CyneDex client end to end through temporary directories. Each test writes
 * configuration files into a fresh directory, builds a client over it, records events and calls
 * Flush so the batches reach disk. It then reads the Ion batches back from the numbered
 * subdirectories and shuts the client down. Device answers the token, child-profile and
 * usage-collection questions, Callback queues the statuses reported for refused events, and
 * Network fixes whether the network is up. Upload tests either point the configured endpoint at a
 * LocalServer or join the storage, KPI and transmission classes by hand around a Handler given a
 * chosen status and body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using Amazon.IonDotnet.Tree;
using CyneDex.Api;
using CyneDex.Api.Callback;
using CyneDex.Compliance;
using CyneDex.Configuration;
using CyneDex.Infrastructure;
using CyneDex.Kpi;
using CyneDex.Metric;
using CyneDex.Serializer;
using CyneDex.Storage;
using CyneDex.Transport;
using CyneDex.Utils;
using Xunit;

namespace Program.Tests.CyneDex
{
    /// <summary>
    /// The jobs of part 002, through its builder or its classes as the builder joins them. One class,
    /// so that its builds, which share static settings, don't run at the same time.
    /// </summary>
    [Collection(nameof(CyneDexJobTests))]
    public class CyneDexJobTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; Dispose deletes it together with everything each build wrote
        /// below it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cynedex-" + Guid.NewGuid());
        private readonly Device _device = new Device();
        private readonly Callback _callback = new Callback();
        /// <summary>
        /// Set by Build and by the upload theory. BatchFiles and WrittenEvents read it, so one of
        /// those must run before them.
        /// </summary>
        private string _directory;

        public void Dispose()
        {
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        /// <summary>
        /// Builds a client in a new log files directory that holds the given files.
        /// </summary>
        private ICyneDex Build(params (string Name, string Content)[] files)
        {
            // A fresh GUID subdirectory on each call keeps the files of two builds in one test
            // apart.
            _directory = Path.Combine(_root, Guid.NewGuid().ToString());
            Directory.CreateDirectory(_directory);
            foreach (var (name, content) in files)
            {
                File.WriteAllText(Path.Combine(_directory, name), content);
            }

            return new CyneDexBuilder()
                .WithRegion("us-east-1")
                .WithDeviceType("A1TEST")
                .WithLogFilesDirectory(_directory)
                .WithOAuthProvider(_device)
                .WithChildProfileVerifier(_device)
                .WithUserControlVerifier(_device)
                .WithSoftwareVersion("1.2.3")
                .WithRunInitialUpload(false)
                .Build();
        }

        private static MetricEvent MakeEvent(string groupId = "abcd1234", string schemaId = "ab12/2/00000000")
        {
            var metricEvent = new MetricEvent(groupId, schemaId);
            metricEvent.AddLong("items", 42);
            return metricEvent;
        }

        private string[] BatchFiles()
        {
            // Batches sit in subdirectories named by a number, the storage priority that AddBatch
            // takes (as FilesPerPriority in CyneDexRuleTests also assumes). The TryParse filter
            // skips any other directory.
            return Directory.GetDirectories(_directory)
                .Where(path => int.TryParse(Path.GetFileName(path), out _))
                .SelectMany(Directory.GetFiles)
                .ToArray();
        }

        private List<IonMetricEvent> WrittenEvents()
        {
            // Reads with the binary serializer, so it suits only clients that write Ion binary;
            // the text-form tests read the batch file as a string instead.
            return BatchFiles().SelectMany(path => new MetricBatchBinarySerializer().Deserialize(File.ReadAllBytes(path))).ToList();
        }

        /// <summary>
        /// Records the event with a client that writes Ion text, and gives the batch file it wrote.
        /// </summary>
        private string RecordInTextForm(MetricEvent metricEvent)
        {
            // The prod UploadConfiguration override switches the batch format to Ion text so the
            // assertions can match substrings. Single expects exactly one batch file after Flush.
            var cyneDex = Build(("customConfiguration", "{\"prod\": {\"UploadConfiguration\": {\"IonFormat\": \"text/x-amzn-ion\"}}}"));
            cyneDex.Record(metricEvent);
            cyneDex.Flush();
            var text = File.ReadAllText(BatchFiles().Single());
            cyneDex.Shutdown();
            return text;
        }

        private static string Text(IIonValue value)
        {
            return ((IIonText)value).StringValue;
        }

        [Fact]
        public void BuildRefusesAMissingRequiredSetting()
        {
            // Unlike Build, this leaves out the user-control verifier and the software version, so
            // Build refuses the builder.
            var builder = new CyneDexBuilder()
                .WithRegion("us-east-1")
                .WithDeviceType("A1TEST")
                .WithLogFilesDirectory(_root)
                .WithOAuthProvider(_device)
                .WithChildProfileVerifier(_device);

            Assert.Throws<InvalidOperationException>(() => builder.Build());
        }

        [Fact]
        public void RecordThenFlushWritesTheEventWithItsPredefinedKeysFilled()
        {
            var cyneDex = Build();
            var metricEvent = MakeEvent();
            // These keys are filled in from the builder's settings: _deviceType from A1TEST and
            // _softwareVersion from 1.2.3.
            metricEvent.AddPredefined(Predefined.DeviceType);
            metricEvent.AddPredefined(Predefined.SoftwareVersion);
            // The id is read before Record so it can be compared with the one written to disk.
            var metricEventId = metricEvent.MetricEventId.ToString();

            cyneDex.Record(metricEvent);
            cyneDex.Flush();
            var written = WrittenEvents().Single();
            cyneDex.Shutdown();

            Assert.Equal(metricEventId, written.MetricEventId.StringValue);
            Assert.Equal("abcd1234", written.MetricGroupId.StringValue);
            Assert.Equal(42, ((IIonInt)written.KeyValuePairs.GetField("items")).LongValue);
            Assert.Equal("A1TEST", Text(written.KeyValuePairs.GetField("_deviceType")));
            Assert.Equal("1.2.3", Text(written.KeyValuePairs.GetField("_softwareVersion")));
        }

        [Fact]
        public void RecordedEventIsWrittenWithTheClientTimestampItWasGiven()
        {
            var metricEvent = MakeEvent();
            // The +01:00 offset is kept in the written timestamp, and the whole seconds gain .000
            // milliseconds.
            metricEvent.ClientTimestamp = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));

            var text = RecordInTextForm(metricEvent);

            Assert.Contains("clientTimestamp: 2026-01-02T03:04:05.000+01:00", text);
        }

        [Fact]
        public void AggregatedEventIsWrittenAsItsSumAndAverage()
        {
            var aggregated = new AggregatedMetricEvent("abcd1234", "ab12/2/00000000");
            // Trace: the two SimpleSum longs add to 100 + 250 = 350, written as a plain value. The
            // two SimpleAverage doubles give (10 + 20) / 2 = 15 with a count of 2, written as a
            // values/counts struct.
            aggregated.AddAggregatedLong("bytesSent", 100, AggregationType.SimpleSum);
            aggregated.AddAggregatedLong("bytesSent", 250, AggregationType.SimpleSum);
            aggregated.AddAggregatedDouble("latency", 10.0, AggregationType.SimpleAverage);
            aggregated.AddAggregatedDouble("latency", 20.0, AggregationType.SimpleAverage);

            var text = RecordInTextForm(aggregated);

            Assert.Contains("bytesSent: 350", text);
            Assert.Contains("latency: {values: [15e0], counts: [2e0]}", text);
        }

        [Fact]
        public void DebugFileSwitchesToTheDevoConfiguration()
        {
            // A minerva-debug file holding MinervaClientDebugMode true makes the client take the
            // devo configuration section.
            var cyneDex = Build(("minerva-debug", "{\"MinervaClientDebugMode\": true}"));

            cyneDex.Record(MakeEvent());
            cyneDex.Flush();
            var text = File.ReadAllText(BatchFiles().Single());
            cyneDex.Shutdown();
            // A build without the file turns debug mode off again for the tests after this one.
            Build().Shutdown();

            // The devo section uploads Ion text, the prod section Ion binary.
            Assert.StartsWith("[{metricGroupId: abcd1234", text);
        }

        [Fact]
        public void CallbackIsToldOfInvalidThrottledAndSampledEvents()
        {
            // Trace: a sampling rate of 0 samples out the valid event (Sampled). The event with no
            // pairs is still reported as InvalidMetricEvent, so validation comes before sampling.
            // Events that pass report nothing to the callback.
            var sampling = Build(("remote-config.json", "{\"prod\": {\"SamplingConfiguration\": {\"DefaultSamplingRate\": 0}}}"));
            sampling.Record(MakeEvent(), _callback);
            sampling.Record(new MetricEvent("abcd1234", "ab12/2/00000000"), _callback);
            sampling.Shutdown();
            // With at most one credit, this client passes its first event and reports the second
            // as Throttled.
            var throttling = Build(("customConfiguration",
                "{\"prod\": {\"ThrottleConfiguration\": {\"ThrottleSwitch\": 1, \"MaxThrottleCredit\": 1, \"DefaultThrottleCreditHour\": 1}}}"));
            throttling.Record(MakeEvent(), _callback);
            throttling.Record(MakeEvent(), _callback);
            throttling.Shutdown();

            Assert.Equal(new[] { MetricRecordStatus.Sampled, MetricRecordStatus.InvalidMetricEvent, MetricRecordStatus.Throttled },
                _callback.Statuses);
        }

        [Fact]
        public void ChildProfileAndOptOutDropAnEventUnlessItsSchemaAllowsIt()
        {
            // With a child profile active and usage collection off, an event is kept only if its
            // schema control bits allow both.
            _device.ChildProfile = true;
            _device.UsageCollection = false;
            var cyneDex = Build();

            // 00000010 and 00000020 each set only one of the two exemptions, and 00000030 sets
            // both, so only that event is written.
            foreach (var controlBits in new[] { "00000000", "00000010", "00000020", "00000030" })
            {
                cyneDex.Record(MakeEvent(schemaId: "ab12/2/" + controlBits));
            }

            cyneDex.Flush();
            var written = WrittenEvents();
            cyneDex.Shutdown();

            Assert.Equal(new[] { "ab12/2/00000030" }, written.Select(e => e.MetricSchemaId.StringValue));
        }

        [Fact]
        public void RemoteConfigurationOnDiskBlocksAGroupOrASchemaFromTheStart()
        {
            // The first entry blocks a whole group and the second blocks one schema within
            // abcd1234. Both blocked events are reported as InvalidMetricEvent, and only the
            // default event reaches disk.
            var cyneDex = Build(("remote-config.json", "{\"prod\": {\"MetricsBlocklist\": [{\"metricGroupId\": \"blocked1\"}, " +
                                                      "{\"metricGroupId\": \"abcd1234\", \"schemaId\": \"ab12/2/00000001\"}]}}"));

            cyneDex.Record(MakeEvent("blocked1"), _callback);
            cyneDex.Record(MakeEvent(schemaId: "ab12/2/00000001"), _callback);
            cyneDex.Record(MakeEvent(), _callback);
            cyneDex.Flush();
            var written = WrittenEvents();
            cyneDex.Shutdown();

            Assert.Equal(new[] { MetricRecordStatus.InvalidMetricEvent, MetricRecordStatus.InvalidMetricEvent }, _callback.Statuses);
            Assert.Equal(new[] { ("abcd1234", "ab12/2/00000000") },
                written.Select(e => (e.MetricGroupId.StringValue, e.MetricSchemaId.StringValue)));
        }

        [Fact]
        public void ShutdownWithUploadWritesAndUploadsTheKpiBatch()
        {
            // Every upload is answered 200 with an empty Ion list, the answer that keeps no event
            // for sending again (see UploadOutcomes).
            using var server = new LocalServer(200, "[]");
            var cyneDex = Build(("customConfiguration",
                "{\"prod\": {\"UploadConfiguration\": {\"UrlEndpoint\": \"" + server.Endpoint + "/{deviceType}/{region}/metric-batch\"}}}"));

            cyneDex.Record(MakeEvent());
            // This event has no pairs, so it fails validation; the KPI batch counts that as
            // MetricEventHasNoKeyValuePair under customerMetricGroupId abcd1234.
            cyneDex.Record(new MetricEvent("abcd1234", "ab12/2/00000000"));
            cyneDex.ShutdownWithUpload();

            var sent = server.Requests.SelectMany(request => new MetricBatchBinarySerializer().Deserialize(request.Body)).ToList();
            Assert.Contains(sent, e => e.MetricGroupId.StringValue == "abcd1234");
            var kpi = sent.Single(e => e.MetricGroupId.StringValue == KpiConstant.KpiMetricGroupId &&
                                       Text(e.KeyValuePairs.GetField("customerMetricGroupId")) == "abcd1234");
            Assert.Equal(1, ((IIonInt)kpi.KeyValuePairs.GetField(KpiMetric.MetricEventHasNoKeyValuePair.MetricName())).LongValue);
            // ShutdownWithUpload also writes a KPI event about the KPI group itself, holding
            // BatchCreated, and uploads it with the rest.
            Assert.Contains(sent, e => e.MetricGroupId.StringValue == KpiConstant.KpiMetricGroupId &&
                                       Text(e.KeyValuePairs.GetField("customerMetricGroupId")) == KpiConstant.KpiMetricGroupId &&
                                       e.KeyValuePairs.ContainsField(KpiMetric.BatchCreated.MetricName()));
            // Once uploaded, no KPI file is left behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(_directory, KpiConstant.KpiDirectory)));
        }

        /// <summary>
        /// Each row gives the answer status, whether the network is up, the answer body and the
        /// event ids left on disk. Trace: 200 with [] keeps nothing, 500 keeps both, and a down
        /// network sends nothing and keeps both. 400 drops both, and 200 with a null body keeps
        /// both. The response list drops event-a for VALIDATION_FAILURE and keeps event-b for
        /// SERVER_ERROR.
        /// </summary>
        public static TheoryData<HttpStatusCode, bool, string, string[]> UploadOutcomes => new TheoryData<HttpStatusCode, bool, string, string[]>
        {
            { HttpStatusCode.OK, true, "[]", new string[0] },
            { HttpStatusCode.InternalServerError, true, "", new[] { "event-a", "event-b" } },
            { HttpStatusCode.OK, false, "", new[] { "event-a", "event-b" } },
            { HttpStatusCode.BadRequest, true, "", new string[0] },
            { HttpStatusCode.OK, true, null, new[] { "event-a", "event-b" } },
            { HttpStatusCode.OK, true, "[{metricEventId: \"event-a\", status: VALIDATION_FAILURE}, {metricEventId: \"event-b\", status: SERVER_ERROR}]", new[] { "event-b" } }
        };

        [Theory]
        [MemberData(nameof(UploadOutcomes))]
        public void UploadSendsTheBatchAndKeepsWhatTheAnswerSaysToSendAgain(HttpStatusCode status, bool networkUp, string answer, string[] kept)
        {
            // A fixed name is enough because _root is new for each test instance. Setting
            // _directory lets WrittenEvents read the batches left behind.
            _directory = Path.Combine(_root, "upload");
            var directory = new DirectoryInfoWrapper(Directory.CreateDirectory(_directory));
            // The custom file only sets a 500 ms read timeout. No UrlEndpoint is given, so the
            // default endpoint is used, with the region in its host.
            File.WriteAllText(Path.Combine(_directory, "customConfiguration"), "{\"prod\": {\"UploadConfiguration\": {\"ReadTimeoutMillis\": 500}}}");
            var configuration = new MetricsConfigurationHelper(new AssetFileParser(), directory);
            var serviceKpiReporter = new ServiceKpiReporter(configuration);
            var storageManager = new StorageManager(configuration, serviceKpiReporter, directory, Scheduler.Default);
            var deviceUtil = new CustomDeviceUtil { DeviceType = "A1TEST", OAuthProvider = _device };
            var kpiBatchCreator = new KpiBatchCreator(serviceKpiReporter, configuration, directory, deviceUtil);
            var handler = new Handler(status, answer);
            var serializer = configuration.UploadConfiguration.CreateMetricBatchSerializer();
            var transmissionManager = new MetricsTransmissionManager(configuration, serviceKpiReporter, storageManager, kpiBatchCreator,
                serializer, new MetricsTransporter(handler, configuration, deviceUtil, serviceKpiReporter, new Network(networkUp)),
                Scheduler.Default, new Random(1), _directory);
            var item = new DataPoint("items", TypedValues.MakeLong(1));
            // Both events go into one batch stored at priority 0, which BatchFiles finds under the
            // directory named 0.
            storageManager.AddBatch(serializer.Serialize(new[] { SerializerTests.MakeEvent("event-a", item), SerializerTests.MakeEvent("event-b", item) }),
                "us-east-1", 0);

            transmissionManager.RunInitialUpload();
            // Read before Shutdown, so it shows what the single upload left on disk.
            var left = WrittenEvents().Select(e => e.MetricEventId.StringValue);
            transmissionManager.Shutdown();
            kpiBatchCreator.Shutdown();
            storageManager.Shutdown();

            Assert.Equal(kept, left.OrderBy(id => id));
            // With the network down, the transporter sends no request at all.
            Assert.Equal(networkUp ? 1 : 0, handler.Requests.Count);
            if (networkUp)
            {
                var request = handler.Requests.Single();
                Assert.Equal("token", request.Headers.GetValues("x-amz-access-token").Single());
                Assert.Equal("A1TEST", request.Headers.GetValues("x-amz-device-type").Single());
                Assert.EndsWith($".us-east-1.telemetry.example/metric-batch", request.RequestUri.Host + request.RequestUri.AbsolutePath);
            }
        }

        [Fact]
        public void CustomConfigurationOverridesStorageUploadAndClampedThrottleValues()
        {
            Directory.CreateDirectory(_root);
            // Only MaxBatchEntries is given for storage, so MaxBatchSizeBytes keeps 65536. The
            // throttle values are not taken as written: a switch of 0 reads back as 1 and a credit
            // of 20000 as 13000, while 100 an hour is kept.
            File.WriteAllText(Path.Combine(_root, "customConfiguration"), "{\"prod\": {" +
                "\"StorageConfiguration\": {\"MaxBatchEntries\": 7}, " +
                "\"UploadConfiguration\": {\"UrlEndpoint\": \"http://127.0.0.1:1/{deviceType}/{region}\"}, " +
                "\"ThrottleConfiguration\": {\"ThrottleSwitch\": 0, \"MaxThrottleCredit\": 20000, \"DefaultThrottleCreditHour\": 100}}}");

            var configuration = new MetricsConfigurationHelper(new AssetFileParser(), new DirectoryInfoWrapper(new DirectoryInfo(_root)));

            Assert.Equal(7, configuration.StorageConfiguration.MaxBatchEntries);
            Assert.Equal(65536, configuration.StorageConfiguration.MaxBatchSizeBytes);
            Assert.Equal("http://127.0.0.1:1/{deviceType}/{region}", configuration.UploadConfiguration.UrlEndpoint);
            Assert.Equal((1, 13000, 100), (configuration.ThrottleConfiguration.ThrottleSwitch,
                configuration.ThrottleConfiguration.MaxThrottleCredit, configuration.ThrottleConfiguration.DefaultThrottleCreditHour));
        }

        private class Device : IOAuthProvider, IChildProfileVerifier, IUserControlVerifier
        {
            /// <summary>
            /// Tests set these before Build; the defaults are an adult profile with usage
            /// collection on.
            /// </summary>
            public bool ChildProfile;
            public bool UsageCollection = true;

            /// <summary>
            /// The value checked in the x-amz-access-token header of an upload.
            /// </summary>
            public string GetAccessToken() => "token";

            public bool IsChildProfile() => ChildProfile;

            public bool IsUsageCollectionEnabled() => UsageCollection;
        }

        private class Callback : IMetricRecordCallback
        {
            /// <summary>
            /// Statuses are kept in the order the client reports them, and the tests compare that
            /// order.
            /// </summary>
            public readonly ConcurrentQueue<MetricRecordStatus> Statuses = new ConcurrentQueue<MetricRecordStatus>();

            public void OnError(MetricRecordStatus status, MetricEvent metricEvent) => Statuses.Enqueue(status);
        }

        private class Network : INetworkAvailability
        {
            private readonly bool _available;

            public Network(bool available) => _available = available;

            public bool GetIsNetworkAvailable() => _available;
        }
    }
}
