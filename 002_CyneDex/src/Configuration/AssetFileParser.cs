/*
 * Loads the metrics configuration as JSON, keeps only the section for the domain chosen by the
 * static DebugMode flag, and copies that section's nested objects and their scalar limits into
 * read-only properties. The constructor parses the built-in default string through
 * ParseMetricsConfigurationFromString, which calls GetDomainMetricsConfiguration, and hands the
 * result to SetFallbackConfiguration. The file and string parsers return the selected domain
 * object, or null after logging. DebugMode is shared by every instance and read at parse time, so
 * it has to be set before construction for the defaults to come from the debug domain.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyneDex.Api;

namespace CyneDex.Configuration
{
    internal class AssetFileParser
    {
        #region Fields

        /// <summary>
        /// Shared by all instances. False, the default, selects the production domain and true
        /// selects the debug one, at whatever moment a parse runs.
        /// </summary>
        public static bool DebugMode;

        #endregion
        #region Constructors

        /// <summary>
        /// Fills the properties at construction, so a new instance has values before any file is
        /// read. If the default string fails to parse, the null result makes
        /// SetFallbackConfiguration throw internally and log, and the properties stay at their type
        /// defaults.
        /// </summary>
        public AssetFileParser()
        {
            // set default values from default configuration string
            JObject defaultMetricsConfigJson = ParseMetricsConfigurationFromString(DefaultMetricsConfiguration.DefaultConfiguration);
            SetFallbackConfiguration(defaultMetricsConfigJson);
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// These are the section objects of the selected domain. Each group of scalar properties
        /// below is read from one of them.
        /// </summary>
        internal JObject ValidationObject { get; private set; }

        internal JObject ThrottleObject { get; private set; }

        internal JObject ThrottleHardLimitsObject { get; private set; }

        internal JObject SamplingObject { get; private set; }

        internal JObject DenyListObject { get; private set; }

        internal JObject StorageObject { get; private set; }

        internal JObject UploadObject { get; private set; }

        /// <summary>
        /// The block-list entries, kept as a raw JSON array.
        /// </summary>
        internal JArray BlockList { get; private set; }



        /// <summary>
        /// Read as int from ValidationObject.
        /// </summary>
        internal int MaxKeyValuePairCount { get; private set; }

        internal int MaxMetricEventSizeBytes { get; private set; }

        internal int MaxKeySizeBytes { get; private set; }

        internal int MaxValueSizeBytes { get; private set; }



        /// <summary>
        /// Read from ThrottleObject. The hard-limit values below come from a separate section with
        /// their own keys.
        /// </summary>
        internal int ThrottleSwitch { get; private set; }

        internal int MaxThrottleCredit { get; private set; }

        internal int DefaultThrottleCreditHour { get; private set; }



        internal int ThrottleSwitchHardLimit { get; private set; }

        internal int MaxThrottleCreditHardLimit { get; private set; }

        internal int DefaultThrottleCreditHourHardLimit { get; private set; }



        internal int DefaultSamplingRate { get; private set; }



        /// <summary>
        /// Read from the deny-list section together with BitsSize. DenyListConfiguration accepts
        /// the bits only when their length equals that size.
        /// </summary>
        internal string DenyListBits { get; private set; }

        internal int BitsSize { get; private set; }



        /// <summary>
        /// Every storage value is read from StorageObject as a long.
        /// </summary>
        internal long MaxBatchOpenTimeMillis { get; private set; }

        internal long CheckBatchOpenTimeMillis { get; private set; }

        internal long MaxBatchEntries { get; private set; }

        internal long MaxBatchSizeBytes { get; private set; }

        internal long MaxStorageSpaceBytes { get; private set; }

        internal long MaxNumberOfBatchFiles { get; private set; }

        internal long ExpiryTimeMillis { get; private set; }

        internal long PurgePeriodMillis { get; private set; }

        internal long TransmissionPeriodMillis { get; private set; }


        
        /// <summary>
        /// Read from UploadObject. String values use the token's ToString, the two timeouts are int
        /// and the wake-lock timeout is long.
        /// </summary>
        internal string UrlEndpoint { get; private set; }

        internal string IonFormat { get; private set; }

        internal int ConnectTimeoutMillis { get; private set; }

        internal int ReadTimeoutMillis { get; private set; }

        internal long WakeLockTimeoutMillis { get; private set; }
        internal string KpiRegion { get; private set; }

        #endregion


        #region Methods
        /// <summary>
        /// The sections must be assigned first, because every scalar read goes through them. A
        /// missing key gives a null token, and the member call on it throws. The single catch logs
        /// that, so properties set before the failure keep their new values and the rest stay
        /// unchanged.
        /// </summary>
        private void SetFallbackConfiguration(JObject jsonObject) {
            try {
                ValidationObject = jsonObject[MetricsConfigurationConstants.ValidationConfiguration].ToObject<JObject>();
                ThrottleObject = jsonObject[MetricsConfigurationConstants.ThrottleConfiguration].ToObject<JObject>();
                ThrottleHardLimitsObject = jsonObject[MetricsConfigurationConstants.ThrottleConfigurationHardLimits].ToObject<JObject>();
                SamplingObject = jsonObject[MetricsConfigurationConstants.SamplingConfiguration].ToObject<JObject>();
                DenyListObject = jsonObject[MetricsConfigurationConstants.DenylistConfiguration].ToObject<JObject>();
                StorageObject = jsonObject[MetricsConfigurationConstants.StorageConfiguration].ToObject<JObject>();
                UploadObject = jsonObject[MetricsConfigurationConstants.UploadConfiguration].ToObject<JObject>();
                BlockList = jsonObject[MetricsConfigurationConstants.BlockListConfiguration].ToObject<JArray>();
                MaxKeyValuePairCount = ValidationObject[MetricsConfigurationConstants.MaxKeyValuePairCount].Value<int>();
                MaxMetricEventSizeBytes = ValidationObject[MetricsConfigurationConstants.MaxMetricEventSizeBytes].Value<int>();
                MaxKeySizeBytes = ValidationObject[MetricsConfigurationConstants.MaxKeySizeBytes].Value<int>();
                MaxValueSizeBytes = ValidationObject[MetricsConfigurationConstants.MaxValueSizeBytes].Value<int>();
                ThrottleSwitch = ThrottleObject[MetricsConfigurationConstants.ThrottleSwitch].Value<int>();
                MaxThrottleCredit = ThrottleObject[MetricsConfigurationConstants.MaxThrottleCredit].Value<int>();
                DefaultThrottleCreditHour = ThrottleObject[MetricsConfigurationConstants.DefaultThrottleCreditHour].Value<int>();
                ThrottleSwitchHardLimit = ThrottleHardLimitsObject[MetricsConfigurationConstants.ThrottleSwitchHardLimit].Value<int>();
                MaxThrottleCreditHardLimit = ThrottleHardLimitsObject[MetricsConfigurationConstants.MaxThrottleCreditHardLimit].Value<int>();
                DefaultThrottleCreditHourHardLimit = ThrottleHardLimitsObject[MetricsConfigurationConstants.DefaultThrottleCreditHourHardLimit].Value<int>();
                DefaultSamplingRate = SamplingObject[MetricsConfigurationConstants.DefaultSamplingRate].Value<int>();
                DenyListBits = DenyListObject[MetricsConfigurationConstants.DenyListBits].ToString();
                BitsSize = DenyListObject[MetricsConfigurationConstants.BitsSize].Value<int>();
                MaxBatchOpenTimeMillis = StorageObject[MetricsConfigurationConstants.MaxBatchOpenTimeMillis].Value<long>();
                CheckBatchOpenTimeMillis = StorageObject[MetricsConfigurationConstants.CheckBatchOpenTimeMillis].Value<long>();
                MaxBatchEntries = StorageObject[MetricsConfigurationConstants.MaxBatchEntries].Value<long>();
                MaxBatchSizeBytes = StorageObject[MetricsConfigurationConstants.MaxBatchSizeBytes].Value<long>();
                MaxStorageSpaceBytes = StorageObject[MetricsConfigurationConstants.MaxStorageSpaceBytes].Value<long>();
                MaxNumberOfBatchFiles = StorageObject[MetricsConfigurationConstants.MaxNumberOfBatchFiles].Value<long>();
                ExpiryTimeMillis = StorageObject[MetricsConfigurationConstants.ExpiryTimeMillis].Value<long>();
                PurgePeriodMillis = StorageObject[MetricsConfigurationConstants.PurgePeriodMillis].Value<long>();
                TransmissionPeriodMillis = StorageObject[MetricsConfigurationConstants.TransmissionPeriodMillis].Value<long>();
                UrlEndpoint = UploadObject[MetricsConfigurationConstants.UrlEndpoint].ToString();
                IonFormat = UploadObject[MetricsConfigurationConstants.IonFormat].ToString();
                ConnectTimeoutMillis = UploadObject[MetricsConfigurationConstants.ConnectTimeoutMillis].Value<int>();
                ReadTimeoutMillis = UploadObject[MetricsConfigurationConstants.ReadTimeoutMillis].Value<int>();
                WakeLockTimeoutMillis = UploadObject[MetricsConfigurationConstants.WakeLockTimeoutMillis].Value<long>();
                KpiRegion = UploadObject[MetricsConfigurationConstants.KpiRegion].ToString();
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "Unable to set fallback default config value from Asset file... ");
            }
            return;
        }
        
        /// <summary>
        /// Reads a whole document from disk and returns only the domain section chosen by
        /// DebugMode. A missing or unreadable file is logged and gives null; FileNotFoundException
        /// derives from IOException. Malformed JSON and a document without the domain key also give
        /// null.
        /// </summary>
        internal JObject ParseMetricsConfigurationFromFile(string fileName)
        {
            try
            {
                using (StreamReader reader = File.OpenText(fileName))
                {
                    using (JsonTextReader jsonReader = new JsonTextReader(reader))
                    {
                        // The cast requires the root to be an object. A root array raises
                        // InvalidCastException, which neither catch handles.
                        var metricsConfigurationJson = (JObject) JToken.ReadFrom(jsonReader);
                        return GetDomainMetricsConfiguration(metricsConfigurationJson);
                    }
                }
            }
            catch (IOException e)
            {
                CyneDex.Log.Error(e, "An error occurred when reading metrics configuration file: " +
                                                fileName);
            }
            catch (JsonException e)
            {
                CyneDex.Log.Error(e, "An error occurred when parsing metrics configuration to Json object.");
            }

            return null;
        }

        /// <summary>
        /// Does the same as the file variant, but for text in memory. The constructor uses it with
        /// the built-in default, and parse errors are logged and return null instead of throwing.
        /// </summary>
        internal JObject ParseMetricsConfigurationFromString(string jsonString)
        {
            try
            {
                var metricsConfigurationJson = JObject.Parse(jsonString);
                return GetDomainMetricsConfiguration(metricsConfigurationJson);
            }
            catch (JsonException e)
            {
                CyneDex.Log.Error(e, "An error occurred when parsing metrics configuration to Json object.");
            }

            return null;
        }

        /// <summary>
        /// Returns the nested object under the debug or the production key. Because of the
        /// null-conditional, an absent key returns null instead of throwing, which callers cannot
        /// tell apart from a parse failure.
        /// </summary>
        internal JObject GetDomainMetricsConfiguration(JObject metricsConfigurationJson)
        {
            if (IsDebugModeEnabled())
            {
                CyneDex.Log.Information("Debug mode is turned on, and using Devo configuration.");
                return metricsConfigurationJson[MetricsConfigurationConstants.DevoDomain]?.ToObject<JObject>();
            }
            else
            {
                CyneDex.Log.Information("Debug mode is turned off, and using Prod configuration.");
                return metricsConfigurationJson[MetricsConfigurationConstants.ProdDomain]?.ToObject<JObject>();
            }
        }

        /// <summary>
        /// Reads the static flag at call time, so a change takes effect on the next parse.
        /// </summary>
        private bool IsDebugModeEnabled()
        {
            return DebugMode;
        }
        #endregion
    }
}
