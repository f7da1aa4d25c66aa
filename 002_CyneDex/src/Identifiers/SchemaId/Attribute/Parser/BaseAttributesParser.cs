/*
 * Converts between an eight-digit lowercase hex attribute string and a 32-bit BitArray, and reads
 * or writes attribute fields as bit ranges taken from the AttributeV2 start and end indexes. In
 * both directions, bit index 0 is the least significant bit of the hex number, so CreateBitArray
 * and GetAttributesHexString undo each other. Range reads and writes first check that 0 ≤ start ≤
 * end < 32 and throw IndexOutOfRangeException otherwise.
 */
namespace CyneDex.Identifiers.SchemaId.Attribute.Parser
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using global::CyneDex.Identifiers.SchemaId.Attribute.Attributes;
    using global::CyneDex.Utils;

    internal static class BaseAttributesParser
    {
        public const int NumberOfBits = 32;
        /// <summary>
        /// Only lowercase hex digits match, so a string such as 'ABCDEF00' is rejected.
        /// </summary>
        private static readonly Regex PatternAttribute = new Regex("^[0-9a-f]{8}$");

        /// <summary>
        /// Converts a hex string into a 32-bits bit array.
        /// </summary>
        /// <param name="hexAttributeString">An eight-digits hex string such as '0a12c000'.</param>
        /// <returns>Returns a 32-bit bit array.</returns>
        public static BitArray CreateBitArray(string hexAttributeString)
        {
            Validation.RequireNonNull(hexAttributeString, "hexAttributeString cannot be null.");

            if (!PatternAttribute.IsMatch(hexAttributeString))
            {
                throw new ArgumentException("hexAttributeString should be a 8-digits hex-encoded string.");
            }

            uint value = uint.Parse(hexAttributeString, NumberStyles.HexNumber);
            BitArray attributeBitArray = CreateEmptyBitArray();
            // Each index is tested against the parsed number: '00000012' is 18, which sets indexes
            // 1 and 4.
            for (int index = 0; index < attributeBitArray.Length; index++)
            {
                // For index 31 the shifted mask is a negative int, but the masked result is still
                // non-zero when that bit is set, so the top bit is read as well.
                bool bit = ((int) (value & (1 << index))) != 0;
                attributeBitArray[index] = bit;
            }

            return attributeBitArray;
        }

        internal static BitArray CreateEmptyBitArray()
        {
            return new BitArray(NumberOfBits);
        }


        public static bool GetBoolean(BitArray attributeBitArray, int index)
        {
            return GetInteger(attributeBitArray, index, index) == 1;
        }

        internal static bool GetBoolean(BitArray attributeBitArray, AttributeV2 attribute)
        {
            // A flag occupies one bit, so only the start index is read, and the result is true
            // only when that bit is 1.
            return GetBoolean(attributeBitArray, attribute.GetStartIndex());
        }

        public static int GetInteger(BitArray attributeBitArray, int lowerBound, int upperBound)
        {
            if (IsIndexOutOfBounds(lowerBound, upperBound))
            {
                throw new IndexOutOfRangeException("Index should be in the range of [0,32)");
            }

            int result = 0;
            // The bit at lowerBound becomes the least significant bit of the result: for bits
            // 16..19 of '000a0000', indexes 17 and 19 are set, giving 2 + 8 = 10.
            for (int i = 0; i <= (upperBound - lowerBound); i++)
            {
                if (attributeBitArray[i + lowerBound])
                {
                    result += (1 << i);
                }
            }

            return result;
        }

        internal static int GetInteger(BitArray attributeBitArray, AttributeV2 attribute)
        {
            return GetInteger(attributeBitArray, attribute.GetStartIndex(), attribute.GetEndIndex());
        }

        internal static void SetBitPositionsForValue(BitArray attributeBitArray, bool value,
            AttributeV2 attribute)
        {
            int lowerBound = attribute.GetStartIndex();
            int upperBound = attribute.GetEndIndex();
            if (IsIndexOutOfBounds(lowerBound, upperBound))
            {
                throw new IndexOutOfRangeException("Index should be in the range of [0,32)");
            }

            // For a flag the start and end indexes are the same, so exactly one bit is written.
            attributeBitArray[lowerBound] = value;
        }

        internal static void SetBitPositionsForValue(BitArray attributeBitArray, int value,
            AttributeV2 attribute)
        {
            int lowerBound = attribute.GetStartIndex();
            int upperBound = attribute.GetEndIndex();

            if (IsIndexOutOfBounds(lowerBound, upperBound))
            {
                throw new IndexOutOfRangeException("Index should be in the range of [0,32)");
            }

            // Convert.ToByte throws OverflowException for values outside 0..255. The byte's eight
            // bits are enough for the widest field, SchemaRevision at 24..31.
            BitArray binaryValue = new BitArray(new[] {Convert.ToByte(value)});

            // Only the field's width is copied, so higher bits of value are dropped: writing 9 to
            // MetricBusinessType (8..10) stores 1.
            for (int index = lowerBound; index <= upperBound; index++)
            {
                attributeBitArray[index] = binaryValue[index - lowerBound];
            }
        }

        internal static string GetAttributesHexString(BitArray attributeBitArray)
        {
            int[] hexAttributes = new int[1];
            // CopyTo puts index 0 into the lowest bit of the int, which matches the order used by
            // CreateBitArray. With bit 31 set the int is negative, and 'x8' still prints eight
            // digits, such as '80000000'.
            attributeBitArray.CopyTo(hexAttributes, 0);
            return hexAttributes[0].ToString("x8");
        }

        private static bool IsIndexOutOfBounds(int lowerBound, int upperBound)
        {
            return lowerBound < 0 || lowerBound >= NumberOfBits ||
                   upperBound < 0 || upperBound >= NumberOfBits || lowerBound > upperBound;
        }
    }
}
