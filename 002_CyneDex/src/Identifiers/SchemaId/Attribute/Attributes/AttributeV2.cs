namespace CyneDex.Identifiers.SchemaId.Attribute.Attributes
{
    using System;

    /// <summary>
    /// An enumeration of attribute properties.
    /// Members have implicit ordinal values, so inserting or reordering changes any stored numeric
    /// value.
    /// </summary>
    public enum AttributeV2
    {
        /// <summary>
        /// Declaration order does not set bit positions. GetStartIndex and GetEndIndex do.
        /// </summary>
        AllowDsnInfo,
        AllowCustomerInfo,
        AllowChildProfile,
        ExemptFromOptOut,
        MetricBusinessType,
        UploadPriority,
        StoragePriority,
        SchemaRevision
    }


    /// <summary>
    /// Version 2 layout: flags at bits 0, 1, 4 and 5; business type 8..10; upload priority 16..19;
    /// storage priority 20..23; revision 24..31. Bits 2, 3, 6, 7 and 11..15 are unassigned.
    /// </summary>
    public static class AttributeV2Methods
    {
        /// <summary>
        /// Retrieves the start index of the space allocated within the attribute bit-array for the given
        /// <see cref="AttributeV2"/> property.
        /// </summary>
        /// <param name="attribute"></param>
        /// <returns>
        /// The bit index at which the values for the given attribute begin. For instance, <see cref="AttributeV2.AllowChildProfile"/>
        /// starts at index 4.
        /// </returns>
        public static int GetStartIndex(this AttributeV2 attribute)
        {
            // A new member needs a case in both switches, or it throws
            // ArgumentOutOfRangeException. Ranges must not overlap, and integer fields must stay
            // within 8 bits for the writer.
            switch (attribute)
            {
                case AttributeV2.AllowDsnInfo:
                    return 0;
                case AttributeV2.AllowCustomerInfo:
                    return 1;
                case AttributeV2.AllowChildProfile:
                    return 4;
                case AttributeV2.ExemptFromOptOut:
                    return 5;
                case AttributeV2.MetricBusinessType:
                    return 8;
                case AttributeV2.UploadPriority:
                    return 16;
                case AttributeV2.StoragePriority:
                    return 20;
                case AttributeV2.SchemaRevision:
                    return 24;
            }

            throw new ArgumentOutOfRangeException(nameof(attribute), attribute, null);
        }

        /// <summary>
        /// Retrieves the end index of the space allocated within the attribute bit-array for the given
        /// <see cref="AttributeV2"/> property.
        /// </summary>
        /// <param name="attribute"></param>
        /// <returns>
        /// The bit index at which the values for the given attribute end. For instance, <see cref="AttributeV2.UploadPriority"/>
        /// ends at index 19.
        /// </returns>
        public static int GetEndIndex(this AttributeV2 attribute)
        {
            // End indexes are inclusive and equal the start for single-bit flags, giving widths 3,
            // 4, 4 and 8 for the integer fields.
            switch (attribute)
            {
                case AttributeV2.AllowDsnInfo:
                    return 0;
                case AttributeV2.AllowCustomerInfo:
                    return 1;
                case AttributeV2.AllowChildProfile:
                    return 4;
                case AttributeV2.ExemptFromOptOut:
                    return 5;
                case AttributeV2.MetricBusinessType:
                    return 10;
                case AttributeV2.UploadPriority:
                    return 19;
                case AttributeV2.StoragePriority:
                    return 23;
                case AttributeV2.SchemaRevision:
                    return 31;
            }

            throw new ArgumentOutOfRangeException(nameof(attribute), attribute, null);
        }
    }
}
