/*
 * Holds four upper-case result codes as string constants: schema not found, metric denied,
 * validation failure and server error.
 */
namespace CyneDex.Transport {
    public static class MetricEventResponseResult
    {
        public const string SchemaNotFound = "SCHEMA_NOT_FOUND";
        public const string MetricDenied = "METRIC_DENIED";
        public const string ValidationFailure = "VALIDATION_FAILURE";
        public const string ServerError = "SERVER_ERROR";
    }
}
