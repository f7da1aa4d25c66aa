/*
 * The example builds a CyneDex client from fixed settings and the three providers below, then
 * records four events. These are a plain event, an aggregated one, one whose key begins with an
 * underscore and one in the group blocked1. Any status CyneDex passes back for an event is printed
 * by PrintingCallback. The program waits two seconds before ShutdownWithUpload.
 */
using System;
using System.Threading;
using CyneDex.Api;
using CyneDex.Api.Callback;
using CyneDex.Compliance;
using CyneDex.Transport;

namespace CyneDexExample
{
    /// <summary>
    /// Records a few metric events with part 002 and uploads them. The argument is the log files
    /// directory.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The log directory is the first argument or, failing that, cynedex-logs relative to
            // the current directory.
            var cyneDex = new CyneDexBuilder()
                .WithRegion("us-east-1")
                .WithDeviceType("A1EXAMPLE")
                .WithLogFilesDirectory(args.Length > 0 ? args[0] : "cynedex-logs")
                .WithOAuthProvider(new OAuthProvider())
                .WithChildProfileVerifier(new ChildProfileVerifier())
                .WithUserControlVerifier(new UserControlVerifier())
                .Build();
            var callback = new PrintingCallback();

            // The arguments are the metric group id and the schema id; the first three events
            // share both.
            var metricEvent = new MetricEvent("example1", "exmp/2/00000000");
            metricEvent.AddBoolean("firstRun", true);
            metricEvent.AddLong("items", 42);
            metricEvent.AddDouble("ratio", 0.75);
            metricEvent.AddTimestamp("startedAt", DateTimeOffset.Now);
            metricEvent.AddString("screen", "home");
            metricEvent.AddPredefined(Predefined.DeviceType);
            cyneDex.Record(metricEvent, callback);

            // Each key is added twice with the same aggregation type, so each pair feeds one
            // aggregate.
            var aggregated = new AggregatedMetricEvent("example1", "exmp/2/00000000");
            aggregated.AddAggregatedLong("bytesSent", 100, AggregationType.SimpleSum);
            aggregated.AddAggregatedLong("bytesSent", 250, AggregationType.SimpleSum);
            aggregated.AddAggregatedDouble("latency", 10.0, AggregationType.SimpleAverage);
            aggregated.AddAggregatedDouble("latency", 20.0, AggregationType.SimpleAverage);
            cyneDex.Record(aggregated, callback);

            var invalid = new MetricEvent("example1", "exmp/2/00000000");
            invalid.AddLong("_reserved", 1);
            cyneDex.Record(invalid, callback);

            // The remote configuration blocks this group once it has been fetched.
            var blocked = new MetricEvent("blocked1", "exmp/2/00000000");
            blocked.AddLong("items", 1);
            cyneDex.Record(blocked, callback);

            // The remote configuration is fetched in the background from the start, and shutting
            // down stops that fetch: wait a moment, so that it is saved for the next run.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            // The wait above comes before this call because the comment there says shutting down
            // stops the background fetch.
            cyneDex.ShutdownWithUpload();
        }

        private class PrintingCallback : IMetricRecordCallback
        {
            public void OnError(MetricRecordStatus status, MetricEvent metricEvent)
            {
                // Both ids are printed so that the failing event can be told apart from the
                // others.
                Console.WriteLine($"Not recorded ({status}): metricGroupId {metricEvent.MetricGroupId}, schemaId {metricEvent.SchemaId}");
            }
        }

        /// <summary>
        /// The providers below give fixed answers: one token, never a child profile, and usage
        /// collection always enabled.
        /// </summary>
        private class OAuthProvider : IOAuthProvider
        {
            public string GetAccessToken()
            {
                return "example-token";
            }
        }

        private class ChildProfileVerifier : IChildProfileVerifier
        {
            public bool IsChildProfile()
            {
                return false;
            }
        }

        private class UserControlVerifier : IUserControlVerifier
        {
            public bool IsUsageCollectionEnabled()
            {
                return true;
            }
        }
    }
}
