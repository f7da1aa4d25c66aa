// Part of the Ion stand-in (see IonType.cs).
using System;
using System.Collections.Generic;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;

namespace Amazon.IonDotnet.Builders
{
    /// <summary>
    /// Walks a decoded tree. Each level is the list of (field name, value) pairs of a container.
    /// </summary>
    internal class IonTreeReader : IIonReader
    {
        private readonly Stack<(List<KeyValuePair<string, IonValue>> Items, int Index)> _parents =
            new Stack<(List<KeyValuePair<string, IonValue>> Items, int Index)>();

        private List<KeyValuePair<string, IonValue>> _items;
        private int _index = -1;

        internal IonTreeReader(List<IonValue> topLevelValues)
        {
            _items = topLevelValues.ConvertAll(value => new KeyValuePair<string, IonValue>(null, value));
        }

        private IonValue Current => _index >= 0 && _index < _items.Count ? _items[_index].Value : null;

        public IonType MoveNext()
        {
            if (_index < _items.Count)
            {
                _index++;
            }

            return CurrentType;
        }

        public void StepIn()
        {
            if (!(Current is IonContainerValue container))
            {
                throw new InvalidOperationException("The current value is not a container");
            }

            _parents.Push((_items, _index));
            _items = container.Children;
            _index = -1;
        }

        public void StepOut()
        {
            if (_parents.Count == 0)
            {
                throw new InvalidOperationException("The reader is not inside a container");
            }

            (_items, _index) = _parents.Pop();
        }

        public IonType CurrentType => Current?.Type() ?? IonType.None;

        public string CurrentFieldName => Current == null ? null : _items[_index].Key;

        /// <summary>
        /// This stub returns the text as a string, where the Ion library's SymbolValue returns a
        /// SymbolToken.
        /// </summary>
        public string SymbolValue()
        {
            return ((IIonText)Current).StringValue;
        }

        public string StringValue()
        {
            return ((IIonText)Current).StringValue;
        }

        public bool BoolValue()
        {
            return (bool)Current.Value;
        }

        /// <summary>
        /// This stub returns a long here, where the Ion library's IntValue returns an int and
        /// LongValue gives the long.
        /// </summary>
        public long IntValue()
        {
            return (long)Current.Value;
        }

        public double DoubleValue()
        {
            return (double)Current.Value;
        }

        public Timestamp TimestampValue()
        {
            return (Timestamp)Current.Value;
        }

        public decimal DecimalValue()
        {
            return (decimal)Current.Value;
        }

        public void Dispose()
        {
        }
    }
}
