using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneDex.Api;
using CyneDex.Infrastructure;
using Newtonsoft.Json.Linq;

namespace CyneDex.Configuration
{
    /// <summary>
    /// Holds the active settings for each area. Throttle, storage and upload settings from the
    /// local custom file take precedence over the defaults and the remote settings, through the
    /// properties at the bottom. Validation, sampling, deny list and block list come only from the
    /// default or remote settings.
    /// </summary>
    internal class MetricsConfigurationHelper : IMetricsConfigurationHelper
    {
        // Validation Configuration.
        private ValidationConfiguration _validationConfiguration;

        // Throttle Configuration.
        private ThrottleConfiguration _throttleConfiguration;

        // Throttle Hard Limits Configuration(Immutable, for reasonable guard rails when vending out from local customConfig).
        private ThrottleConfiguration _throttleHardLimitsConfiguration;

        // Sampling Configuration.
        private SamplingConfiguration _samplingConfiguration;

        // DenyList Configuration.
        private DenyListConfiguration _denyListConfiguration;

        // Storage Configuration.
        private StorageConfiguration _storageConfiguration;

        // Upload Configuration.
        private UploadConfiguration _uploadConfiguration;

        // Custom Upload Configuration.
        private UploadConfiguration _customUploadConfiguration;

        // Custom Storage Configuration.
        private StorageConfiguration _customStorageConfiguration;

        // Custom Throttle Configuration
        private ThrottleConfiguration _customThrottleConfiguration;

        // Block List Configuration
        private MetricsBlockListConfiguration _blockListConfiguration;

        // Asset file parser
        private readonly AssetFileParser _assetFileParser;

        /// <summary>
        /// Constructor: initializes metric configuration helper class.
        /// </summary>
        /// <param name="assetFileParser"></param>
        /// <param name="rootDirectory"></param>
        internal MetricsConfigurationHelper(AssetFileParser assetFileParser, IDirectoryInfo rootDirectory)
        {
            _assetFileParser = assetFileParser;
            // The built-in defaults are applied first, so every field holds a value before any
            // custom or remote settings arrive. Hard limits must also exist before the custom
            // throttle settings are clamped against them.
            var jsonObject = _assetFileParser.ParseMetricsConfigurationFromString(DefaultMetricsConfiguration.DefaultConfiguration);
            SetMetricsConfiguration(jsonObject);

            // Consider the customConfiguration file(if any) to vend out a best effort starterConfig, which would be used for initialization, until remote config is eventually fetched. Note this would not support BlockList config, as it's not in starterconfig's scope.
            CyneDex.Log.Information("set custom starter config from customConfiguration file");
            // The custom file is read only here, at construction. Later remote refreshes never
            // replace the custom storage or upload values, because the properties keep preferring
            // them.
            var customConfigurationPath = Path.Combine(rootDirectory.FullName, MetricsConfigurationConstants.CustomConfigurationFileName);
            if (File.Exists(customConfigurationPath))
            {
                var customStarterObject = _assetFileParser.ParseMetricsConfigurationFromFile(customConfigurationPath);
                // This must run after the defaults are set, because SetCustomThrottleConfiguration
                // passes _throttleHardLimitsConfiguration to the clamping constructor. If that
                // field were null there, the clamping constructor would dereference a null.
                SetCustomMetricsConfiguration(customStarterObject);
            }
        }

        /// <inheritdoc cref="IMetricsConfigurationHelper.SetMetricsConfiguration"/>
        public void SetMetricsConfiguration(JObject jsonObject)
        {
            // A null object leaves every current setting unchanged, so a failed parse keeps the
            // last good values.
            if (jsonObject == null)
            {
                return;  // Already logged by asset parser
            }
            // Each setter replaces its own field as it runs, so a reader can see the new
            // validation values alongside the old upload values until the call finishes.
            SetValidationConfiguration(jsonObject);
            SetThrottleConfiguration(jsonObject);
            // This setter re-clamps any existing custom throttle settings against the new hard
            // limits. It therefore has to stay after any step that changes
            // _customThrottleConfiguration.
            SetThrottleHardLimitsConfiguration(jsonObject);
            SetSamplingConfiguration(jsonObject);
            SetDenyListConfiguration(jsonObject);
            SetStorageConfiguration(jsonObject);
            SetUploadConfiguration(jsonObject);
            // Block list entries come only from this object. A missing "MetricsBlocklist" key
            // replaces the current list with an empty one.
            SetBlockListConfiguration(jsonObject);
        }

