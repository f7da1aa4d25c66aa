/*
 * Tests for a metrics client that turns metric entries into batch files on disk and hands closed
 * batches to an uploader. MetricsClient writes entries into metricBatch*.log files in a per-test
 * temp folder. MetricBatchUploader posts one such file wrapped as a JSON object, and
 * RetentionPolicy prunes the folder. MetricEntry guards its own limits, and the client clamps
 * configuration values into bounds. Each test gets fresh fakes for configuration, feedback and
 * device info. The Feedback fake records every error and removal reported back, and Dispose
 * deletes whatever the test left in the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Client.Metrics;
using Amazon.Client.Metrics.Events;
using Amazon.Client.Metrics.Infrastructure;
using Amazon.Client.Metrics.Uploader;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.AmazonClientMetrics
{
    public class MetricsClientTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test writes into its own uniquely
        /// named folder and cannot see another test's batch files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "metrics-" + Guid.NewGuid());
        private readonly Feedback _feedback = new Feedback();
        private readonly DeviceInfoManager _device = new DeviceInfoManager
        {
            DeviceSerialNumber = "SN1", DeviceType = "A1B2", CountryOfResidence = "US", MarketPlaceId = "M1"
        };

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// The final delegate answers every call with uploadEveryTick. Only the upload test passes
        /// true; elsewhere the default handler's 500 status would keep any file an upload touched.
        /// </summary>
        private MetricsClient MakeClient(Configuration configuration, HttpMessageHandler handler = null, bool uploadEveryTick = false)
        {
            return new MetricsClient(configuration, _feedback, _device, _folder,
                handler ?? new Handler(HttpStatusCode.InternalServerError), (tick, lastRan) => uploadEveryTick);
        }

        private string[] BatchFiles()
        {
            // Ordinal sorting gives the files a fixed order, so the tests below can compare
            // per-file contents positionally.
            return Directory.GetFiles(_folder, "metricBatch*.log").OrderBy(path => path, StringComparer.Ordinal).ToArray();
        }

        private static MetricEntry MakeEntry(string source, string text = "ok")
        {
            var entry = new MetricEntry("Installer", source);
            entry.AddCounter("Count", 1);
            entry.AddString("Text", text);
            return entry;
        }

        [Fact]
        public void EntriesLandInABatchThatIsValidJsonAsTheUploaderWrapsIt()
        {
            using (var client = MakeClient(new Configuration()))
            {
                client.AddMetricEntry(MakeEntry("first"));
                client.AddMetricEntry(MakeEntry("second"));
            }

            // A batch file holds comma-separated entry objects with no enclosing brackets, so the
            // test adds the same metricEntries wrapper that the uploader test shows being sent.
            var batch = JObject.Parse("{\"metricEntries\":[" + File.ReadAllText(BatchFiles().Single()) + "]}");
            var entries = (JArray)batch["metricEntries"];
            Assert.Equal(new[] { "first", "second" }, entries.Select(entry => (string)entry["source"]));
            Assert.Equal("simpleMetricEntry", (string)entries[0]["_type"]);
            // The types are sorted first because only the set of data point types is checked, not
            // their order.
            Assert.Equal(new[] { "COUNTER", "DISCRETE" }, entries[0]["dataPoints"].Select(point => (string)point["type"]).OrderBy(type => type));
        }

        /// <summary>
        /// First row: the two-entry limit splits five small entries 2, 2, 1. Second row: the count
        /// limit of 300 is never reached. Instead, entries with 200-character text fit two to a
        /// 1024-byte file, 1024 being the lowest size the client accepts.
        /// </summary>
        [Theory]
        [InlineData(2, 65536, 10, new[] { 2, 2, 1 })]
        [InlineData(300, 1024, 200, new[] { 2, 2, 1 })]
        public void BatchRotatesAtTheEntryCountAndAtTheSizeLimit(int maxEntries, long maxSize, int textLength, int[] entriesPerBatch)
        {
            using (var client = MakeClient(new Configuration { MaxMetricEntriesPerBatch = maxEntries, MaxMetricBatchFileSizeInBytes = maxSize }))
            {
                for (var i = 0; i < 5; i++)
                {
                    client.AddMetricEntry(MakeEntry("step" + i, new string('x', textLength)));
                }
            }

            var batches = BatchFiles().Select(File.ReadAllText).ToArray();
            Assert.Equal(entriesPerBatch, batches.Select(text => JArray.Parse("[" + text + "]").Count));
            // Length counts characters, which equals bytes here because every entry is plain
            // ASCII.
            Assert.All(batches, text => Assert.True(text.Length <= maxSize));
        }

        [Fact]
        public void ClosedBatchesAreUploadedAndTheOpenOneIsNot()
        {
            var handler = new Handler(HttpStatusCode.OK);
            // With a two-entry limit, the third entry closes the first batch and opens a second
            // one.
            using (var client = MakeClient(new Configuration { MaxMetricEntriesPerBatch = 2 }, handler, uploadEveryTick: true))
            {
                client.AddMetricEntry(MakeEntry("first"));
                client.AddMetricEntry(MakeEntry("second"));
                client.AddMetricEntry(MakeEntry("third"));
                // The wait ends once only one file is left, meaning the closed batch was sent and
                // removed. If it times out, the assertions below report what remained.
                SpinWait.SpinUntil(() => BatchFiles().Length == 1, TimeSpan.FromSeconds(10));
            }

            var sent = JObject.Parse(handler.Bodies.Single());
            Assert.Equal(new[] { "first", "second" }, sent["metricEntries"].Select(entry => (string)entry["source"]));
            Assert.Contains("\"third\"", File.ReadAllText(BatchFiles().Single()));
        }

        /// <summary>
        /// A 200 response deletes the file silently. A 400 deletes it but reports an error, since
        /// resending the same body would not help. A 500 keeps it for another try and reports the
        /// error.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.OK, false, false)]
        [InlineData(HttpStatusCode.BadRequest, false, true)]
        [InlineData(HttpStatusCode.InternalServerError, true, true)]
        public async Task UploaderSendsTheBatchAndDeletesItUnlessTheServerFailed(HttpStatusCode status, bool kept, bool errorReported)
        {
            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, "metricBatch1.log");
            File.WriteAllText(path, "{\"program\":\"p\"},{\"program\":\"q\"}");
            var handler = new Handler(status);

            await new MetricBatchUploader(new HttpClient(handler), new FileSystem(), _device, _feedback).UploadMetricBatch(path);

            var request = handler.Requests.Single();
            Assert.Equal("https://device-metrics.example/metricsBatch", request.RequestUri.ToString());
            // The credential header carries the device type, A1B2, and the body carries the serial
            // number.
            Assert.Equal("A1B2", request.Headers.GetValues("x-credential-token").Single());
            var body = JObject.Parse(handler.Bodies.Single());
            Assert.Equal("SN1", (string)body["deviceSerialNumber"]);
            Assert.Equal(new[] { "p", "q" }, body["metricEntries"].Select(entry => (string)entry["program"]));
            Assert.Equal(kept, File.Exists(path));
            Assert.Equal(errorReported, _feedback.Errors.Any());
        }

        [Fact]
        public void RetentionRemovesEmptyExpiredAndSurplusFilesWithTheirReasons()
        {
            Directory.CreateDirectory(_folder);
            string Write(string name, string text, int ageInDays)
            {
                var path = Path.Combine(_folder, name);
                File.WriteAllText(path, text);
                // One extra minute pushes each file strictly past its whole-day age, so the
                // seven-day file is clearly beyond the default seven-day expiry.
                File.SetCreationTimeUtc(path, DateTime.UtcNow.AddDays(-ageInDays).AddMinutes(-1));
                return path;
            }

            Write("metricBatchEmpty.log", "", 0);
            Write("metricBatchExpired.log", "{}", 7);
            Write("metricBatchOldest.log", "{}", 3);
            Write("metricBatchOlder.log", "{}", 2);
            Write("metricBatchNewest.log", "{}", 1);
            Write("notABatch.txt", "", 9);

            // Empty goes first, then the seven-day file as expired. Three batches remain against a
            // limit of two, so the oldest is dropped. notABatch.txt is empty and nine days old,
            // yet it stays because it does not match the batch file name.
            new RetentionPolicy(new FileSystem(), _folder, new Configuration { MaxRetainFileCount = 2 }, _feedback).ApplyPolicy();

            Assert.Equal(new[]
            {
                ("metricBatchEmpty.log", MetricBatchDeleteReason.FileEmpty),
                ("metricBatchExpired.log", MetricBatchDeleteReason.FileExpired),
                ("metricBatchOldest.log", MetricBatchDeleteReason.FileMaxRetainCountExceeded)
            }, _feedback.Removed.OrderBy(removed => removed.Item2));
            Assert.Equal(new[] { "metricBatchNewest.log", "metricBatchOlder.log", "notABatch.txt" },
                Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void MetricEntryRefusesWhatItsLimitsForbid()
        {
            var entry = new MetricEntry("p", "s");
            for (var i = 0; i < 10; i++)
            {
                entry.AddTimer("t" + i, i);
            }

            // Ten timers fill the entry, so an eleventh data point of any kind is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => entry.AddCounter("eleventh", 1));
            var named = new MetricEntry("p", "s");
            named.AddCounter("same", 1);
            Assert.Throws<ArgumentException>(() => named.AddCounter("same", 2));
            // The length boundary falls between these two strings: 150 'é' characters, which are
            // 300 bytes in UTF-8, are accepted, and one more character is not.
            new MetricEntry("p", "s").AddString("fits", new string('é', 150));
            Assert.Throws<ArgumentException>(() => new MetricEntry("p", "s").AddString("long", new string('é', 150) + "x"));
            Assert.Throws<ArgumentNullException>(() => new MetricEntry(null, "s"));
            Assert.Throws<ArgumentNullException>(() => new MetricEntry("p", "s").AddString("name", null));
        }

        [Fact]
        public void TimerAndCounterValuesAreWrittenInTheInvariantCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German formatting would write 1,5; the entry must produce 1.5 regardless of the
            // thread's culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var entry = new MetricEntry("p", "s");
                entry.AddTimer("elapsed", 1.5);
                entry.AddCounter("items", 2.5);

                Assert.Equal(new[] { "1.5", "2.5" }, entry.DataPoints.Select(point => point.Value).OrderBy(value => value));
            }
            finally
            {
                // The culture is restored in finally so a failed assertion cannot leak de-DE into
                // later tests on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ConfigurationValuesAreHeldInsideTheirBounds()
        {
            var below = new Configuration
            {
                MaxRetainFileCount = 0, MaxMetricEntriesPerBatch = 0, MaxMetricBatchFileSizeInBytes = 10,
                MaxMetricBatchOpenTimeInMinutes = 1, MinMetricBatchUploadIntervalInSeconds = 5, MaxMetricBatchExpirationTimeInDays = 0
            };
            var above = new Configuration
            {
                MaxRetainFileCount = 5000, MaxMetricEntriesPerBatch = 5000, MaxMetricBatchFileSizeInBytes = 1 << 20,
                MaxMetricBatchOpenTimeInMinutes = 90, MinMetricBatchUploadIntervalInSeconds = 7200, MaxMetricBatchExpirationTimeInDays = 30
            };

            using var low = MakeClient(below);
            using var high = MakeClient(above);

            // Every value below its floor is raised. For example, 10 bytes becomes 1024, 1 minute
            // becomes 5, and 5 seconds becomes 600.
            Assert.Equal((1, 1, 1024L, 5, 600, 1), Values(low.Configuration));
            // Oversized values are cut to their ceilings, for example 1 << 20 bytes to 65536 and
            // 30 days to 7. The upload interval of 7200 seconds passes unchanged, so that setting
            // has no ceiling at or below this value.
            Assert.Equal((1000, 300, 65536L, 30, 7200, 7), Values(high.Configuration));
        }

        private static (int, int, long, int, int, int) Values(IMetricsClientConfiguration c)
        {
            return (c.MaxRetainFileCount, c.MaxMetricEntriesPerBatch, c.MaxMetricBatchFileSizeInBytes,
                c.MaxMetricBatchOpenTimeInMinutes, c.MinMetricBatchUploadIntervalInSeconds, c.MaxMetricBatchExpirationTimeInDays);
        }

        private class Configuration : IMetricsClientConfiguration
        {
            /// <summary>
            /// The defaults sit inside every bound checked above, so a test that sets nothing gets
            /// them back unchanged.
            /// </summary>
            public int MaxRetainFileCount { get; set; } = 100;
            public int MaxMetricEntriesPerBatch { get; set; } = 300;
            public long MaxMetricBatchFileSizeInBytes { get; set; } = 65536;
            public int MaxMetricBatchOpenTimeInMinutes { get; set; } = 30;
            public int MinMetricBatchUploadIntervalInSeconds { get; set; } = 600;
            public int MaxMetricBatchExpirationTimeInDays { get; set; } = 7;
        }

        private class Feedback : IFeedbackProvider
        {
            /// <summary>
            /// Concurrent queues keep the recorded calls intact even if the client reports them
            /// from a thread other than the test's.
            /// </summary>
            public readonly ConcurrentQueue<Exception> Errors = new ConcurrentQueue<Exception>();
            public readonly ConcurrentQueue<(string, MetricBatchDeleteReason)> Removed = new ConcurrentQueue<(string, MetricBatchDeleteReason)>();

            public void OnError(Exception exc) => Errors.Enqueue(exc);

            public void OnMetricBatchRemoved(string fileName, MetricBatchDeleteReason reason) => Removed.Enqueue((fileName, reason));
        }
    }
}
