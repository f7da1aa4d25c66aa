/*
 * Wraps plain .NET values and the aggregated long and double types in TypedValue subclasses. Each
 * gives an Ion form, a string form, an emptiness test and a byte size estimate.
 * IonMetricEventBuilder takes IonValue and GetSizeInBytes from these when it assembles its struct.
 * The scalar types build a fresh Ion value on every IonValue read; the two aggregated types build
 * their struct once and reuse it.
 */
using System;
using System.Globalization;
using System.Linq;
using Amazon.IonDotnet;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using CyneDex.Aggregation;
using CyneDex.Utils;

namespace CyneDex.Metric
{
    /// <summary>
    /// The factory methods return the TypedValue&lt;T&gt; base type, so callers do not depend on
    /// the concrete subclass.
    /// </summary>
    internal static class TypedValues
    {
        /// <summary>
        /// Creates a TypedValue instance wrapping a boolean value
        /// </summary>
        /// <param name="value">The .Net boolean</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<bool> MakeBoolean(bool value)
        {
            return new BooleanTypedValue(value);
        }

        /// <summary>
        /// Creates a TypedValue instance wrapping the given long
        /// </summary>
        /// <param name="value">The .Net long</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<long> MakeLong(long value)
        {
            return new LongTypedValue(value);
        }

        /// <summary>
        /// Creates a TypedValue instance wrapping the given double
        /// </summary>
        /// <param name="value">The .Net double</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<double> MakeDouble(double value)
        {
            return new DoubleTypedValue(value);
        }

        /// <summary>
        /// Creates a TypedValue instance wrapping the given timestamp
        /// </summary>
        /// <param name="timestamp">The .Net datetime</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<DateTimeOffset> MakeTimestamp(DateTimeOffset timestamp)
        {
            return new TimestampTypedValue(timestamp);
        }

        /// <summary>
        /// Creates a TypedValue instance wrapping the given aggregated long
        /// </summary>
        /// <param name="value">The .Net AggregatedLong</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<AggregatedLong> MakeAggregatedLong(AggregatedLong value)
        {
            return new AggregatedLongTypedValue(value);
        }

        /// <summary>
        /// Creates a TypedValue instance wrapping the given aggregated double
        /// </summary>
        /// <param name="value">The .Net AggregatedDouble</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<AggregatedDouble> MakeAggregatedDouble(AggregatedDouble value)
        {
            return new AggregatedDoubleTypedValue(value);
        }

        /// <summary>
        /// Creates a TypedValue instance wrapping the given value
        /// </summary>
        /// <param name="value">The .Net string</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<string> MakeSymbol(string value)
        {
            return new SymbolTypedValue(value);
        }

        /// <summary>
        /// Creates a TypedValue instance wrapping the given string
        /// </summary>
        /// <param name="value">The .Net string</param>
        /// <returns> A TypedValue instance </returns>
        public static TypedValue<string> MakeString(string value)
        {
            return new StringTypedValue(value);
        }
    }

    /// <summary>
    /// Base for the wrappers: it stores the value once, reports typeof(T) as Type, and exposes the
    /// value boxed as an object through ITypedValue.
    /// </summary>
    internal abstract class TypedValue<T> : ITypedValue
    {
        protected readonly T Value;

        public Type Type => typeof(T);
        object ITypedValue.Value => Value;

        public abstract IIonValue IonValue { get; }
        public abstract bool IsEmpty();
        public abstract int GetSizeInBytes();
        public abstract string ValueAsString { get; }
        /// <summary>
        /// One factory shared by every subclass for making Ion values.
        /// </summary>
        protected static readonly ValueFactory ValueFactory = new ValueFactory();

        protected TypedValue(T value)
        {
            Value = value;
        }
    }

    internal class BooleanTypedValue : TypedValue<bool>
    {
        public BooleanTypedValue(bool value) : base(value)
        {
        }

        public override string ValueAsString => Value ? "true" : "false";

        public override IIonValue IonValue => ValueFactory.NewBool(Value);

        public override bool IsEmpty()
        {
            return false;
        }

        public override int GetSizeInBytes()
        {
            // sizeof(bool) is 1.
            return sizeof(bool);
        }
    }

    internal class LongTypedValue : TypedValue<long>
    {
        public LongTypedValue(long value) : base(value)
        {
        }

        public override string ValueAsString => Value.ToString(CultureInfo.InvariantCulture);

        public override IIonValue IonValue => ValueFactory.NewInt(Value);

        public override bool IsEmpty()
        {
            return false;
        }

        public override int GetSizeInBytes()
        {
            // Counted as 8 bytes, whatever the magnitude of the value.
            return sizeof(long);
        }
    }

    internal class DoubleTypedValue : TypedValue<double>
    {
        public DoubleTypedValue(double value) : base(value)
        {
        }

        public override string ValueAsString => Value.ToString(CultureInfo.InvariantCulture);

        public override IIonValue IonValue => ValueFactory.NewFloat(Value);

        public override bool IsEmpty()
        {
            return false;
        }

