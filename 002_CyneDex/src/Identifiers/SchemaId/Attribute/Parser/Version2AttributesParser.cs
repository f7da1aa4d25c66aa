/*
 * Maps the version 2 attribute layout between a hex string and a VersionedAttributes instance.
 * ParseAttributes validates the string through CreateBitArray, then stores the four single-bit
 * flags as booleans and the four multi-bit fields as integers. GetAttributesHexString writes the
 * same eight entries into an empty 32-bit array and formats it back to hex. Bits that no attribute
 * covers (2, 3, 6, 7 and 11 to 15) are not kept, so '0000000c' parses to all false and zero and
 * writes back as '00000000'.
 */
namespace CyneDex.Identifiers.SchemaId.Attribute.Parser
{
    using System;
    using global::CyneDex.Identifiers.SchemaId.Attribute.Attributes;

    internal static class Version2AttributesParser
    {
        /// <summary>
        /// Parses hexAttributesString to VersionedAttributes.
        /// </summary>
        /// <param name="hexAttributesString">hex-encoded-str for version_2 attributes</param>
        /// <returns>an instance of VersionedAttributes</returns>
        public static VersionedAttributes ParseAttributes(string hexAttributesString)
        {
            VersionedAttributes versionedAttributes = new VersionedAttributes();
            // Throws for a null string, or for one that is not eight lowercase hex digits, before
            // any attribute is stored.
            var attributeBitArray = BaseAttributesParser.CreateBitArray(hexAttributesString);
            Utils.Validation.RequireNonNull(attributeBitArray, "attributeBitArray cannot be null");
            Utils.Validation.RequireNonNull(versionedAttributes, "attributes cannot be null");

            versionedAttributes.SetBooleanValue(AttributeV2.AllowDsnInfo,
                BaseAttributesParser.GetBoolean(attributeBitArray, AttributeV2.AllowDsnInfo));

            versionedAttributes.SetBooleanValue(AttributeV2.AllowCustomerInfo,
                BaseAttributesParser.GetBoolean(attributeBitArray, AttributeV2.AllowCustomerInfo));

            versionedAttributes.SetBooleanValue(AttributeV2.AllowChildProfile,
                BaseAttributesParser.GetBoolean(attributeBitArray, AttributeV2.AllowChildProfile));

            versionedAttributes.SetBooleanValue(AttributeV2.ExemptFromOptOut,
                BaseAttributesParser.GetBoolean(attributeBitArray, AttributeV2.ExemptFromOptOut));

            // Integer fields keep the range of their own bit width: MetricBusinessType 0..7,
            // UploadPriority and StoragePriority 0..15, SchemaRevision 0..255.
            versionedAttributes.SetIntegerValue(AttributeV2.MetricBusinessType,
                BaseAttributesParser.GetInteger(attributeBitArray, AttributeV2.MetricBusinessType));

            versionedAttributes.SetIntegerValue(AttributeV2.UploadPriority,
                BaseAttributesParser.GetInteger(attributeBitArray, AttributeV2.UploadPriority));

            versionedAttributes.SetIntegerValue(AttributeV2.StoragePriority,
                BaseAttributesParser.GetInteger(attributeBitArray, AttributeV2.StoragePriority));

            versionedAttributes.SetIntegerValue(AttributeV2.SchemaRevision,
                BaseAttributesParser.GetInteger(attributeBitArray, AttributeV2.SchemaRevision));

            return versionedAttributes;
        }

        public static string GetAttributesHexString(VersionedAttributes attributes)
        {
            // All eight attributes must already be set, because each getter throws
            // InvalidOperationException for a missing entry. A null attributes throws
            // NullReferenceException at the first getter.
            var attributeBitArray = BaseAttributesParser.CreateEmptyBitArray();
            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetBooleanValue(AttributeV2.AllowDsnInfo), AttributeV2.AllowDsnInfo);

            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetBooleanValue(AttributeV2.AllowCustomerInfo), AttributeV2.AllowCustomerInfo);

            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetBooleanValue(AttributeV2.AllowChildProfile), AttributeV2.AllowChildProfile);

            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetBooleanValue(AttributeV2.ExemptFromOptOut), AttributeV2.ExemptFromOptOut);

            // An integer wider than its field loses its upper bits, and a value outside 0..255
            // throws OverflowException during the byte conversion.
            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetIntegerValue(AttributeV2.MetricBusinessType), AttributeV2.MetricBusinessType);

            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetIntegerValue(AttributeV2.UploadPriority), AttributeV2.UploadPriority);

            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetIntegerValue(AttributeV2.StoragePriority), AttributeV2.StoragePriority);

            BaseAttributesParser.SetBitPositionsForValue(attributeBitArray,
                attributes.GetIntegerValue(AttributeV2.SchemaRevision), AttributeV2.SchemaRevision);

            // Parsing '00000012' and writing it back gives '00000012' again: AllowCustomerInfo and
            // AllowChildProfile are true, and everything else is false or 0.
            return BaseAttributesParser.GetAttributesHexString(attributeBitArray);
        }
    }
}
