using CyneDex.Metric;

namespace CyneDex.Aggregation
{
    /// <summary>
    /// An interface used to aggregate multiple values into one key.
    /// 
    /// A key value pair of doubles aggregated. The goal of this interface is to allow
    /// a large number of input values to be aggregated down into a smaller number of output
    /// values in order to speed up parsing and save space. This means that the reporting concerns
    /// can be simplified. It also allows for reporting mechanisms which need to report a ratio
    /// to ensure that the ratio of the counts is correctly weighted. 
    /// 
    /// An example use-case is data usage. Data usage can be reported once per burst of traffic
    /// rather than reporting once per TCP packet which is an order of magnitude more data
    /// to report.This is generally applicable any time counters are being reported.
    /// 
    /// Another example usecase is when you want to report a ratio. One possible reporting
    /// mechanism for this might be to covert result A to 1 and result B to 0 then average the
    /// results at the end. This would mean that if 99% of the results were A and 1% were B the
    /// average result would be .99 and .01
    /// </summary>
    interface IAggregatedDoubleKeyValPair
    {
        /// <summary>
        /// Adds a value to the IAggregatedDoubleKeyValPair.
        /// Throws: an exception when value can not be added to destination
        /// </summary>
        /// <param name="value">value to be added</param>
        void AddValue(double value);

        /// <summary>
        /// Retrieve the Aggregated Double. This returns a null if this
        /// is the default.In order to maintain consistent semantics both
        /// arrays can be appended to eachother, even when they belong to different
        /// events.
        /// </summary>
        /// <returns>AggregatedDouble</returns>
        AggregatedDouble GetAggregatedValue();
    }
}
