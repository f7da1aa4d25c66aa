// Part of the Ion stand-in (see IonType.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Amazon.IonDotnet.Tree.Impl;

namespace Amazon.IonDotnet.Utils
{
    /// <summary>
    /// Ion binary 1.0: the version marker, a local symbol table of the stream's own symbols, then
    /// the values, each a type byte (type and length nibbles) and its body.
    /// </summary>
    internal static class IonBinary
    {
        private static readonly byte[] VersionMarker = { 0xE0, 0x01, 0x00, 0xEA };

        private static readonly string[] SystemSymbols =
        {
            null, "$ion", "$ion_1_0", "$ion_symbol_table", "name", "version", "imports", "symbols", "max_id",
            "$ion_shared_symbol_table"
        };

        private const int SymbolTableSid = 3;
        private const int ImportsSid = 6;
        private const int SymbolsSid = 7;

        private const int TypeNull = 0, TypeBool = 1, TypePositiveInt = 2, TypeNegativeInt = 3, TypeFloat = 4,
            TypeDecimal = 5, TypeTimestamp = 6, TypeSymbol = 7, TypeString = 8, TypeList = 11, TypeStruct = 13,
            TypeAnnotation = 14;

        internal static bool IsBinary(byte[] bytes)
        {
            return bytes.Length >= 4 && bytes.Take(4).SequenceEqual(VersionMarker);
        }

        internal static byte[] Encode(IList<IonValue> values)
        {
            var symbols = SystemSymbols.ToList();
            foreach (var value in values)
            {
                GatherSymbols(value, symbols);
            }

            var output = new MemoryStream();
            output.Write(VersionMarker);
            if (symbols.Count > SystemSymbols.Length)
            {
                var symbolList = Concat(symbols.Skip(SystemSymbols.Length).Select(text => Typed(TypeString, Encoding.UTF8.GetBytes(text))));
                var table = Typed(TypeStruct, Concat(new[] { VarUInt(SymbolsSid), Typed(TypeList, symbolList) }));
                var annotations = VarUInt(SymbolTableSid);
                output.Write(Typed(TypeAnnotation, Concat(new[] { VarUInt((ulong)annotations.Length), annotations, table })));
            }

            foreach (var value in values)
            {
                output.Write(EncodeValue(value, symbols));
            }

            return output.ToArray();
        }

        private static void GatherSymbols(IonValue value, List<string> symbols)
        {
            if (value.IonType == IonType.Symbol && value.Value is string text && !symbols.Contains(text))
            {
                symbols.Add(text);
            }

            if (value is IonContainerValue container)
            {
                foreach (var child in container.Children)
                {
                    if (child.Key != null && !symbols.Contains(child.Key))
                    {
                        symbols.Add(child.Key);
                    }

                    GatherSymbols(child.Value, symbols);
                }
            }
        }

        private static byte[] EncodeValue(IonValue value, List<string> symbols)
        {
            switch (value.IonType)
            {
                case IonType.Bool:
                    return new[] { (byte)((TypeBool << 4) | ((bool)value.Value ? 1 : 0)) };
                case IonType.Int:
                    var number = (long)value.Value;
                    var magnitude = number < 0 ? (ulong)(-(number + 1)) + 1 : (ulong)number;
                    return Typed(number < 0 ? TypeNegativeInt : TypePositiveInt, UInt(magnitude));
                case IonType.Float:
                    var bits = BitConverter.DoubleToInt64Bits((double)value.Value);
                    return Typed(TypeFloat, bits == 0 ? new byte[0] : UInt((ulong)bits, 8));
                case IonType.Decimal:
                    return Typed(TypeDecimal, EncodeDecimal((decimal)value.Value));
                case IonType.Timestamp:
                    return Typed(TypeTimestamp, EncodeTimestamp((Timestamp)value.Value));
                case IonType.Symbol when value.Value != null:
                    return Typed(TypeSymbol, UInt((ulong)symbols.IndexOf((string)value.Value)));
                case IonType.String when value.Value != null:
                    return Typed(TypeString, Encoding.UTF8.GetBytes((string)value.Value));
                case IonType.List:
                case IonType.Struct:
                    var isStruct = value.IonType == IonType.Struct;
                    var body = Concat(((IonContainerValue)value).Children.Select(child => isStruct
                        ? Concat(new[] { VarUInt((ulong)symbols.IndexOf(child.Key)), EncodeValue(child.Value, symbols) })
                        : EncodeValue(child.Value, symbols)));
                    return Typed(isStruct ? TypeStruct : TypeList, body);
                case IonType.Symbol:
                    return new[] { (byte)((TypeSymbol << 4) | 0x0F) };
                case IonType.String:
                    return new[] { (byte)((TypeString << 4) | 0x0F) };
                default:
                    return new[] { (byte)0x0F };
            }
        }

