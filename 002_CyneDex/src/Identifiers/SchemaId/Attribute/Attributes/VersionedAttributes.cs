/*
 * Holds decoded attribute values in two separate maps keyed by AttributeV2, one for flags and one
 * for integer fields. Setters add or overwrite an entry. Getters throw InvalidOperationException
 * when the attribute was never set in that map, so a value stored with SetIntegerValue is not
 * found by GetBooleanValue.
 */
namespace CyneDex.Identifiers.SchemaId.Attribute.Attributes
{
    using System;
    using System.Collections.Generic;

    internal class VersionedAttributes
    {
        private readonly IDictionary<AttributeV2, bool> _booleanMap = new Dictionary<AttributeV2, bool>();
        private readonly IDictionary<AttributeV2, int> _integerMap = new Dictionary<AttributeV2, int>();

        public bool GetBooleanValue(AttributeV2 attribute)
        {
            if (_booleanMap.TryGetValue(attribute, out bool result))
            {
                return result;
            }

            throw new InvalidOperationException($"Unexpected value: {attribute}");
        }

        public int GetIntegerValue(AttributeV2 attributeV2)
        {
            if (_integerMap.TryGetValue(attributeV2, out int result))
            {
                return result;
            }

            throw new InvalidOperationException($"Unexpected value {attributeV2}");
        }


        public void SetBooleanValue(AttributeV2 attributeV2, bool value)
        {
            _booleanMap[attributeV2] = value;
        }

        public void SetIntegerValue(AttributeV2 attributeV2, int value)
        {
            _integerMap[attributeV2] = value;
        }
    }
}