        /// <summary>
        /// Sets Custom Metrics Configuration.
        /// </summary>
        /// <param name="jsonObject"> Configuration.</param>
        internal void SetCustomMetricsConfiguration(JObject jsonObject)
        {
            // THIS METHOD IS NOT ATOMIC.
            // Unlike SetMetricsConfiguration, this method is not required to set ALL possible values.
            if (jsonObject == null)
            {
                // With a null object, any custom settings already applied stay as they are.
                return;
            }

            // Set storage configuration if present
            SetCustomStorageConfiguration(jsonObject);

            // Set upload configuration if present
            SetCustomUploadConfiguration(jsonObject);

            // Set throttle configuration
            SetCustomThrottleConfiguration(jsonObject);
        }

        /// <summary>
        /// Sets Validation Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetValidationConfiguration(JObject jsonObject)
        {
            // Parse the JSON configuration and create config objects.
            var validationObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.ValidationConfiguration, _assetFileParser.ValidationObject);
            // A missing field falls back to the parser's value, not to the current setting. A
            // partial remote object therefore resets the unlisted fields.
            var maxKeyValuePairCount = GetOrDefault<int>(validationObject, MetricsConfigurationConstants.MaxKeyValuePairCount, _assetFileParser.MaxKeyValuePairCount);
            var maxMetricEventSizeBytes = GetOrDefault<int>(validationObject, MetricsConfigurationConstants.MaxMetricEventSizeBytes, _assetFileParser.MaxMetricEventSizeBytes);
            var maxKeySizeBytes = GetOrDefault<int>(validationObject, MetricsConfigurationConstants.MaxKeySizeBytes, _assetFileParser.MaxKeySizeBytes);
            var maxValueSizeBytes = GetOrDefault<int>(validationObject, MetricsConfigurationConstants.MaxValueSizeBytes, _assetFileParser.MaxValueSizeBytes);
            _validationConfiguration = new ValidationConfiguration(
                maxKeyValuePairCount,
                maxMetricEventSizeBytes,
                maxKeySizeBytes,
                maxValueSizeBytes);
        }

