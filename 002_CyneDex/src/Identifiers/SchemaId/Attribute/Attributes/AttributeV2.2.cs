using System;

namespace CyneDex.Identifiers.SchemaId.Attribute.Attributes {
    /// <summary>
    /// Members have implicit ordinal values, so inserting or reordering changes any stored numeric
    /// value.
    /// </summary>
    public enum AttributeV2
    {
        AllowDsnInfo,
        AllowCustomerInfo,
        AllowChildProfile,
        ExemptFromOptOut,
        MetricBusinessType,
        UploadPriority,
        StoragePriority,
        SchemaRevision,
    }
}
