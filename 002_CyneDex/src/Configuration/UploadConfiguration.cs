using CyneDex.Api;
using CyneDex.Serializer;

namespace CyneDex.Configuration
{
    /// <summary>
    /// Metrics upload configuration holding data upload parameters.
    /// </summary>
    internal class UploadConfiguration
    {
        /// <summary>
        /// Creates the configuration. Invalid inputs are logged
        /// and leave the values unset.
        /// </summary>
        /// <param name="urlEndpoint">Metrics upload url endpoint.</param>
        /// <param name="ionFormat">Upload ion format.</param>
        /// <param name="connectTimeoutMillis">Connect Timeout in millis.</param>
        /// <param name="readTimeoutMillis">Read Timeout in millis.</param>
        /// <param name="wakeLockTimeoutMillis">Wake Lock Timeout Millis.</param>
        /// <param name="kpiRegion">Upload KPI target region.</param>
        public UploadConfiguration(
            string urlEndpoint,
            string ionFormat,
            int connectTimeoutMillis,
            int readTimeoutMillis,
            long wakeLockTimeoutMillis,
            string kpiRegion)
        {
            // If any input is invalid, every property is left unset: the strings are null and the
            // numbers are 0.
            if (!IsValidInput(
                urlEndpoint,
                ionFormat,
                connectTimeoutMillis,
                readTimeoutMillis,
                wakeLockTimeoutMillis,
                kpiRegion))
            {
                return;
            }

            UrlEndpoint = urlEndpoint;
            IonFormat = ionFormat;
            ConnectTimeoutMillis = connectTimeoutMillis;
            ReadTimeoutMillis = readTimeoutMillis;
            WakeLockTimeoutMillis = wakeLockTimeoutMillis;
            KpiRegion = kpiRegion;
        }

        // Check whether the inputs are valid.
        private bool IsValidInput(
            string urlEndpoint,
            string ionFormat,
            long connectTimeoutMillis,
            long readTimeoutMillis,
            long wakeLockTimeoutMillis,
            string kpiRegion)
        {
            // Only null and empty strings are rejected. The URL format and the region name are not
            // checked.
            if (urlEndpoint == null || urlEndpoint.Length == 0)
            {
                CyneDex.Log.Error("Invalid urlEndpoint: " + urlEndpoint + ".");
                return false;
            }

            if (ionFormat == null || ionFormat.Length == 0)
            {
                CyneDex.Log.Error("Invalid ionFormat: " + ionFormat + ".");
                return false;
            }

            if (connectTimeoutMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid connectTimeoutMillis: {connectTimeoutMillis}.");
                return false;
            }

            if (readTimeoutMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid readTimeoutMillis: {readTimeoutMillis}.");
                return false;
            }

            if (wakeLockTimeoutMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid wakeLockTimeoutMillis: {wakeLockTimeoutMillis}.");
                return false;
            }

            if (kpiRegion == null || kpiRegion.Length == 0)
            {
                CyneDex.Log.Error("Invalid kpiRegion: " + kpiRegion + ".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Url endpoint used to upload metrics.
        /// </summary>
        public string UrlEndpoint { get; private set; }

        /// <summary>
        /// Ion format to use for uploading metrics. The ion format is either 'application/x-amzn-ion' for ion binary
        /// format or 'text/x-amzn-ion' for ion textual format. The default type is ion binary format.
        /// </summary>
        public string IonFormat { get; private set; }

        /// <summary>
        /// The connect timeout in milliseconds used to connect to the upload url endpoint.
        /// </summary>
        public int ConnectTimeoutMillis { get; private set; }

        /// <summary>
        /// The read timeout in milliseconds used to connect to the upload url endpoint.
        /// </summary>
        public int ReadTimeoutMillis { get; private set; }

        /// <summary>
        /// Wake lock timeout in millis to use while uploading metrics.
        /// </summary>
        public long WakeLockTimeoutMillis { get; private set; }

        /// <summary>
        /// KPI target region name.
        /// </summary>
        public string KpiRegion { get; private set; }

        /// <summary>
        /// Creates MetricBatchSerializer instance based on the ion configuration.
        /// </summary>
        /// <returns> MetricBatchSerializer instance.</returns>
        public IMetricBatchSerializer CreateMetricBatchSerializer()
        {
            // The match is exact, ordinal and case-sensitive. Any other value falls back to the
            // binary serializer. IonFormat must not be null, which it is when validation failed.
            if (IonFormat.Equals("text/x-amzn-ion"))
            {
                return new MetricBatchTextSerializer();
            }

            return new MetricBatchBinarySerializer();
        }
    }
}
