/*
 * Supplies the current time as Unix epoch milliseconds and the local UTC offset in minutes, both
 * statically and through ITimeHelper, and builds Ion timestamps at millisecond precision from a
 * DateTimeOffset.
 */
using System;
using Amazon.IonDotnet;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using CyneDex.Api;

namespace CyneDex.Utils
{
    public class TimeHelper : ITimeHelper
    {
        /// <summary>
        /// Created once in the static constructor and shared by every MakeTimestampWithPrecision
        /// call.
        /// </summary>
        private static readonly ValueFactory ValueFactory;

        static TimeHelper()
        {
            ValueFactory = new ValueFactory();
        }

        public static long GetCurrentEpoch()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        int ITimeHelper.GetLocalOffsetInMinutes()
        {
            return GetLocalOffsetInMinutes();
        }

        long ITimeHelper.GetCurrentEpoch()
        {
            return GetCurrentEpoch();
        }

        private static int GetLocalOffsetInMinutes()
        {
            // The offset is taken for the current instant, so it follows daylight saving; e.g.
            // UTC+05:30 gives 330.
            return (int) TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now).TotalMinutes;
        }

        /// <summary>
        /// Milliseconds become a decimal fraction of the second, e.g. 250 ms gives 0.25.
        /// </summary>
        internal static IIonValue MakeTimestampWithPrecision(DateTimeOffset dateTimeOffset)
        {
            // The fraction of the second is kept to the millisecond, the stated precision.
            return ValueFactory.NewTimestamp(new Timestamp(dateTimeOffset.Year, dateTimeOffset.Month,
                dateTimeOffset.Day, dateTimeOffset.Hour, dateTimeOffset.Minute, dateTimeOffset.Second,
                (int) dateTimeOffset.Offset.TotalMinutes, dateTimeOffset.Millisecond / 1000m,
                Timestamp.Precision.MILLISECOND));
        }
    }
}