        private static byte[] EncodeDecimal(decimal value)
        {
            var parts = decimal.GetBits(value);
            var scale = (parts[3] >> 16) & 0xFF;
            var negative = parts[3] < 0;
            var coefficient = (new BigInteger((uint)parts[2]) << 64) | (new BigInteger((uint)parts[1]) << 32) | (uint)parts[0];
            if (coefficient.IsZero && scale == 0 && !negative)
            {
                return new byte[0];
            }

            return Concat(new[] { VarInt(-scale), Int(coefficient, negative) });
        }

        /// <summary>
        /// Offset in minutes, then the date and time fields in UTC, then the fraction as exponent
        /// and coefficient when the timestamp has fraction digits.
        /// </summary>
        private static byte[] EncodeTimestamp(Timestamp timestamp)
        {
            var utc = timestamp.Value.UtcDateTime;
            var parts = new List<byte[]>
            {
                VarInt((long)timestamp.Value.Offset.TotalMinutes),
                VarUInt((ulong)utc.Year), VarUInt((ulong)utc.Month), VarUInt((ulong)utc.Day),
                VarUInt((ulong)utc.Hour), VarUInt((ulong)utc.Minute), VarUInt((ulong)utc.Second)
            };
            if (timestamp.FractionDigits > 0)
            {
                var ticks = utc.Ticks % TimeSpan.TicksPerSecond;
                var coefficient = ticks / (long)Math.Pow(10, 7 - timestamp.FractionDigits);
                parts.Add(VarInt(-timestamp.FractionDigits));
                parts.Add(Int(coefficient, false));
            }

            return Concat(parts);
        }

        private static byte[] Typed(int type, byte[] body)
        {
            if (body.Length < 14)
            {
                return Concat(new[] { new[] { (byte)((type << 4) | body.Length) }, body });
            }

            return Concat(new[] { new[] { (byte)((type << 4) | 14) }, VarUInt((ulong)body.Length), body });
        }

        private static byte[] Concat(IEnumerable<byte[]> parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }

        /// <summary>
        /// Big-endian groups of 7 bits; the last byte has its high bit set.
        /// </summary>
        private static byte[] VarUInt(ulong value)
        {
            var groups = new List<byte> { (byte)(value & 0x7F | 0x80) };
            for (value >>= 7; value > 0; value >>= 7)
            {
                groups.Insert(0, (byte)(value & 0x7F));
            }

            return groups.ToArray();
        }

        /// <summary>
        /// As VarUInt, but bit 0x40 of the first byte is the sign and the magnitude uses the six
        /// bits left there.
        /// </summary>
        private static byte[] VarInt(long value)
        {
            var magnitude = (ulong)Math.Abs(value);
            var groups = new List<byte>();
            for (; magnitude > 0 || groups.Count == 0; magnitude >>= 7)
            {
                groups.Insert(0, (byte)(magnitude & 0x7F));
            }

            if ((groups[0] & 0x40) != 0)
            {
                groups.Insert(0, 0);
            }

            groups[0] |= (byte)(value < 0 ? 0x40 : 0);
            groups[groups.Count - 1] |= 0x80;
            return groups.ToArray();
        }

