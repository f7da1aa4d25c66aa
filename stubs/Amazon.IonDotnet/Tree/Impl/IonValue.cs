// Part of the Ion stand-in (see IonType.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Amazon.IonDotnet.Builders;

namespace Amazon.IonDotnet.Tree.Impl
{
    /// <summary>
    /// A value of the tree: its type and, for a scalar, its .NET value.
    /// </summary>
    internal class IonValue : IIonValue
    {
        internal IonValue(IonType type, object value)
        {
            IonType = type;
            Value = value;
        }

        internal IonType IonType { get; }

        internal object Value { get; }

        internal string FieldName { get; set; }

        public SymbolToken FieldNameSymbol => new SymbolToken(FieldName);

        public IonType Type()
        {
            return IonType;
        }

        public virtual bool IsEquivalentTo(IIonValue other)
        {
            return other is IonValue value && value.IonType == IonType && Equals(Value, value.Value);
        }

        /// <summary>
        /// Works only with this stub's IonWriter: the writer is cast, and the value object itself
        /// is added to its Values list. In the Ion library, WriteTo writes the value through the
        /// calls of whatever IIonWriter it is given.
        /// </summary>
        public void WriteTo(IIonWriter writer)
        {
            ((IonWriter)writer).Values.Add(this);
        }

        public virtual void SetField(string fieldName, IIonValue value)
        {
            throw new InvalidOperationException($"A field can only be set on a struct, not on {IonType}");
        }
    }

    internal class IonTextValue : IonValue, IIonSymbol, IIonString
    {
        internal IonTextValue(IonType type, string text) : base(type, text)
        {
        }

        public string StringValue => (string)Value;
    }

    internal class IonIntValue : IonValue, IIonInt
    {
        internal IonIntValue(long value) : base(IonType.Int, value)
        {
        }

        public long LongValue => (long)Value;
    }

    internal class IonTimestampValue : IonValue, IIonTimestamp
    {
        internal IonTimestampValue(Timestamp value) : base(IonType.Timestamp, value)
        {
        }
    }

    /// <summary>
    /// A list or a struct. Children are kept with their field names, so a value set into two
    /// structs keeps the right name in each.
    /// </summary>
    internal class IonContainerValue : IonValue, IIonStruct
    {
        internal readonly List<KeyValuePair<string, IonValue>> Children = new List<KeyValuePair<string, IonValue>>();

        internal IonContainerValue(IonType type) : base(type, null)
        {
        }

        public void Add(IIonValue child)
        {
            Children.Add(new KeyValuePair<string, IonValue>(null, (IonValue)child));
        }

        public override void SetField(string fieldName, IIonValue value)
        {
            if (IonType != IonType.Struct)
            {
                base.SetField(fieldName, value);
            }

            Children.RemoveAll(child => child.Key == fieldName);
            Children.Add(new KeyValuePair<string, IonValue>(fieldName, (IonValue)value));
        }

        public IIonValue GetField(string fieldName)
        {
            return Children.FirstOrDefault(child => child.Key == fieldName).Value;
        }

        public bool ContainsField(string fieldName)
        {
            return Children.Any(child => child.Key == fieldName);
        }

        public IEnumerator<IIonValue> GetEnumerator()
        {
            foreach (var child in Children)
            {
                // A child's FieldName is set only here, as the container is enumerated. A value
                // got from GetField, or one never enumerated, can carry a null or old field name.
                // In the Ion library the field name is set when the field is added.
                child.Value.FieldName = child.Key;
                yield return child.Value;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override bool IsEquivalentTo(IIonValue other)
        {
            if (!(other is IonContainerValue container) || container.IonType != IonType ||
                container.Children.Count != Children.Count)
            {
                return false;
            }

            if (IonType == IonType.List)
            {
                return Children.Zip(container.Children, (a, b) => a.Value.IsEquivalentTo(b.Value)).All(same => same);
            }

            var unmatched = container.Children.ToList();
            foreach (var child in Children)
            {
                var index = unmatched.FindIndex(o => o.Key == child.Key && child.Value.IsEquivalentTo(o.Value));
                if (index < 0)
                {
                    return false;
                }

                unmatched.RemoveAt(index);
            }

            return true;
        }
    }

    /// <summary>
    /// Makes new values; each call gives a new object.
    /// </summary>
    public class ValueFactory
    {
        public IIonSymbol NewSymbol(string text)
        {
            return new IonTextValue(IonType.Symbol, text);
        }

        public IIonString NewString(string text)
        {
            return new IonTextValue(IonType.String, text);
        }

        public IIonValue NewBool(bool value)
        {
            return new IonValue(IonType.Bool, value);
        }

        public IIonInt NewInt(long value)
        {
            return new IonIntValue(value);
        }

        public IIonValue NewFloat(double value)
        {
            return new IonValue(IonType.Float, value);
        }

        public IIonValue NewDecimal(decimal value)
        {
            return new IonValue(IonType.Decimal, value);
        }

        public IIonTimestamp NewTimestamp(Timestamp value)
        {
            return new IonTimestampValue(value);
        }

        public IIonStruct NewEmptyStruct()
        {
            return new IonContainerValue(IonType.Struct);
        }

        public IIonContainer NewEmptyList()
        {
            return new IonContainerValue(IonType.List);
        }

        internal IonValue NewNull()
        {
            return new IonValue(IonType.Null, null);
        }
    }
}
