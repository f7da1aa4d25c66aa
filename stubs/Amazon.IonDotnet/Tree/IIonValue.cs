// Part of the Ion stand-in (see IonType.cs).
using System;
using System.Collections.Generic;

namespace Amazon.IonDotnet.Tree
{
    /// <summary>
    /// One Ion value of a tree.
    /// </summary>
    public interface IIonValue
    {
        IonType Type();

        /// <summary>
        /// The name this value has in the struct that holds it.
        /// </summary>
        SymbolToken FieldNameSymbol { get; }

        /// <summary>
        /// Deep equality: the same type and value; struct fields match by name in any order, list
        /// elements one by one.
        /// </summary>
        bool IsEquivalentTo(IIonValue other);

        void WriteTo(IIonWriter writer);

        /// <summary>
        /// Sets a field of a struct, in place of a field of the same name.
        /// </summary>
        void SetField(string fieldName, IIonValue value);
    }

    public interface IIonContainer : IIonValue, IEnumerable<IIonValue>
    {
        void Add(IIonValue child);
    }

    public interface IIonStruct : IIonContainer
    {
        IIonValue GetField(string fieldName);

        bool ContainsField(string fieldName);
    }

    public interface IIonText : IIonValue
    {
        string StringValue { get; }
    }

    public interface IIonSymbol : IIonText
    {
    }

    public interface IIonString : IIonText
    {
    }

    public interface IIonTimestamp : IIonValue
    {
    }

    public interface IIonInt : IIonValue
    {
        long LongValue { get; }
    }

    /// <summary>
    /// Walks the values of a stream one at a time; a container that is not stepped into is skipped
    /// by the next MoveNext.
    /// </summary>
    public interface IIonReader : IDisposable
    {
        /// <summary>
        /// Moves to the next value and gives its type, or None at the end of the current container.
        /// </summary>
        IonType MoveNext();

        void StepIn();

        void StepOut();

        IonType CurrentType { get; }

        string CurrentFieldName { get; }

        string SymbolValue();

        string StringValue();

        bool BoolValue();

        long IntValue();

        double DoubleValue();

        Timestamp TimestampValue();

        decimal DecimalValue();
    }
}