        private static byte[] UInt(ulong value, int minimumLength = 0)
        {
            var bytes = new List<byte>();
            for (; value > 0 || bytes.Count < minimumLength; value >>= 8)
            {
                bytes.Insert(0, (byte)(value & 0xFF));
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Big-endian magnitude whose first bit is the sign; zero is no bytes at all.
        /// </summary>
        private static byte[] Int(BigInteger magnitude, bool negative)
        {
            if (magnitude.IsZero && !negative)
            {
                return new byte[0];
            }

            var bytes = magnitude.ToByteArray(isUnsigned: true, isBigEndian: true).ToList();
            if (magnitude.IsZero || (bytes[0] & 0x80) != 0)
            {
                bytes.Insert(0, 0);
            }

            bytes[0] |= (byte)(negative ? 0x80 : 0);
            return bytes.ToArray();
        }

        internal static List<IonValue> Decode(byte[] bytes)
        {
            return new Decoder(bytes).ReadTopLevel();
        }

        private class Decoder
        {
            private static readonly ValueFactory Factory = new ValueFactory();
            private readonly byte[] _bytes;
            private int _pos;
            private List<string> _symbols = SystemSymbols.ToList();
            private int _annotation;

            public Decoder(byte[] bytes)
            {
                _bytes = bytes;
            }

            public List<IonValue> ReadTopLevel()
            {
                var values = new List<IonValue>();
                while (_pos < _bytes.Length)
                {
                    if (_pos + 4 <= _bytes.Length && _bytes.Skip(_pos).Take(4).SequenceEqual(VersionMarker))
                    {
                        _symbols = SystemSymbols.ToList();
                        _pos += 4;
                        continue;
                    }

                    var value = ReadValue();
                    if (value == null)
                    {
                        continue;
                    }

                    if (_annotation == SymbolTableSid && value is IonContainerValue table && value.IonType == IonType.Struct)
                    {
                        ReadSymbolTable(table);
                    }
                    else
                    {
                        values.Add(value);
                    }
                }

                return values;
            }

            /// <summary>
            /// A table whose imports is $ion_symbol_table adds to the symbols in force; any other
            /// starts again from the system symbols.
            /// </summary>
            private void ReadSymbolTable(IonContainerValue table)
            {
                if (!(table.GetField(SystemSymbols[ImportsSid]) is IonValue imports && Equals(imports.Value, SystemSymbols[SymbolTableSid])))
                {
                    _symbols = SystemSymbols.ToList();
                }

                if (table.GetField(SystemSymbols[SymbolsSid]) is IonContainerValue list)
                {
                    _symbols.AddRange(list.Children.Select(child => child.Value.Value as string));
                }
            }

            private string Symbol(ulong sid)
            {
                return sid < (ulong)_symbols.Count ? _symbols[(int)sid] : "$" + sid;
            }

            /// <summary>
            /// Gives null for padding. The first annotation of a wrapped value is left in
            /// _annotation.
            /// </summary>
            private IonValue ReadValue()
            {
                _annotation = 0;
                var typeByte = _bytes[_pos++];
                var type = typeByte >> 4;
                var lengthNibble = typeByte & 0x0F;
                // Every length nibble of 15 is read as an untyped null, so a typed null such as
                // null.int loses its type, and a null bool does too. The Ion library keeps the
                // type of a typed null.
                if (lengthNibble == 15)
                {
                    return Factory.NewNull();
                }

                if (type == TypeBool)
                {
                    return (IonValue)Factory.NewBool(lengthNibble == 1);
                }

                var length = lengthNibble == 14 || (type == TypeStruct && lengthNibble == 1) ? (int)ReadVarUInt() : lengthNibble;
                var end = _pos + length;
                IonValue value;
                switch (type)
                {
                    case TypeNull:
                        value = null;
                        break;
                    case TypePositiveInt:
                    case TypeNegativeInt:
                        // The cast to long throws OverflowException for any magnitude beyond long,
                        // including a negative int of magnitude 2^63. The Ion library reads such
                        // integers as big integers.
                        var magnitude = (long)ReadMagnitude(end);
                        value = (IonValue)Factory.NewInt(type == TypeNegativeInt ? -magnitude : magnitude);
                        break;
                    case TypeFloat:
                        var bits = (long)ReadMagnitude(end);
                        value = (IonValue)Factory.NewFloat(length == 4
                            ? BitConverter.Int32BitsToSingle((int)bits)
                            : BitConverter.Int64BitsToDouble(bits));
                        break;
                    case TypeDecimal:
                        value = (IonValue)Factory.NewDecimal(length == 0 ? 0m : ReadDecimal(end));
                        break;
                    case TypeTimestamp:
                        value = (IonValue)Factory.NewTimestamp(ReadTimestamp(end));
                        break;
                    case TypeSymbol:
                        value = (IonValue)Factory.NewSymbol(Symbol((ulong)ReadMagnitude(end)));
                        break;
                    case TypeString:
                        value = (IonValue)Factory.NewString(Encoding.UTF8.GetString(_bytes, _pos, length));
                        break;
                    case TypeList:
                    case TypeStruct:
                        var container = type == TypeStruct ? (IonContainerValue)Factory.NewEmptyStruct() : (IonContainerValue)Factory.NewEmptyList();
                        while (_pos < end)
                        {
                            var name = type == TypeStruct ? Symbol(ReadVarUInt()) : null;
                            var child = ReadValue();
                            if (child != null)
                            {
                                container.Children.Add(new KeyValuePair<string, IonValue>(name, child));
                            }
                        }

                        _annotation = 0;
                        value = container;
                        break;
                    case TypeAnnotation:
                        // Only the first annotation symbol is kept, in _annotation, and only until
                        // the next ReadValue. Any further annotations are skipped, and no
                        // annotation stays on the value. The Ion library keeps every annotation of
                        // a value.
                        var annotationsEnd = (int)ReadVarUInt() + _pos;
                        var annotation = (int)ReadVarUInt();
                        _pos = annotationsEnd;
                        value = ReadValue();
                        _annotation = annotation;
                        break;
                    default:
                        // Clobs (type 9), blobs (type 10) and s-expressions (type 12) end here
                        // with a FormatException. The Ion library reads all three.
                        throw new FormatException($"Ion binary type {type} is not read by this stand-in");
                }

                _pos = end;
                return value;
            }

            private ulong ReadVarUInt()
            {
                ulong value = 0;
                byte b;
                do
                {
                    b = _bytes[_pos++];
                    value = (value << 7) | (byte)(b & 0x7F);
                } while ((b & 0x80) == 0);

                return value;
            }

            private long ReadVarInt()
            {
                var b = _bytes[_pos++];
                var negative = (b & 0x40) != 0;
                long value = b & 0x3F;
                while ((b & 0x80) == 0)
                {
                    b = _bytes[_pos++];
                    value = value * 128 + (b & 0x7F);
                }

                return negative ? -value : value;
            }

            private BigInteger ReadMagnitude(int end)
            {
                var magnitude = new BigInteger(_bytes.AsSpan(_pos, end - _pos), isUnsigned: true, isBigEndian: true);
                _pos = end;
                return magnitude;
            }

            private (BigInteger Magnitude, bool Negative) ReadInt(int end)
            {
                if (_pos >= end)
                {
                    return (BigInteger.Zero, false);
                }

                var negative = (_bytes[_pos] & 0x80) != 0;
                var bytes = _bytes.Skip(_pos).Take(end - _pos).ToArray();
                bytes[0] &= 0x7F;
                _pos = end;
                return (new BigInteger(bytes, isUnsigned: true, isBigEndian: true), negative);
            }

            private decimal ReadDecimal(int end)
            {
                var exponent = ReadVarInt();
                var (magnitude, negative) = ReadInt(end);
                // The coefficient must fit the 96 bits of a .NET decimal, and a negative exponent
                // can give at most 28 places. Beyond either limit, the conversion or the decimal
                // constructor throws. The Ion library reads such values as its own BigDecimal.
                var value = (decimal)magnitude;
                for (; exponent > 0; exponent--) value *= 10;
                if (exponent < 0)
                {
                    var parts = decimal.GetBits(value);
                    value = new decimal(parts[0], parts[1], parts[2], false, (byte)-exponent);
                }

                return negative ? -value : value;
            }

            private Timestamp ReadTimestamp(int end)
            {
                var offset = TimeSpan.FromMinutes(ReadVarInt());
                // Fields missing from the body keep these defaults. For example, a date-only
                // timestamp reads as midnight UTC on that date, and its precision is lost. The Ion
                // library's Timestamp keeps the precision a timestamp was written with.
                var fields = new List<int> { 1, 1, 1, 0, 0, 0 };
                for (var i = 0; i < fields.Count && _pos < end; i++)
                {
                    fields[i] = (int)ReadVarUInt();
                }

                var value = new DateTimeOffset(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], TimeSpan.Zero);
                var digits = 0;
                if (_pos < end)
                {
                    var exponent = (int)ReadVarInt();
                    var (coefficient, _) = ReadInt(end);
                    digits = Math.Min(-exponent, 7);
                    value = value.AddTicks((long)coefficient * (long)Math.Pow(10, 7 + exponent));
                }

                return new Timestamp(value.ToOffset(offset), digits);
            }
        }
    }
}
