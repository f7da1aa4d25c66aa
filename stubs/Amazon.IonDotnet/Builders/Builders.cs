// Part of the Ion stand-in (see IonType.cs).
using System.Collections.Generic;
using System.IO;
using System.Text;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using Amazon.IonDotnet.Utils;

namespace Amazon.IonDotnet.Builders
{
    /// <summary>
    /// Gathers the values written to it and puts them all out on Finish: a binary stream needs its
    /// symbol table before the values.
    /// </summary>
    internal abstract class IonWriter : IIonWriter
    {
        internal readonly List<IonValue> Values = new List<IonValue>();

        public void Finish()
        {
            Flush(Values);
            Values.Clear();
        }

        protected abstract void Flush(List<IonValue> values);

        public void Dispose()
        {
        }
    }

    public static class IonBinaryWriterBuilder
    {
        private class BinaryWriter : IonWriter
        {
            private readonly Stream _stream;

            public BinaryWriter(Stream stream)
            {
                _stream = stream;
            }

            protected override void Flush(List<IonValue> values)
            {
                _stream.Write(IonBinary.Encode(values));
            }
        }

        public static IIonWriter Build(Stream stream)
        {
            return new BinaryWriter(stream);
        }
    }

    public static class IonTextWriterBuilder
    {
        private class TextWriter : IonWriter
        {
            private readonly System.IO.TextWriter _textWriter;

            public TextWriter(System.IO.TextWriter textWriter)
            {
                _textWriter = textWriter;
            }

            protected override void Flush(List<IonValue> values)
            {
                _textWriter.Write(IonText.Encode(values));
                _textWriter.Flush();
            }
        }

        public static IIonWriter Build(System.IO.TextWriter textWriter)
        {
            return new TextWriter(textWriter);
        }
    }

    public static class IonReaderBuilder
    {
        /// <summary>
        /// Reads binary when the bytes start with the version marker, else UTF-8 text.
        /// </summary>
        public static IIonReader Build(byte[] bytes)
        {
            var values = IonBinary.IsBinary(bytes)
                ? IonBinary.Decode(bytes)
                : IonText.Decode(Encoding.UTF8.GetString(bytes));
            return new IonTreeReader(values);
        }
    }
}
