using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyneDex.Aggregation;
using CyneDex.Utils;

namespace CyneDex.Metric
{
    /// <summary>
    /// Long counterpart of AggregatedDouble with the same non-empty, equal-length rule, so IsEmpty
    /// is always false for a constructed instance.
    /// </summary>
    internal class AggregatedLong
    {
        public List<long> Values { get; }

        public List<long> Counts { get; }

        public AggregatedLong(List<long> values, List<long> counts)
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
        /// Same "&lt;name&gt;:v1,v2;&lt;name&gt;:c1,c2" format as ToString; the name prefixes are
        /// ignored and parse failures throw.
        /// </summary>
        public static AggregatedLong ParseAggregatedLong(string stringAggregatedLong)
        {
            var listSplitByColon = stringAggregatedLong.Split(';');
            var values = listSplitByColon[0].Split(':').Skip(1).First().Split(',').Select(long.Parse).ToList();
            var counts = listSplitByColon[1].Split(':').Skip(1).First().Split(',').Select(long.Parse).ToList();

            return new AggregatedLong(values, counts);
        }

        /// <summary>
        /// Estimated serialized size; e.g. 3 values and 3 counts give 48 + 5 + both name lengths +
        /// 8.
        /// </summary>
        public int GetSizeInBytes()
        {
            // One long is 8 bytes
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