        public override int GetSizeInBytes()
        {
            // Counted as a fixed 8 bytes, the size of a double.
            return sizeof(double);
        }
    }

    internal class TimestampTypedValue : TypedValue<DateTimeOffset>
    {
        public TimestampTypedValue(DateTimeOffset value) : base(value)
        {
        }

        /// <summary>
        /// Epoch milliseconds and the offset in milliseconds, joined by an underscore; one second
        /// past the epoch at +01:00 reads "1000_3600000".
        /// </summary>
        public override string ValueAsString => $"{Value.ToUnixTimeMilliseconds()}_{Value.Offset.TotalMilliseconds}";

        public override IIonValue IonValue => ValueFactory.NewTimestamp(new Timestamp(Value));

        public override bool IsEmpty()
        {
            return false;
        }

        public override int GetSizeInBytes()
        {
            // Counted as 8 bytes, the size of the long epoch value, not the size of a
            // DateTimeOffset.
            return sizeof(long);
        }
    }


    internal class StringTypedValue : TypedValue<string>
    {
        public StringTypedValue(string value) : base(value)
        {
            // Null is checked at construction; an empty string is allowed, and IsEmpty reports it.
            Validation.RequireNonNull(Value, "value cannot be null");
        }


        public override string ValueAsString => Value;

        public override IIonValue IonValue => ValueFactory.NewString(Value);

        public override bool IsEmpty()
        {
            return Value.Length == 0;
        }

        public override int GetSizeInBytes()
        {
            // Counts UTF-16 characters, not encoded bytes, so "abc" is 3.
            return Value.Length;
        }
    }

    /// <summary>
    /// Shares the null check, string form, emptiness and size of a string; only the Ion type
    /// differs, being a symbol instead of a string.
    /// </summary>
    internal class SymbolTypedValue : StringTypedValue
    {
        public SymbolTypedValue(string value) : base(value)
        {
        }

        public override IIonValue IonValue => ValueFactory.NewSymbol(Value);
    }

    internal class AggregatedLongTypedValue : TypedValue<AggregatedLong>
    {
        /// <summary>
        /// Built on the first read of IonValue and reused after that; if the aggregate changes
        /// afterwards, the cached struct does not follow.
        /// </summary>
        private readonly Lazy<IIonValue> AggregatedIonValue;

        public AggregatedLongTypedValue(AggregatedLong value) : base(value)
        {
            AggregatedIonValue = new Lazy<IIonValue>(CreateIonValue);
        }

        /// <summary>
        /// The string form is the aggregate's own ToString.
        /// </summary>
        public override string ValueAsString => Value.ToString();

        /// <summary>
        /// Builds a struct with parallel values and counts lists. Zip pairs them by position and
        /// stops at the shorter one, so values [5, 7] with counts [2, 1] stay as they are, and any
        /// extra unpaired entry is dropped.
        /// </summary>
        private IIonValue CreateIonValue()
        {
            var structValue = ValueFactory.NewEmptyStruct();
            var values = ValueFactory.NewEmptyList();
            var counts = ValueFactory.NewEmptyList();
            structValue.SetField(AggregationConstants.Values, values);
            structValue.SetField(AggregationConstants.Counts, counts);

            foreach (var (value, count) in Value.Values.Zip(Value.Counts, (value, count) => (value, count)))
            {
                values.Add(ValueFactory.NewInt(value));
                counts.Add(ValueFactory.NewInt(count));
            }

            return structValue;
        }

        public override IIonValue IonValue => AggregatedIonValue.Value;

        public override bool IsEmpty()
        {
            // Never reported as empty, even when the aggregate has no entries.
            return false;
        }

        public override int GetSizeInBytes()
        {
            // The size comes from the aggregate itself.
            return Value.GetSizeInBytes();
        }
    }

    internal class AggregatedDoubleTypedValue : TypedValue<AggregatedDouble>
    {
        private readonly Lazy<IIonValue> AggregatedIonValue;

        public AggregatedDoubleTypedValue(AggregatedDouble value) : base(value)
        {
            AggregatedIonValue = new Lazy<IIonValue>(CreateIonValue);
        }

        public override string ValueAsString => Value.ToString();

        /// <summary>
        /// Uses the same layout as the long version, but both lists hold Ion floats, including the
        /// counts.
        /// </summary>
        private IIonValue CreateIonValue()
        {
            var structValue = ValueFactory.NewEmptyStruct();
            var values = ValueFactory.NewEmptyList();
            var counts = ValueFactory.NewEmptyList();
            structValue.SetField(AggregationConstants.Values, values);
            structValue.SetField(AggregationConstants.Counts, counts);

            foreach (var (value, count) in Value.Values.Zip(Value.Counts, (value, count) => (value, count)))
            {
                values.Add(ValueFactory.NewFloat(value));
                counts.Add(ValueFactory.NewFloat(count));
            }

            return structValue;
        }

        public override IIonValue IonValue => AggregatedIonValue.Value;

        public override bool IsEmpty()
        {
            return false;
        }

        public override int GetSizeInBytes()
        {
            return Value.GetSizeInBytes();
        }
    }
}
