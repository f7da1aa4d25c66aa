// Part of the Ion stand-in (see IonType.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Amazon.IonDotnet.Tree.Impl;

namespace Amazon.IonDotnet.Utils
{
    /// <summary>
    /// Ion text: writes values and reads them back. Non-ASCII characters are written as \u escapes,
    /// so the text is plain ASCII.
    /// </summary>
    internal static class IonText
    {
        private static readonly ValueFactory Factory = new ValueFactory();
        private static readonly Regex Identifier = new Regex("^[A-Za-z_$][A-Za-z0-9_$]*$");
        private static readonly string[] Keywords = { "null", "true", "false", "nan" };
        private static readonly Regex TimestampPattern = new Regex(
            @"^(\d{4})-(\d\d)-(\d\d)T(\d\d):(\d\d):(\d\d)(?:\.(\d+))?(Z|[+-]\d\d:\d\d)$");

        internal static string Encode(IEnumerable<IonValue> values)
        {
            var sb = new StringBuilder();
            foreach (var value in values)
            {
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                Write(sb, value);
            }

            return sb.ToString();
        }

        private static void Write(StringBuilder sb, IonValue value)
        {
            switch (value.IonType)
            {
                case IonType.Null:
                    sb.Append("null");
                    break;
                case IonType.Bool:
                    sb.Append((bool)value.Value ? "true" : "false");
                    break;
                case IonType.Int:
                    sb.Append(((long)value.Value).ToString(CultureInfo.InvariantCulture));
                    break;
                case IonType.Float:
                    sb.Append(FormatFloat((double)value.Value));
                    break;
                case IonType.Decimal:
                    var text = ((decimal)value.Value).ToString(CultureInfo.InvariantCulture);
                    sb.Append(text.Contains('.') ? text : text + "d0");
                    break;
                case IonType.Timestamp:
                    sb.Append(FormatTimestamp((Timestamp)value.Value));
                    break;
                case IonType.Symbol:
                    WriteSymbol(sb, (string)value.Value, "null.symbol");
                    break;
                case IonType.String:
                    if (value.Value == null)
                    {
                        sb.Append("null.string");
                    }
                    else
                    {
                        WriteQuoted(sb, (string)value.Value, '"');
                    }
                    break;
                case IonType.List:
                case IonType.Struct:
                    var isStruct = value.IonType == IonType.Struct;
                    sb.Append(isStruct ? '{' : '[');
                    var first = true;
                    foreach (var child in ((IonContainerValue)value).Children)
                    {
                        sb.Append(first ? "" : ", ");
                        first = false;
                        if (isStruct)
                        {
                            WriteSymbol(sb, child.Key, "''");
                            sb.Append(": ");
                        }

                        Write(sb, child.Value);
                    }

                    sb.Append(isStruct ? '}' : ']');
                    break;
            }
        }

        private static string FormatFloat(double value)
        {
            if (double.IsNaN(value)) return "nan";
            if (double.IsPositiveInfinity(value)) return "+inf";
            if (double.IsNegativeInfinity(value)) return "-inf";

            var text = value.ToString("R", CultureInfo.InvariantCulture).Replace("E+", "e").Replace("E", "e");
            return text.Contains('e') ? text : text + "e0";
        }

