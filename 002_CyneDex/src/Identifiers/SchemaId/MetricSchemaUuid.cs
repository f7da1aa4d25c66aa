namespace CyneDex.Identifiers.SchemaId
{
    using System;
    using System.Text.RegularExpressions;

    using global::CyneDex.Utils;
    
    /// <summary>
    /// Represents a reference to a Metric defined in a MetricGroup by a MetricSchema.
    /// </summary>
    internal class MetricSchemaUuid
    {
        /// <summary>
        /// Exactly 8 lowercase letters or digits. Uppercase is rejected.
        /// </summary>
        private static readonly Regex PatternMetricGroupId = new Regex("^[0-9a-z]{8}$");
        /// <summary>
        /// Four lowercase alphanumerics, a decimal version of one or more digits, and 8 lowercase
        /// hex digits, separated by slashes, e.g. "ab12/2/0a12c000".
        /// </summary>
        private static readonly Regex PatternSchemaId = new Regex("^[0-9a-z]{4}/\\d+/[0-9a-f]{8}$");

        private static readonly string MetricCompositeIdDelimiter = "|";

        /// <summary>
        /// Gets ID of a MetricGroup where the metric schema is defined.
        /// </summary>
        public string MetricGroupId { get; }


        /// <summary>
        /// Gets ID of a Schema to be used to define this Metric.
        /// </summary>
        public SchemaId SchemaId { get; }

        /// <summary>
        /// Constructs MetricSchemaUuid.
        /// </summary>
        /// <param name="metricGroupId">
        /// ID of a MetricGroup where the metric schema is defined.
        /// This is 8-characters [a-z0-9] alpha-numeric string.
        /// </param>
        /// <param name="schemaId">
        /// This is schema ID and 19-character string of [0-9a-z]{4}/\\d+/[0-9a-f]{8} format.
        /// </param>
        public MetricSchemaUuid(string metricGroupId, string schemaId)
        {
            // Both checks run before any assignment, so a failed check leaves no partly built
            // object. Null is handed to RequireNonNull inside the validators before the pattern is
            // tried.
            if (!ValidateMetricGroupId(metricGroupId))
            {
                throw new ArgumentException("Invalid argument for metricGroupId, validation failed.");
            }

            if (!ValidateSchemaId(schemaId))
            {
                throw new ArgumentException("Invalid argument for schemaId, validation failed.");
            }

            MetricGroupId = metricGroupId;
            // A matching pattern is not enough here. SchemaId throws NotSupportedException for any
            // format version other than 2.
            SchemaId = new SchemaId(schemaId);
        }

        /// <summary>
        /// Validates MetricGroupId.
        /// </summary>
        /// <param name="metricGroupId">8-character string of [a-z0-9]  format.</param>
        /// <returns>true if metricGroupId is in [a-z0-9] alpha-numeric string.</returns>
        public static bool ValidateMetricGroupId(string metricGroupId)
        {
            Validation.RequireNonNull(metricGroupId, "metricGroupId cannot be null.");

            return PatternMetricGroupId.IsMatch(metricGroupId);
        }

        /// <summary>
        /// Validates SchemaId format.
        /// </summary>
        /// <param name="schemaId">
        /// This is schema ID and 19-character string of [0-9a-z]{4}/\\d+/[0-9a-f]{8} format.
        /// </param>
        /// <returns>true if schemaId string follows the format described in [0-9a-z]{4}/\d+/[0-9a-f]{8} regex</returns>
        public static bool ValidateSchemaId(string schemaId)
        {
            Validation.RequireNonNull(schemaId, "schemaId cannot be null.");

            return PatternSchemaId.IsMatch(schemaId);
        }

        /// <summary>
        /// Converts given MetricGroupId and Luid to concatenated metric composite id
        /// </summary>
        /// <param name="mgid"> MetricGroupdId</param>
        /// <param name="luid"> Luid</param>
        /// <returns>metric composite id</returns>
        public static string GetMetricCompositeId(string mgid, string luid)
        {
            // e.g. "abcd1234" and "ab12" give "abcd1234|ab12". Neither part is checked against the
            // patterns.
            return mgid + MetricCompositeIdDelimiter + luid;
        }

        protected bool Equals(MetricSchemaUuid other)
        {
            // SchemaId equality compares luid, version and the rendered control-bit string.
            return MetricGroupId == other.MetricGroupId && Equals(SchemaId, other.SchemaId);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((MetricSchemaUuid) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The 397 factor spreads the group hash before the XOR. Unchecked lets the
                // multiply wrap instead of throwing in checked builds.
                return ((MetricGroupId != null ? MetricGroupId.GetHashCode() : 0) * 397) ^
                       (SchemaId != null ? SchemaId.GetHashCode() : 0);
            }
        }

        public override string ToString()
        {
            // e.g. "abcd1234/ab12/2/0a12c000". The schema part is re-rendered from parsed
            // attributes, so bits outside the defined fields are not kept and the text can differ
            // from the constructor input.
            return $"{MetricGroupId}/{SchemaId}";
        }
    }
}
