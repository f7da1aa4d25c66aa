namespace CyneDex.Configuration {
    /// <summary>
    /// This class provide constants for class relative to Metrics Configurations.
    /// </summary>
    internal static class MetricsConfigurationConstants
    {
        //########################################
        //##      RESERVED AREA DO NOT TOUCH2   ##
        //########################################
        #region This region is reserved for Configuration constants.

        public const string DevoDomain = "devo";
        /// <summary>
        /// The domain names are matched as literal strings, so their spelling and case are part of
        /// the configuration contract.
        /// </summary>
        public const string ProdDomain = "prod";
        public const string CustomConfigurationFileName = "customConfiguration";

        /// <summary>
        /// @see MetricsValidationConfiguration
        /// </summary>
        public const string ValidationConfiguration = "ValidationConfiguration";
        /// <summary>
        /// Keys below sit inside the ValidationConfiguration section; each names a limit that a
        /// metric event or key-value pair is checked against.
        /// </summary>
        public const string MaxKeyValuePairCount = "MaxKeyValuePairCount";
        public const string MaxMetricEventSizeBytes = "MaxMetricEventSizeBytes";
        public const string MaxKeySizeBytes = "MaxKeySizeBytes";
        public const string MaxValueSizeBytes = "MaxValueSizeBytes";

        /// <summary>
        /// Tunable throttle settings; the matching HardLimits section follows so that a remote
        /// value can be bounded by a fixed ceiling.
        /// </summary>
        public const string ThrottleConfiguration = "ThrottleConfiguration";
        
        public const string ThrottleSwitch = "ThrottleSwitch";
        public const string MaxThrottleCredit = "MaxThrottleCredit";
        public const string DefaultThrottleCreditHour = "DefaultThrottleCreditHour";

        /// <summary>
        /// Ceiling values for the throttle settings above, kept as separate keys so the tunable and
        /// fixed values never share a name.
        /// </summary>
        public const string ThrottleConfigurationHardLimits = "ThrottleConfigurationHardLimits";
        public const string ThrottleSwitchHardLimit = "ThrottleSwitchHardLimit";
        public const string MaxThrottleCreditHardLimit = "MaxThrottleCreditHardLimit";
        public const string DefaultThrottleCreditHourHardLimit = "DefaultThrottleCreditHourHardLimit";

        /// <summary>
        /// @see MetricsSamplingConfiguration
        /// </summary>
        public const string SamplingConfiguration = "SamplingConfiguration";

        public const string DefaultSamplingRate = "DefaultSamplingRate";

        /// <summary>
        /// @see MetricsDenylistConfiguration
        /// </summary>
        public const string DenylistConfiguration = "DenyListConfiguration";

        /// <summary>
        /// Denylist bits and their size are read together, so both keys must be present for the
        /// denylist to be usable.
        /// </summary>
        public const string DenyListBits = "DenyListBits";
        public const string BitsSize = "BitsSize";

        /// <summary>
        /// @see MetricsStorageConfiguration
        /// </summary>
        public const string StorageConfiguration = "StorageConfiguration";

        /// <summary>
        /// Storage keys ending in Millis hold durations in milliseconds, and those ending in Bytes
        /// hold sizes in bytes.
        /// </summary>
        public const string MaxBatchOpenTimeMillis = "MaxBatchOpenTimeMillis";
        public const string CheckBatchOpenTimeMillis = "CheckBatchOpenTimeMillis";
        public const string MaxBatchEntries = "MaxBatchEntries";
        public const string MaxBatchSizeBytes = "MaxBatchSizeBytes";
        public const string MaxStorageSpaceBytes = "MaxStorageSpaceBytes";
        public const string MaxNumberOfBatchFiles = "MaxNumberOfBatchFiles";
        public const string ExpiryTimeMillis = "ExpiryTimeMillis";
        public const string PurgePeriodMillis = "PurgePeriodMillis";
        public const string TransmissionPeriodMillis = "TransmissionPeriodMillis";

        /// <summary>
        /// @see MetricsUploadConfiguration
        /// </summary>
        public const string UploadConfiguration = "UploadConfiguration";

        /// <summary>
        /// Upload keys; the timeout keys hold milliseconds.
        /// </summary>
        public const string UrlEndpoint = "UrlEndpoint";
        public const string IonFormat = "IonFormat";
        public const string ConnectTimeoutMillis = "ConnectTimeoutMillis";
        public const string ReadTimeoutMillis = "ReadTimeoutMillis";
        public const string WakeLockTimeoutMillis = "WakeLockTimeoutMillis";
        /// <summary>
        /// The value is "KPIRegion" in upper case, unlike the constant name; lookups use the value.
        /// </summary>
        public const string KpiRegion = "KPIRegion";
        /// <summary>
        /// The blocklist keys use different strings from their constant names ("MetricsBlocklist",
        /// "metricGroupId", "schemaId"), and these strings are the keys that are read.
        /// </summary>
        public const string BlockListConfiguration = "MetricsBlocklist";
        public const string BlockListGroup = "metricGroupId";
        public const string BlockListSchema = "schemaId";

        #endregion This region is reserved for Configuration constants.
        //########################################
        //##    END RESERVED AREA DO NOT TOUCH  ##
        //########################################
    }

    /// <summary>
    /// This enum class provides a list of configurations that are allowed to be modified remotely. Changes to any
    /// configuration not on this list may trigger a test failure when this use case is automatically validated by a
    /// continuous integration pipeline or by a developer.
    /// </summary>
    public enum RemoteConfigurationConstant
    {
        /// <summary>
        /// Member names here differ from the key strings for size limits, for example MaxKeySize
        /// versus "MaxKeySizeBytes", so the two must not be treated as interchangeable.
        /// </summary>
        ThrottleSwitch,
        MaxThrottleCredit,
        DefaultThrottleCreditHour,
        DefaultSamplingRate,
        MaxKeyValuePairCount,
        MaxKeySize,
        MaxValueSize,
        MaxMetricEventSize,
    }

}
