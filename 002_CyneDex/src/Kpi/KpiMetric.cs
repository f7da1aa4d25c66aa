namespace CyneDex.Kpi
{
    /// <summary>
    /// This enum class provides a list of kpi metric for KpiReporter class.
    /// </summary>
    public enum KpiMetric
    {
        // MetricEvent Error Kpi Metric
        KeyValuePairFailedValidation,
        /// <summary>
        /// KPI metric members have implicit ordinal values, so new members should be appended at
        /// the end of the list rather than inserted.
        /// </summary>
        KeyValuePairCountExceededMax,
        KeySizeExceededMax,
        ValueSizeExceededMax,
        MetricEventSizeExceededMax,
        MetricEventHasNoKeyValuePair,

        // MetricEvent Handling Kpi Metric
        ApiValidation,
        Sample,
        Throttle,
        BufferQueue,
        RemoteException,
        Ipc,
        Denylist,
        ChildProfile,
        UserControl,

        // Storage Kpi Metric
        RecordOnDisk,
        /// <summary>
        /// The storage drops counted here have Batch-prefixed counterparts below, so individual
        /// records and whole batches are counted separately.
        /// </summary>
        DiskExceededMax,
        NumberOfFilesExceededMax,
        TtlExceededMax,

        // Upload Kpi Metric
        UploadClientError,
        UploadServerError,
        UploadConnectionError,
        UploadUnexpectedError,

        // Batch Kpi Metric
        BatchCreated,
        BatchIoExceptionDropped,
        BatchDiskExceededMax,
        BatchNumberOfFilesExceededMax,
        BatchTtlDropped,
        BatchUploaded,
        BatchUploadSuccessful,
        BatchUploadRetriable,
        BatchUploadNonRetriable,
    }
}
