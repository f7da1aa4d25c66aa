// Part of the Ion stand-in (see IonType.cs).
using System;

namespace Amazon.IonDotnet
{
    /// <summary>
    /// An instant with its local offset, precise to the second or to a number of fraction digits.
    /// </summary>
    public struct Timestamp : IEquatable<Timestamp>
    {
        /// <summary>
        /// How much of the time a timestamp states.
        /// </summary>
        public enum Precision
        {
            MILLISECOND
        }

        /// <summary>
        /// Keeps every sub-second digit of the value, up to the seven that a DateTimeOffset holds.
        /// </summary>
        public Timestamp(DateTimeOffset dateTimeOffset)
        {
            Value = dateTimeOffset;
            var fraction = dateTimeOffset.Ticks % TimeSpan.TicksPerSecond;
            var digits = 7;
            while (digits > 0 && fraction % 10 == 0 && fraction != 0)
            {
                fraction /= 10;
                digits--;
            }

            FractionDigits = fraction == 0 ? 0 : digits;
        }

        /// <summary>
        /// A timestamp in local time, stated to the given precision: frac is the fraction of the
        /// second (0.678 for 678 ms), and MILLISECOND writes it as three digits.
        /// </summary>
        public Timestamp(int year, int month, int day, int hour, int minute, int second, int offsetMinutes,
            decimal frac, Precision precision)
        {
            Value = new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.FromMinutes(offsetMinutes))
                .AddTicks((long)(frac * TimeSpan.TicksPerSecond));
            FractionDigits = precision == Precision.MILLISECOND ? 3 : 0;
        }

        internal Timestamp(DateTimeOffset value, int fractionDigits)
        {
            Value = value;
            FractionDigits = fractionDigits;
        }

        internal DateTimeOffset Value { get; }

        internal int FractionDigits { get; }

        public bool Equals(Timestamp other)
        {
            return Value.UtcTicks == other.Value.UtcTicks && Value.Offset == other.Value.Offset &&
                   FractionDigits == other.FractionDigits;
        }

        public override bool Equals(object obj)
        {
            return obj is Timestamp other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Value.UtcTicks, Value.Offset, FractionDigits);
        }
    }
}
