using System;
using System.Net.Http;
using CyneDex.Aggregation;
using CyneDex.Compliance;
using CyneDex.Configuration;
using CyneDex.Infrastructure;
using CyneDex.Kpi;
using CyneDex.Serializer;
using CyneDex.Storage;
using CyneDex.Throttle;
using CyneDex.Transport;
using CyneDex.Utils;
using System.Reactive.Concurrency;
using Newtonsoft.Json.Linq;
using Serilog;

namespace CyneDex.Api
{
    /// <summary>
    /// A builder for Minerva client, use ICyneDex to record Metric
    /// </summary>
    public class CyneDexBuilder
    {
        /// <summary>
        /// The region is checked in BuildChecker. Device-related settings live on DeviceUtil
        /// instead.
        /// </summary>
        private string _region;
        private bool _runInitialUpload;

        public CyneDexBuilder()
        {
            DeviceUtil = new CustomDeviceUtil();
            // The initial upload runs by default unless WithRunInitialUpload(false) is called.
            _runInitialUpload = true;
        }

        internal ICustomDeviceUtil DeviceUtil { get; }

        /// <summary>
        /// Define the region to upload the events, must be called before build
        /// </summary>
        /// <param name="region">The region value, cannot be empty</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithRegion(string region)
        {
            // This rejects bad input at call time. Build still re-checks in BuildChecker, in case
            // this setter was never called.
            Validation.RequireNonEmpty(region, nameof(region));
            _region = region;
            return this;
        }

        /// <summary>
        /// Define the device type, must be called before build
        /// </summary>
        /// <param name="deviceType">The device type value, cannot be empty</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithDeviceType(string deviceType)
        {
            Validation.RequireNonEmpty(deviceType, nameof(deviceType));
            DeviceUtil.DeviceType = deviceType;
            return this;
        }

        /// <summary>
        /// Define the directory to store files used in Minerva, must be called before build.
        /// If the directory does not exist, a new empty folder will be created for use.
        /// </summary>
        /// <param name="logFilesDirectory">The logFilesDirectory value, cannot be empty</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithLogFilesDirectory(string logFilesDirectory)
        {
            Validation.RequireNonEmpty(logFilesDirectory, nameof(logFilesDirectory));
            DeviceUtil.LogFilesDirectory = logFilesDirectory;
            return this;
        }

        /// <summary>
        /// Set the implementation of IOAuthProvider, must be called before build
        /// </summary>
        /// <param name="oAuthProvider">The oAuthProvider, cannot be null</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithOAuthProvider(IOAuthProvider oAuthProvider)
        {
            Validation.RequireNonNull(oAuthProvider, "parameter oAuthProvider cannot be null");
            DeviceUtil.OAuthProvider = oAuthProvider;
            return this;
        }

        /// <summary>
        /// Set the implementation of IChildProfileVerifier, must be called before build
        /// </summary>
        /// <param name="childProfileVerifier">The childProfileVerifier, cannot be null</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithChildProfileVerifier(IChildProfileVerifier childProfileVerifier)
        {
            Validation.RequireNonNull(childProfileVerifier, "parameter childProfileVerifier cannot be null");
            DeviceUtil.ChildProfileVerifier = childProfileVerifier;
            return this;
        }

        /// <summary>
        /// Set the implementation of IUserControlVerifier, must be called before build
        /// </summary>
        /// <param name="userControlVerifier">The userControlVerifier, cannot be null</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithUserControlVerifier(IUserControlVerifier userControlVerifier)
        {
            Validation.RequireNonNull(userControlVerifier, "parameter userControlVerifier cannot be null");
            DeviceUtil.UserControlVerifier = userControlVerifier;
            return this;
        }

        /// <summary>
        /// Set the implementation of INonAnonymousCustomerIdProvider
        /// </summary>
        /// <param name="nonAnonymousCustomerIdProvider">The nonAnonymousCustomerIdProvider, cannot be null</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithNonAnonymousCustomerIdProvider(INonAnonymousCustomerIdProvider nonAnonymousCustomerIdProvider)
        {
            Validation.RequireNonNull(nonAnonymousCustomerIdProvider, "parameter nonAnonymousCustomerIdProvider cannot be null");
            DeviceUtil.NonAnonymousCustomerIdProvider = nonAnonymousCustomerIdProvider;
            return this;
        }