        /// <summary>
        /// Sets Throttle Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetThrottleConfiguration(JObject jsonObject)
        {
            // Parse the JSON configuration and create config objects.
            var throttleObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.ThrottleConfiguration, _assetFileParser.ThrottleObject);
            var throttleSwitch = GetOrDefault<int>(throttleObject, MetricsConfigurationConstants.ThrottleSwitch, _assetFileParser.ThrottleSwitch);
            var maxThrottleCredit = GetOrDefault<int>(throttleObject, MetricsConfigurationConstants.MaxThrottleCredit, _assetFileParser.MaxThrottleCredit);
            var defaultThrottleCreditHour = GetOrDefault<int>(
                throttleObject,
                MetricsConfigurationConstants.DefaultThrottleCreditHour,
                _assetFileParser.DefaultThrottleCreditHour);
            _throttleConfiguration = new ThrottleConfiguration(throttleSwitch, maxThrottleCredit, defaultThrottleCreditHour);
        }

        /// <summary>
        /// Sets Throttle Hard Limits Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetThrottleHardLimitsConfiguration(JObject jsonObject)
        {
            // Parse the JSON configuration and create config objects.
            var throttleHardLimitsObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.ThrottleConfigurationHardLimits, _assetFileParser.ThrottleHardLimitsObject);
            var throttleSwitchHardLimit = GetOrDefault<int>(throttleHardLimitsObject, MetricsConfigurationConstants.ThrottleSwitchHardLimit, _assetFileParser.ThrottleSwitchHardLimit);
            var maxThrottleCreditHardLimit = GetOrDefault<int>(throttleHardLimitsObject, MetricsConfigurationConstants.MaxThrottleCreditHardLimit, _assetFileParser.MaxThrottleCreditHardLimit);
            var defaultThrottleCreditHourHardLimit = GetOrDefault<int>(
                throttleHardLimitsObject,
                MetricsConfigurationConstants.DefaultThrottleCreditHourHardLimit,
                _assetFileParser.DefaultThrottleCreditHourHardLimit);
            // The hard limits are built with the plain constructor, so they are validated but not
            // clamped. If they fail validation, every property stays 0.
            _throttleHardLimitsConfiguration = new ThrottleConfiguration(throttleSwitchHardLimit, maxThrottleCreditHardLimit, defaultThrottleCreditHourHardLimit);

            // Ensure that custom throttle config items respect the hard limits (even if they were set earlier via a starter config or premature remote config.)
            if (_customThrottleConfiguration != null)
            {
                // The existing custom values are rebuilt against the new limits. Because the
                // stored values are already clamped, a looser new limit cannot raise them back to
                // what the file first asked for.
                _customThrottleConfiguration = new ThrottleConfiguration(_customThrottleConfiguration.ThrottleSwitch, _customThrottleConfiguration.MaxThrottleCredit, _customThrottleConfiguration.DefaultThrottleCreditHour, _throttleHardLimitsConfiguration);
            }
        }

        /// <summary>
        /// Sets Sampling Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetSamplingConfiguration(JObject jsonObject)
        {
            // Parse the JSON configuration and create config objects.
            var samplingObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.SamplingConfiguration, _assetFileParser.SamplingObject);
            var defaultSamplingRate = GetOrDefault<int>(samplingObject, MetricsConfigurationConstants.DefaultSamplingRate, _assetFileParser.DefaultSamplingRate);
            _samplingConfiguration = new SamplingConfiguration(defaultSamplingRate);
        }

        /// <summary>
        /// Sets DenyList Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetDenyListConfiguration(JObject jsonObject)
        {
            // Parse the JSON configuration and create config objects.
            var denyListObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.DenylistConfiguration, _assetFileParser.DenyListObject);
            // The string and size are passed through unchanged; this method does not check them.
            var denyListBits = GetOrDefault<string>(denyListObject, MetricsConfigurationConstants.DenyListBits, _assetFileParser.DenyListBits);
            var bitsSize = GetOrDefault<int>(denyListObject, MetricsConfigurationConstants.BitsSize, _assetFileParser.BitsSize);
            _denyListConfiguration = new DenyListConfiguration(denyListBits, bitsSize);
        }

        /// <summary>
        /// Sets Storage Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetStorageConfiguration(JObject jsonObject)
        {
            // Parse the JSON configuration and create config objects.
            var storageObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.StorageConfiguration, _assetFileParser.StorageObject);
            var maxBatchOpenTimeMillis = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.MaxBatchOpenTimeMillis, _assetFileParser.MaxBatchOpenTimeMillis);
            var checkBatchOpenTimeMillis = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.CheckBatchOpenTimeMillis, _assetFileParser.CheckBatchOpenTimeMillis);
            var maxBatchEntries = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.MaxBatchEntries, _assetFileParser.MaxBatchEntries);
            var maxBatchSizeBytes = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.MaxBatchSizeBytes, _assetFileParser.MaxBatchSizeBytes);
            var maxStorageSpaceBytes = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.MaxStorageSpaceBytes, _assetFileParser.MaxStorageSpaceBytes);
            var maxNumberOfBatchFiles = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.MaxNumberOfBatchFiles, _assetFileParser.MaxNumberOfBatchFiles);
            var expiryTimeMillis = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.ExpiryTimeMillis, _assetFileParser.ExpiryTimeMillis);
            var purgePeriodMillis = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.PurgePeriodMillis, _assetFileParser.PurgePeriodMillis);
            var transmissionPeriodMillis = GetOrDefault<long>(storageObject, MetricsConfigurationConstants.TransmissionPeriodMillis, _assetFileParser.TransmissionPeriodMillis);
            _storageConfiguration = new StorageConfiguration(
                maxBatchOpenTimeMillis,
                checkBatchOpenTimeMillis,
                maxBatchEntries,
                maxBatchSizeBytes,
                maxStorageSpaceBytes,
                maxNumberOfBatchFiles,
                expiryTimeMillis,
                purgePeriodMillis,
                transmissionPeriodMillis);
        }

        /// <summary>
        /// Sets Upload Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetUploadConfiguration(JObject jsonObject)
        {
            // Parse the JSON configuration and create config objects.
            var uploadObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.UploadConfiguration, _assetFileParser.UploadObject);
            var urlEndpoint = GetOrDefault<string>(uploadObject, MetricsConfigurationConstants.UrlEndpoint, _assetFileParser.UrlEndpoint);
            var ionFormat = GetOrDefault<string>(uploadObject, MetricsConfigurationConstants.IonFormat, _assetFileParser.IonFormat);
            var connectTimeoutMillis = GetOrDefault<int>(uploadObject, MetricsConfigurationConstants.ConnectTimeoutMillis, _assetFileParser.ConnectTimeoutMillis);
            var readTimeoutMillis = GetOrDefault<int>(uploadObject, MetricsConfigurationConstants.ReadTimeoutMillis, _assetFileParser.ReadTimeoutMillis);
            var wakeLockTimeoutMillis = GetOrDefault<long>(uploadObject, MetricsConfigurationConstants.WakeLockTimeoutMillis, _assetFileParser.WakeLockTimeoutMillis);
            var kpiRegion = GetOrDefault<string>(uploadObject, MetricsConfigurationConstants.KpiRegion, _assetFileParser.KpiRegion);
            _uploadConfiguration = new UploadConfiguration(urlEndpoint, ionFormat, connectTimeoutMillis, readTimeoutMillis, wakeLockTimeoutMillis, kpiRegion);
        }

        /// <summary>
        /// Sets Custom Storage Config.
        /// </summary>
        /// <param name="jsonObject"> Starter Config.</param>
        private void SetCustomStorageConfiguration(JObject jsonObject)
        {
            // A file without this key leaves any earlier custom storage settings unchanged.
            if (jsonObject == null || !jsonObject.ContainsKey(MetricsConfigurationConstants.StorageConfiguration))
            {
                return;
            }

            // Original storage configuration will be used if any field is missing.
            var customStorageObject = jsonObject[MetricsConfigurationConstants.StorageConfiguration].Value<JObject>();
            var maxBatchOpenTimeMillis = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.MaxBatchOpenTimeMillis, _assetFileParser.MaxBatchOpenTimeMillis);
            var checkBatchOpenTimeMillis = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.CheckBatchOpenTimeMillis, _assetFileParser.CheckBatchOpenTimeMillis);
            var maxBatchEntries = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.MaxBatchEntries, _assetFileParser.MaxBatchEntries);
            var maxBatchSizeBytes = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.MaxBatchSizeBytes, _assetFileParser.MaxBatchSizeBytes);
            var maxStorageSpaceBytes = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.MaxStorageSpaceBytes, _assetFileParser.MaxStorageSpaceBytes);
            var maxNumberOfBatchFiles = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.MaxNumberOfBatchFiles, _assetFileParser.MaxNumberOfBatchFiles);
            var expiryTimeMillis = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.ExpiryTimeMillis, _assetFileParser.ExpiryTimeMillis);
            var purgePeriodMillis = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.PurgePeriodMillis, _assetFileParser.PurgePeriodMillis);
            var transmissionPeriodMillis = GetOrDefault<long>(customStorageObject, MetricsConfigurationConstants.TransmissionPeriodMillis, _assetFileParser.TransmissionPeriodMillis);
            // If any field is invalid, the object is still stored, with all values 0. Because it
            // is not null, it still overrides the remote storage settings.
            _customStorageConfiguration = new StorageConfiguration(
                maxBatchOpenTimeMillis,
                checkBatchOpenTimeMillis,
                maxBatchEntries,
                maxBatchSizeBytes,
                maxStorageSpaceBytes,
                maxNumberOfBatchFiles,
                expiryTimeMillis,
                purgePeriodMillis,
                transmissionPeriodMillis);
        }

        /// <summary>
        /// Sets Custom Upload Config.
        /// </summary>
        /// <param name="jsonObject"> Starter Config.</param>
        private void SetCustomUploadConfiguration(JObject jsonObject)
        {
            if (jsonObject == null || !jsonObject.ContainsKey(MetricsConfigurationConstants.UploadConfiguration))
            {
                return;
            }

            // Original upload configuration will be used if any field is missing.
            var customUploadObject = jsonObject[MetricsConfigurationConstants.UploadConfiguration].Value<JObject>();
            var urlEndpoint = GetOrDefault<string>(customUploadObject, MetricsConfigurationConstants.UrlEndpoint, _assetFileParser.UrlEndpoint);
            var ionFormat = GetOrDefault<string>(customUploadObject, MetricsConfigurationConstants.IonFormat, _assetFileParser.IonFormat);
            var connectTimeoutMillis = GetOrDefault<int>(customUploadObject, MetricsConfigurationConstants.ConnectTimeoutMillis, _assetFileParser.ConnectTimeoutMillis);
            var readTimeoutMillis = GetOrDefault<int>(customUploadObject, MetricsConfigurationConstants.ReadTimeoutMillis, _assetFileParser.ReadTimeoutMillis);
            var wakeLockTimeoutMillis = GetOrDefault<long>(customUploadObject, MetricsConfigurationConstants.WakeLockTimeoutMillis, _assetFileParser.WakeLockTimeoutMillis);
            var kpiRegion = GetOrDefault<string>(customUploadObject, MetricsConfigurationConstants.KpiRegion, _assetFileParser.KpiRegion);

            // As with storage, an invalid combination still stores an object whose strings are
            // null. It overrides the remote upload settings even so.
            _customUploadConfiguration = new UploadConfiguration(urlEndpoint, ionFormat, connectTimeoutMillis, readTimeoutMillis, wakeLockTimeoutMillis, kpiRegion);
        }

        /// <summary>
        /// Sets Custom Throttle Config.
        /// </summary>
        /// <param name="jsonObject"> Starter Config.</param>
        private void SetCustomThrottleConfiguration(JObject jsonObject)
        {
            // A file without this key leaves the throttle settings to the defaults and remote.
            if (jsonObject == null || !jsonObject.ContainsKey(MetricsConfigurationConstants.ThrottleConfiguration))
            {
                return;
            }

            var throttleObject = GetOrDefault<JObject>(jsonObject, MetricsConfigurationConstants.ThrottleConfiguration, _assetFileParser.ThrottleObject);
            var throttleSwitch = GetOrDefault<int>(throttleObject, MetricsConfigurationConstants.ThrottleSwitch, _assetFileParser.ThrottleSwitch);
            var maxThrottleCredit = GetOrDefault<int>(throttleObject, MetricsConfigurationConstants.MaxThrottleCredit, _assetFileParser.MaxThrottleCredit);
            var defaultThrottleCreditHour = GetOrDefault<int>(
                throttleObject,
                MetricsConfigurationConstants.DefaultThrottleCreditHour,
                _assetFileParser.DefaultThrottleCreditHour);

            // Each value is clamped against the current hard limits. For example,
            // MaxThrottleCredit 500 against a hard limit of 200 gives 200, and ThrottleSwitch 0
            // against a hard switch of 1 gives 1.
            _customThrottleConfiguration = new ThrottleConfiguration(throttleSwitch, maxThrottleCredit, defaultThrottleCreditHour, _throttleHardLimitsConfiguration);
        }

        #region MetricsBlockListConfiguration

        /// <summary>
        /// Sets Block List Configuration.
        /// </summary>
        /// <param name="jsonObject"> Asset file Configuration.</param>
        private void SetBlockListConfiguration(JObject jsonObject)
        {
            // The key casing "MetricsBlocklist" differs from the other section names; the file
            // must use exactly this spelling.
            var blockListJsonArray = GetOrDefault<JArray>(jsonObject, MetricsConfigurationConstants.BlockListConfiguration, new JArray());

            // Read all block items from file
            var blockItems = blockListJsonArray
                .Select(token => token.ToObject<BlockListItem>())
                .Where(item => !string.IsNullOrEmpty(item.GroupId))
                .ToList();

            _blockListConfiguration = new MetricsBlockListConfiguration(blockItems);
        }

        #endregion

        /// <summary>
        /// Convenience method, extracts author-defined values, or falls back to default values, if JSON fields not set.
        /// </summary>
        /// <param name="jObject">JSON object</param>
        /// <param name="key">Key to retrieve</param>
        /// <param name="def">Default value</param>
        /// <typeparam name="T">Type of JSON value, should be T</typeparam>
        /// <returns>A value of type T.</returns>
        private static T GetOrDefault<T>(JObject jObject, string key, T def)
        {
            // When the key is present, Value<T>() converts the token. A value that cannot convert,
            // such as text for an int, throws instead of falling back. A present null converts to
            // the type's default, such as 0 for an int, so it does not fall back either. jObject
            // must not be null.
            return jObject.TryGetValue(key, out var value) ? value.Value<T>() : def;
        }

        /// <inheritdoc cref="IMetricsConfigurationHelper.ValidationConfiguration"/>
        public ValidationConfiguration ValidationConfiguration => _validationConfiguration;

        /// <inheritdoc cref="IMetricsConfigurationHelper.ThrottleConfiguration"/>
        public ThrottleConfiguration ThrottleConfiguration => _customThrottleConfiguration ?? _throttleConfiguration;

        /// <inheritdoc cref="IMetricsConfigurationHelper.SamplingConfiguration"/>
        public SamplingConfiguration SamplingConfiguration => _samplingConfiguration;

        /// <inheritdoc cref="IMetricsConfigurationHelper.DenyListConfiguration"/>
        public DenyListConfiguration DenyListConfiguration => _denyListConfiguration;

        /// <inheritdoc cref="IMetricsConfigurationHelper.StorageConfiguration"/>
        public StorageConfiguration StorageConfiguration => _customStorageConfiguration ?? _storageConfiguration;

        /// <inheritdoc cref="IMetricsConfigurationHelper.UploadConfiguration"/>
        public UploadConfiguration UploadConfiguration => _customUploadConfiguration ?? _uploadConfiguration;

        /// <summary>
        /// Get the Block List configuration.
        /// </summary>
        /// <see cref="MetricsBlockListConfiguration" />
        public MetricsBlockListConfiguration BlockListConfiguration => _blockListConfiguration;
    }
}
