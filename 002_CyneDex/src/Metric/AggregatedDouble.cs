using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyneDex.Aggregation;
using CyneDex.Utils;

namespace CyneDex.Metric
{
    /// <summary>
    /// Parallel lists of values and their counts; the constructor requires both non-empty and of
    /// equal length, so IsEmpty is always false for a constructed instance.
    /// </summary>
    internal class AggregatedDouble
    {
        public List<double> Values { get; }

        public List<double> Counts { get; }

        public AggregatedDouble(List<double> values, List<double> counts)
        {
            Validation.RequireNonNull(values, "Values array cannot be null");
            Validation.RequireNonNull(counts, "Counts array cannot be null");

            if (values.Count == 0 || counts.Count == 0)
            {
                throw new ArgumentException("Values and counts cannot be empty");
            }
            if (values.Count != counts.Count)
            {
                throw new ArgumentException("Values and counts must be the same length");
            }

            Values = values;
            Counts = counts;
        }

        public bool IsEmpty()
        {
            return Values.Count == 0;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append(AggregationConstants.Values);
            sb.Append(":");
            StringBuilderUtils.AppendAllWithSeparator(sb, ",", Values);
            sb.Append(";");
            sb.Append(AggregationConstants.Counts);
            sb.Append(":");
            StringBuilderUtils.AppendAllWithSeparator(sb, ",", Counts);

            return sb.ToString();
        }

        /// <summary>
        /// Expects the ToString form: "&lt;values-name&gt;:v1,v2;&lt;counts-name&gt;:c1,c2"; the
        /// names before each colon are not checked, and a missing part throws.
        /// </summary>
        public static AggregatedDouble ParseAggregatedDouble(string stringAggregatedDouble)
        {
            var listSplitByColon = stringAggregatedDouble.Split(';');
            var values = listSplitByColon[0].Split(':').Skip(1).First().Split(',').Select(double.Parse).ToList();
            var counts = listSplitByColon[1].Split(':').Skip(1).First().Split(',').Select(double.Parse).ToList();

            return new AggregatedDouble(values, counts);
        }

        /// <summary>
        /// An estimate of the serialized size, not an exact one; e.g. 2 values and 2 counts give 32
        /// + 3 + both name lengths + 8.
        /// </summary>
        public int GetSizeInBytes()
        {
            // One double is 8 bytes
            var valuesCountSizeInBytes = Values.Count * 8;
            var countsCountSizeInBytes = Counts.Count * 8;

            // By default a decimal count is two bytes ".0" so we account for 2 bytes per value by default
            var defaultBytesAdded = (Values.Count - 1) + (Counts.Count - 1) + 1;

            // Since we use constants for s-values and s-counts, account for that constant length plus
            // 1 byte for the ":", 1 byte for the ";", and one byte for the parens [] (ion list), and 2 bytes for { } (ion struct)
            var constantAddedBytes = AggregationConstants.Values.Length + 1 + AggregationConstants.Counts.Length + 1 + 4 + 2;

            return valuesCountSizeInBytes + countsCountSizeInBytes + defaultBytesAdded + constantAddedBytes;
        }
    }
}
