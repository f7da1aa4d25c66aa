// Stand-in for the Ion library that part 002 (CyneDex) calls: only the members its callers use,
// written from those callers and the format facts in the project's notes. It encodes and decodes
// Ion text and Ion binary for real.
using System;

namespace Amazon.IonDotnet
{
    /// <summary>
    /// The kinds of Ion value this stand-in reads and writes; None marks the end of a container.
    /// </summary>
    public enum IonType
    {
        None,
        Null,
        Bool,
        Int,
        Float,
        Decimal,
        Timestamp,
        Symbol,
        String,
        List,
        Struct
    }

    /// <summary>
    /// The text of a symbol, such as a field name.
    /// </summary>
    public struct SymbolToken
    {
        internal SymbolToken(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// Takes values through IIonValue.WriteTo and puts them out, in its form, on Finish.
    /// </summary>
    public interface IIonWriter : IDisposable
    {
        void Finish();
    }
}
