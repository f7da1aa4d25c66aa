/*
 * Forwards record, flush and shutdown calls to the service manager until the first shutdown. A
 * single long flag marks shutdown and is changed only through Interlocked. Once the flag is set,
 * record and flush calls return silently, and later shutdown calls do nothing. This means the
 * manager is shut down at most once.
 */
using System.Threading;
using CyneDex.Api;
using CyneDex.Api.Callback;
using Serilog;

namespace CyneDex {
    class CyneDex : ICyneDex
    {
        /// <summary>
        /// This is a static, process-wide logger. CyneDexBuilder.WithLogger replaces it for every
        /// instance.
        /// </summary>
        internal static ILogger Log { get; set; } = Serilog.Log.Logger;

        /// <summary>
        /// This value of the flag means shut down, while the default zero means running.
        /// </summary>
        private const long IsShutdown = 1;

        private readonly IMinervaServiceManager _minervaServiceManager;
        private long _isShutdown;

        public CyneDex(IMinervaServiceManager minervaServiceManager)
        {
            _minervaServiceManager = minervaServiceManager;
        }

        public void Record(MetricEvent metricEvent)
        {
            // An event recorded after shutdown is dropped without logging and without reaching any
            // callback.
            if (Interlocked.Read(ref _isShutdown) == IsShutdown)
            {
                return;
            }

            _minervaServiceManager.Record(metricEvent);
        }

        public void Record(MetricEvent metricEvent, IMetricRecordCallback callback)
        {
            if (Interlocked.Read(ref _isShutdown) == IsShutdown)
            {
                return;
            }

            _minervaServiceManager.Record(metricEvent, callback);
        }

        public void Shutdown()
        {
            // Exchange sets the flag and returns its old value in one atomic step, so when two
            // threads race, only the first reaches the manager.
            if (Interlocked.Exchange(ref _isShutdown, IsShutdown) == IsShutdown)
            {
                return;
            }

            _minervaServiceManager.Shutdown();
        }

        public void ShutdownWithUpload(CancellationToken cancellationToken = default(CancellationToken))
        {
            // This shares the flag with Shutdown, so after either method has run, a call to the
            // other returns at once.
            if (Interlocked.Exchange(ref _isShutdown, IsShutdown) == IsShutdown)
            {
                return;
            }

            _minervaServiceManager.ShutdownWithUpload(cancellationToken);
        }

        public void Flush()
        {
            if (Interlocked.Read(ref _isShutdown) == IsShutdown)
            {
                return;
            }

            _minervaServiceManager.Flush();
        }
    }
}
