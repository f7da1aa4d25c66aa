using CyneDex.Api;

namespace CyneDex.Configuration
{
    /// <summary>
    /// Metrics storage configuration holding batch properties.
    /// </summary>
    internal class StorageConfiguration
    {
        /// <summary>
        /// Creates the configuration. Invalid inputs are logged
        /// and leave the values unset.
        /// </summary>
        /// <param name="maxBatchOpenTimeMillis">Max batch open time.</param>
        /// <param name="checkBatchOpenTimeMillis">Check batch open time.</param>
        /// <param name="maxBatchEntries">Max batch entries.</param>
        /// <param name="maxBatchSizeBytes">Max batch size.</param>
        /// <param name="maxStorageSpaceBytes">Max storage space.</param>
        /// <param name="maxNumberOfBatchFiles">Max number of batch files.</param>
        /// <param name="expiryTimeMillis">Expiry time for batches.</param>
        /// <param name="purgePeriodMillis">Purge Batches Period.</param>
        /// <param name="transmissionPeriodMillis">Transmission Period for retrying failed metrics.</param>
        public StorageConfiguration(
            long maxBatchOpenTimeMillis,
            long checkBatchOpenTimeMillis,
            long maxBatchEntries,
            long maxBatchSizeBytes,
            long maxStorageSpaceBytes,
            long maxNumberOfBatchFiles,
            long expiryTimeMillis,
            long purgePeriodMillis,
            long transmissionPeriodMillis)
        {
            // If any input is invalid, every property stays 0, not only the invalid one. Callers
            // must handle zero values.
            if (!IsValidInput(
                maxBatchOpenTimeMillis,
                checkBatchOpenTimeMillis,
                maxBatchEntries,
                maxBatchSizeBytes,
                maxStorageSpaceBytes,
                maxNumberOfBatchFiles,
                expiryTimeMillis,
                purgePeriodMillis,
                transmissionPeriodMillis))
            {
                return;
            }

            MaxBatchOpenTimeMillis = maxBatchOpenTimeMillis;
            CheckBatchOpenTimeMillis = checkBatchOpenTimeMillis;
            MaxBatchEntries = maxBatchEntries;
            MaxBatchSizeBytes = maxBatchSizeBytes;
            MaxStorageSpaceBytes = maxStorageSpaceBytes;
            MaxNumberOfBatchFiles = maxNumberOfBatchFiles;
            ExpiryTimeMillis = expiryTimeMillis;
            PurgePeriodMillis = purgePeriodMillis;
            TransmissionPeriodMillis = transmissionPeriodMillis;
        }

        // Check whether the inputs are valid.
        private bool IsValidInput(
            long maxBatchOpenTimeMillis,
            long checkBatchOpenTimeMillis,
            long maxBatchEntries,
            long maxBatchSizeBytes,
            long maxStorageSpaceBytes,
            long maxNumberOfBatchFiles,
            long expiryTimeMillis,
            long purgePeriodMillis,
            long transmissionPeriodMillis)
        {
            // Each check returns at the first failure, so only the first invalid field is logged.
            if (maxBatchOpenTimeMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid maxBatchOpenTimeMillis: {maxBatchOpenTimeMillis}.");
                return false;
            }

            if (checkBatchOpenTimeMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid checkBatchOpenTimeMillis: {checkBatchOpenTimeMillis}.");
                return false;
            }

            if (maxBatchEntries <= 0)
            {
                CyneDex.Log.Error($"Invalid maxBatchEntries: {maxBatchEntries}.");
                return false;
            }

            if (maxBatchSizeBytes <= 0)
            {
                CyneDex.Log.Error($"Invalid maxBatchSizeBytes: {maxBatchSizeBytes}.");
                return false;
            }

            if (maxStorageSpaceBytes <= 0)
            {
                CyneDex.Log.Error($"Invalid maxStorageSpaceBytes: {maxStorageSpaceBytes}.");
                return false;
            }

            if (maxNumberOfBatchFiles <= 0)
            {
                CyneDex.Log.Error($"Invalid maxNumberOfBatchFiles: {maxNumberOfBatchFiles}.");
                return false;
            }

            if (expiryTimeMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid expiryTimeMillis: {expiryTimeMillis}.");
                return false;
            }

            if (purgePeriodMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid purgePeriodMillis: {purgePeriodMillis}.");
                return false;
            }

            if (transmissionPeriodMillis <= 0)
            {
                CyneDex.Log.Error($"Invalid transmissionPeriodMillis: {transmissionPeriodMillis}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Max Batch Opened Time in Millis to wait before finalising a batch even though it may not be full.
        /// </summary>
        public long MaxBatchOpenTimeMillis { get; private set; }

        /// <summary>
        /// Timer frequency on how often to finalize the batch if its open time has passed.
        /// </summary>
        public long CheckBatchOpenTimeMillis { get; private set; }

        /// <summary>
        /// Maximum number of entries to store in a single batch.
        /// </summary>
        public long MaxBatchEntries { get; private set; }

        /// <summary>
        /// Maximum size in Byte(default unit) to store in a single batch file.
        /// </summary>
        public long MaxBatchSizeBytes { get; private set; }

        /// <summary>
        /// Maximum storage space in Byte(default unit) the metrics system can use on the device.
        /// This is the space for all the files of type batch and it does not account for storage space reserved for config file.
        /// </summary>
        public long MaxStorageSpaceBytes { get; private set; }

        /// <summary>
        /// Maximum number of batch files the metrics system can store on the device.
        /// </summary>
        public long MaxNumberOfBatchFiles { get; private set; }

        /// <summary>
        /// Files that are older than this threshold will be deleted when the storage size exceeds the max storage space config value.
        /// Value is in milliseconds.
        /// </summary>
        public long ExpiryTimeMillis { get; private set; }

        /// <summary>
        /// File storage will be checked for files in which the time has passed the expiryTimeMillis to check whether they need to be deleted.
        /// Value is in milliseconds.
        /// </summary>
        public long PurgePeriodMillis { get; private set; }

        /// <summary>
        /// Period for retrying failed batches after the sending of a batch fails.
        /// Value is in milliseconds.
        /// </summary>
        public long TransmissionPeriodMillis { get; private set; }
    }
}