        /// <summary>
        /// Set the non-anonymous device id
        /// </summary>
        /// <param name="deviceId">The deviceId, cannot be null</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithNonAnonymousDeviceId(string deviceId)
        {
            // Only null is rejected here, so an empty device id is accepted, unlike the NonEmpty
            // checks elsewhere.
            Validation.RequireNonNull(deviceId, "parameter deviceId cannot be null");
            DeviceUtil.NonAnonymousDeviceId = deviceId;
            return this;
        }

        /// <summary>
        /// Set the build type of the device
        /// </summary>
        /// <param name="buildType">The buildType, cannot be empty</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithBuildType(string buildType)
        {
            Validation.RequireNonEmpty(buildType, nameof(buildType));
            DeviceUtil.BuildType = buildType;
            return this;
        }
        
        /// <summary>
        /// Set the software version of the device
        /// </summary>
        /// <param name="softwareVersion">The softwareVersion, cannot be empty</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithSoftwareVersion(string softwareVersion)
        {
            Validation.RequireNonEmpty(softwareVersion, nameof(softwareVersion));
            DeviceUtil.SoftwareVersion = softwareVersion;
            return this;
        }

        /// <summary>
        /// Whether to run initial upload after initialization, for platform which terminates client on shutdown
        /// this maybe be desirable, default to true
        /// </summary>
        /// <param name="runInitialUpload">True to run initial upload, false otherwise</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithRunInitialUpload(bool runInitialUpload)
        {
            _runInitialUpload = runInitialUpload;
            return this;
        }

        /// <summary>
        /// Set the logger
        /// </summary>
        /// <param name="logger">The logger, cannot be null</param>
        /// <returns>CyneDexBuilder instance</returns>
        public CyneDexBuilder WithLogger(ILogger logger)
        {
            Validation.RequireNonNull(logger, "logger != null");
            // This sets the static logger, so it affects every CyneDex in the process, not only
            // the one being built.
            CyneDex.Log = logger;
            return this;
        }

        /// <summary>
        /// Build the ICyneDex instance for use
        /// </summary>
        /// <returns>ICyneDex instance for use</returns>
        public ICyneDex Build()
        {
            // This must come first, because the steps below use DeviceUtil.LogFilesDirectory and
            // other required values.
            BuildChecker();

            // Every store below is rooted here, so the directory must exist before anything uses
            // it.
            var loggingDirectory = CreateRootFolder(DeviceUtil.LogFilesDirectory);

            var localKeyValueStorage = new LocalKeyValueStorage(loggingDirectory.FullName);

            // Read before any configuration is parsed, since it picks the devo or prod section.
            AssetFileParser.DebugMode = IsDebugModeOn(loggingDirectory.FullName);

            var assetFileParser = new AssetFileParser();
            var metricsConfigurationHelper = new MetricsConfigurationHelper(assetFileParser, loggingDirectory);

            var timeHelper = new TimeHelper();

            // KPI objects
            var periodicKpiReporter = new PeriodicKpiReporter(timeHelper);
            var serviceKpiReporter = new ServiceKpiReporter(metricsConfigurationHelper);
            
            // The throttle switch is read once, from the configuration as loaded at build time.
            // Only the value 1 turns throttling on.
            var throttlingEnabled = metricsConfigurationHelper.ThrottleConfiguration.ThrottleSwitch == 1;
            var metricEventThrottler = new MetricEventThrottler(metricsConfigurationHelper);

            var predefinedKeyUtil = new PredefinedKeyUtil(localKeyValueStorage, DeviceUtil);

            // metric dependencies
            var kpiBatchCreator = new KpiBatchCreator(serviceKpiReporter, metricsConfigurationHelper, loggingDirectory, DeviceUtil);
            var storageManager = new StorageManager(metricsConfigurationHelper, serviceKpiReporter, loggingDirectory, Scheduler.Default);
            var batchCreatorManager = new BatchCreatorManager(metricsConfigurationHelper, storageManager, serviceKpiReporter);

            // transport dependencies
            var metricsTransporter = new MetricsTransporter(new HttpClientHandler(), metricsConfigurationHelper, DeviceUtil, serviceKpiReporter, new NetworkAvailability());
            // The serializer is chosen from the upload configuration available at build time.
            IMetricBatchSerializer metricBatchSerializer = metricsConfigurationHelper.UploadConfiguration.CreateMetricBatchSerializer();

            // The fixed seed of 1 makes the random sequence the same on every run.
            var metricsTransmissionManager = new MetricsTransmissionManager(metricsConfigurationHelper,
                serviceKpiReporter,
                storageManager,
                kpiBatchCreator,
                metricBatchSerializer,
                metricsTransporter,
                Scheduler.Default, 
                new System.Random(1),
                loggingDirectory.FullName);

            // Remote configuration is fetched on the thread pool scheduler. Storage and
            // transmission use Scheduler.Default.
            var remoteConfigurationManager = new RemoteConfigurationManager(loggingDirectory, new HttpClientHandler(), assetFileParser, metricsConfigurationHelper, ThreadPoolScheduler.Instance);

            return new CyneDex(new MinervaServiceManager(_region, _runInitialUpload, throttlingEnabled, timeHelper, DeviceUtil, periodicKpiReporter, serviceKpiReporter,
                kpiBatchCreator, storageManager, metricsTransmissionManager, batchCreatorManager,
                metricsConfigurationHelper, metricEventThrottler, predefinedKeyUtil, remoteConfigurationManager));
        }