        private static string FormatTimestamp(Timestamp timestamp)
        {
            var value = timestamp.Value;
            var text = value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            if (timestamp.FractionDigits > 0)
            {
                var fraction = (value.Ticks % TimeSpan.TicksPerSecond).ToString("D7", CultureInfo.InvariantCulture);
                text += "." + fraction.Substring(0, timestamp.FractionDigits);
            }

            if (value.Offset == TimeSpan.Zero)
            {
                return text + "Z";
            }

            var offset = value.Offset.Duration();
            return text + (value.Offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        }

        private static void WriteSymbol(StringBuilder sb, string text, string nullText)
        {
            if (text == null)
            {
                sb.Append(nullText);
            }
            else if (Identifier.IsMatch(text) && !Keywords.Contains(text))
            {
                sb.Append(text);
            }
            else
            {
                WriteQuoted(sb, text, '\'');
            }
        }

        private static void WriteQuoted(StringBuilder sb, string text, char quote)
        {
            sb.Append(quote);
            foreach (var c in text)
            {
                if (c == quote || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else if (c == '\r') sb.Append("\\r");
                else if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }

            sb.Append(quote);
        }

        internal static List<IonValue> Decode(string text)
        {
            var parser = new Parser(text);
            var values = new List<IonValue>();
            while (parser.SkipSpace())
            {
                var value = parser.ReadValue();
                // The version marker at the top level is not a value.
                if (!(value.IonType == IonType.Symbol && (string)value.Value == "$ion_1_0"))
                {
                    values.Add(value);
                }
            }

            return values;
        }

        private class Parser
        {
            private readonly string _text;
            private int _pos;

            public Parser(string text)
            {
                _text = text;
            }

            private char Peek => _pos < _text.Length ? _text[_pos] : '\0';

            /// <summary>
            /// Skips white space and comments; false at the end of the text.
            /// </summary>
            public bool SkipSpace()
            {
                while (_pos < _text.Length)
                {
                    if (char.IsWhiteSpace(Peek))
                    {
                        _pos++;
                    }
                    else if (string.CompareOrdinal(_text, _pos, "//", 0, 2) == 0)
                    {
                        while (_pos < _text.Length && _text[_pos] != '\n') _pos++;
                    }
                    else if (string.CompareOrdinal(_text, _pos, "/*", 0, 2) == 0)
                    {
                        var end = _text.IndexOf("*/", _pos + 2, StringComparison.Ordinal);
                        _pos = end < 0 ? _text.Length : end + 2;
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }

            private void Expect(char c)
            {
                SkipSpace();
                if (Peek != c)
                {
                    throw Error($"'{c}' expected");
                }

                _pos++;
            }

            private FormatException Error(string message)
            {
                return new FormatException($"Ion text at {_pos}: {message}");
            }

            public IonValue ReadValue()
            {
                SkipSpace();
                var c = Peek;
                if (c == '[' || c == '{')
                {
                    return ReadContainer(c == '{');
                }

                if (c == '"')
                {
                    return (IonValue)Factory.NewString(ReadQuoted('"'));
                }

                // Triple-quoted long strings are read here as quoted symbols. For example,
                // '''abc''' gives the three symbols '', abc and '', where Ion gives the string
                // abc.
                if (c == '\'')
                {
                    return (IonValue)Factory.NewSymbol(ReadQuoted('\''));
                }

                // A number or timestamp may hold signs and colons; a symbol or keyword may not.
                var start = _pos;
                var marks = char.IsDigit(c) || c == '-' || c == '+' ? "_$.+-:" : "_$.";
                while (_pos < _text.Length && (char.IsLetterOrDigit(Peek) || marks.IndexOf(Peek) >= 0))
                {
                    _pos++;
                }

                // Annotations and s-expressions are not read. For a::b the symbol a is read, and
                // the next read then stops at ':' with this error. A leading '(' fails the same
                // way. The Ion library reads both.
                if (start == _pos)
                {
                    throw Error($"unexpected '{c}'");
                }

                return Atom(_text.Substring(start, _pos - start));
            }

            private IonValue ReadContainer(bool isStruct)
            {
                _pos++;
                var container = isStruct ? (IonContainerValue)Factory.NewEmptyStruct() : (IonContainerValue)Factory.NewEmptyList();
                var close = isStruct ? '}' : ']';
                while (true)
                {
                    SkipSpace();
                    if (Peek == close)
                    {
                        _pos++;
                        return container;
                    }

                    if (isStruct)
                    {
                        var name = ReadValue();
                        if (!(name.Value is string fieldName))
                        {
                            throw Error("field name expected");
                        }

                        Expect(':');
                        container.Children.Add(new KeyValuePair<string, IonValue>(fieldName, ReadValue()));
                    }
                    else
                    {
                        container.Add(ReadValue());
                    }

                    SkipSpace();
                    if (Peek == ',')
                    {
                        _pos++;
                    }
                    else if (Peek != close)
                    {
                        throw Error($"',' or '{close}' expected");
                    }
                }
            }

            private string ReadQuoted(char quote)
            {
                var sb = new StringBuilder();
                _pos++;
                while (Peek != quote)
                {
                    if (_pos >= _text.Length)
                    {
                        throw Error("unterminated text");
                    }

                    var c = _text[_pos++];
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }

                    var escape = _text[_pos++];
                    switch (escape)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case '0': sb.Append('\0'); break;
                        case 'u':
                            sb.Append((char)int.Parse(_text.Substring(_pos, 4), NumberStyles.HexNumber));
                            _pos += 4;
                            break;
                        // Only n, t, r, 0, u and the escaped character itself are known here. Any
                        // other escape gives its letter, so \x41 reads as "x41", while Ion reads
                        // \xHH, \UHHHHHHHH, \a, \b, \f and \v as characters.
                        default: sb.Append(escape); break;
                    }
                }

                _pos++;
                return sb.ToString();
            }

            private IonValue Atom(string token)
            {
                var invariant = CultureInfo.InvariantCulture;
                switch (token)
                {
                    case "true": return (IonValue)Factory.NewBool(true);
                    case "false": return (IonValue)Factory.NewBool(false);
                    case "nan": return (IonValue)Factory.NewFloat(double.NaN);
                    case "+inf": return (IonValue)Factory.NewFloat(double.PositiveInfinity);
                    case "-inf": return (IonValue)Factory.NewFloat(double.NegativeInfinity);
                }

                // Typed nulls such as null.int read as an untyped null. So do null.symbol and
                // null.string, which Write itself emits. The Ion library keeps the type.
                if (token == "null" || token.StartsWith("null."))
                {
                    return Factory.NewNull();
                }

                if (!char.IsDigit(token[0]) && token[0] != '-')
                {
                    return (IonValue)Factory.NewSymbol(token);
                }

                // Only full timestamps with seconds and an offset match this pattern. Ion forms
                // such as 2007-01-01 or 2007-01-01T12:30Z fall through to the number checks and
                // end in a FormatException.
                var timestamp = TimestampPattern.Match(token);
                if (timestamp.Success)
                {
                    return (IonValue)Factory.NewTimestamp(ParseTimestamp(timestamp));
                }

                if (token.Contains('e') || token.Contains('E'))
                {
                    return (IonValue)Factory.NewFloat(double.Parse(token, NumberStyles.Float, invariant));
                }

                if (token.Contains('d') || token.Contains('D'))
                {
                    var parts = token.Split('d', 'D');
                    var coefficient = decimal.Parse(parts[0], NumberStyles.Float, invariant);
                    var exponent = int.Parse(parts[1], invariant);
                    return (IonValue)Factory.NewDecimal(Scale(coefficient, exponent));
                }

                if (token.Contains('.'))
                {
                    return (IonValue)Factory.NewDecimal(decimal.Parse(token, NumberStyles.Float, invariant));
                }

                // Hex and binary ints such as 0x1F or 0b101, and ints with underscores such as
                // 1_000, fail this parse or an earlier one with a FormatException. Ion text allows
                // all of these.
                if (long.TryParse(token, NumberStyles.AllowLeadingSign, invariant, out var number))
                {
                    return (IonValue)Factory.NewInt(number);
                }

                throw Error($"'{token}' is not a value");
            }

            private static decimal Scale(decimal coefficient, int exponent)
            {
                for (; exponent > 0; exponent--) coefficient *= 10;
                for (; exponent < 0; exponent++) coefficient /= 10;
                return coefficient;
            }

            private static Timestamp ParseTimestamp(Match match)
            {
                int Group(int index) => int.Parse(match.Groups[index].Value, CultureInfo.InvariantCulture);

                var offsetText = match.Groups[8].Value;
                var offset = offsetText == "Z"
                    ? TimeSpan.Zero
                    : TimeSpan.ParseExact(offsetText.Substring(1), @"hh\:mm", CultureInfo.InvariantCulture);
                if (offsetText.StartsWith("-"))
                {
                    offset = -offset;
                }

                var fraction = match.Groups[7].Value;
                var ticks = fraction.Length == 0 ? 0 : long.Parse(fraction.PadRight(7, '0').Substring(0, 7), CultureInfo.InvariantCulture);
                var value = new DateTimeOffset(Group(1), Group(2), Group(3), Group(4), Group(5), Group(6), offset).AddTicks(ticks);
                return new Timestamp(value, Math.Min(fraction.Length, 7));
            }
        }
    }
}