        /// <summary>
        /// This checks only the settings marked required. The customer id provider, device id,
        /// build type and software version are optional.
        /// </summary>
        private void BuildChecker()
        {
            if (string.IsNullOrEmpty(_region))
            {
                throw new InvalidOperationException("WithRegion must be called with a valid region before build");
            }

            if (string.IsNullOrEmpty(DeviceUtil.DeviceType))
            {
                throw new InvalidOperationException("WithDeviceType must be called with a valid deviceType before build");
            }

            if (string.IsNullOrEmpty(DeviceUtil.LogFilesDirectory))
            {
                throw new InvalidOperationException("WithLogFilesDirectory must be called with a valid logFilesDirectory before build");
            }

            if (DeviceUtil.OAuthProvider == null)
            {
                throw new InvalidOperationException("WithOAuthProvider must be called before build");
            }

            if (DeviceUtil.ChildProfileVerifier == null)
            {
                throw new InvalidOperationException("WithChildProfileVerifier must be called before build");
            }
            
            if (DeviceUtil.UserControlVerifier == null)
            {
                throw new InvalidOperationException("WithUserControlVerifier must be called before build");
            }
        }

        /// <summary>
        /// Debug mode is on when the directory holds the JSON debug file with the debug mode value
        /// true; an unreadable file leaves it off.
        /// </summary>
        private static bool IsDebugModeOn(string logFilesDirectory)
        {
            var debugFile = System.IO.Path.Combine(logFilesDirectory, ConfigurationConstants.MinervaDebugFilename);
            try
            {
                return System.IO.File.Exists(debugFile) &&
                       (JObject.Parse(System.IO.File.ReadAllText(debugFile))[ConfigurationConstants.MinervaClientDebugMode]?.Value<bool>() ?? false);
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "The debug file could not be read; debug mode stays off.");
                return false;
            }
        }

        /// <summary>
        /// Create does nothing if the directory already exists. It throws if the path is invalid or
        /// cannot be created.
        /// </summary>
        private static DirectoryInfoWrapper CreateRootFolder(string logFilesDirectory)
        {
            var rootDir = new System.IO.DirectoryInfo(logFilesDirectory);
            if (!rootDir.Exists)
            {
                rootDir.Create();
            }
            return new DirectoryInfoWrapper(rootDir);
        }
    }
}
