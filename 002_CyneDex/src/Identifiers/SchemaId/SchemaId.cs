namespace CyneDex.Identifiers.SchemaId
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using global::CyneDex.Identifiers.SchemaId.Attribute.Attributes;
    using global::CyneDex.Identifiers.SchemaId.Attribute.Parser;
    using global::CyneDex.Utils;
    using Version2AttributesParser = Attribute.Parser.Version2AttributesParser;

    /// <summary>
    /// Represents a reference to a Schema defined for a MetricGroup.
    /// </summary>
    [DebuggerDisplay("{MetricSchemaId}")]
    internal class SchemaId
    {
        /// <summary>
        /// Gets the luid assigned to the schema.
        /// </summary>
        public string Identifier { get; private set; }

        /// <summary>
        /// Gets the schema format version.
        /// </summary>
        public int FormatVersion { get; private set; }

        /// <summary>
        /// Gets the schema attributes.
        /// </summary>
        public VersionedAttributes VersionedAttributes { get; private set; }

        /// <summary>
        /// Gets the control bits by combinining <see cref="FormatVersion"/> and <see cref="VersionedAttributes"/>.
        /// </summary>
        public string ControlBits => GetControlBits(FormatVersion, VersionedAttributes);

        /// <summary>
        /// Gets the metric schema ID by combining <see cref="Identifier"/>, <see cref="FormatVersion"/> and <see cref="VersionedAttributes"/>.
        /// </summary>
        public string MetricSchemaId => GetMetricSchemaId(Identifier, FormatVersion, VersionedAttributes);

        /// <summary>
        /// Initializes an instance of the <see cref="SchemaId"/> class from the concatenated <paramref name="schemaId"/>
        ///
        /// </summary>
        /// <param name="schemaId">A schema ID format in "<i>luid</i>/<i>version</i>/<i>controlBits</i>".</param>
        /// <exception cref="ArgumentNullException">
        /// No schema ID was provided.
        /// </exception>
        public SchemaId(string schemaId)
        {
            // Order matters: split first, then parse the version, then decode the bits, because
            // decoding depends on the version.
            Validation.RequireNonNull(schemaId, "Metric Schema ID cannot be empty.");

            string[] schemaIdParts = SplitMetricSchemaId(schemaId);
            string luid = schemaIdParts[0];
            // Throws FormatException for a non-numeric or empty version and OverflowException past
            // int range. This constructor applies no pattern of its own.
            int formatVersion = int.Parse(schemaIdParts[1]);
            string controlBits = schemaIdParts[2];

            // Only version 2 is decoded. Any other version throws NotSupportedException before any
            // field is set.
            VersionedAttributes attributes = ParseControlBits(formatVersion, controlBits);
            Initialize(luid, formatVersion, attributes);
        }

        /// <summary>
        /// Initializes an instance of the <see cref="SchemaId"/> class from schema ID parts.
        /// </summary>
        /// <param name="identifier">luid portion of a schema ID.</param>
        /// <param name="formatVersion">version portion of a schema ID.</param>
        /// <param name="versionedAttributes">schema attributes</param>
        public SchemaId(string identifier, int formatVersion, VersionedAttributes versionedAttributes)
        {
            // This overload checks nothing. The attributes must hold every version 2 field, or
            // ControlBits, ToString and Equals throw InvalidOperationException when they encode
            // them.
            Initialize(identifier, formatVersion, versionedAttributes);
        }

        private void Initialize(string identifier, int formatVersion, VersionedAttributes versionedAttributes)
        {
            Identifier = identifier;
            FormatVersion = formatVersion;
            VersionedAttributes = versionedAttributes;
        }

        /// <summary>
        /// Version 2 is the only format handled. GetControlBits follows the same rule, so parsing
        /// and rendering always agree on which versions work.
        /// </summary>
        internal static VersionedAttributes ParseControlBits(int formatVersion, string controlBits)
        {
            Validation.RequireNonNull(controlBits, "controlBits cannot be null");

            if (formatVersion == 2)
            {
                return Version2AttributesParser.ParseAttributes(controlBits);
            }

            throw new NotSupportedException("Format version is not supported.");
        }

        /// <summary>
        /// Splits metric schema ID into schema ID components.
        /// </summary>
        /// <param name="schemaId">A schema ID format in "<i>luid</i>/<i>version</i>/<i>controlBits</i>".</param>
        /// <returns>A schema ID components.</returns>
        /// <exception cref="ArgumentNullException">
        /// No schema ID was provided.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The format of the schema ID is invalid.
        /// </exception>
        private static string[] SplitMetricSchemaId(string schemaId)
        {
            Validation.RequireNonNull(schemaId, "Metric Schema ID cannot be empty.");

            // A trailing slash or an extra segment gives a count other than 3 and is rejected.
            // Empty segments pass this check: "a//b" splits into three parts and then fails in
            // int.Parse.
            string[] parts = schemaId.Split('/');
            if (parts.Length != 3)
            {
                throw new ArgumentException("SchemeId string should have a format of luid/version/controlBits");
            }

            return parts;
        }

        internal static string GetControlBits(int formatVersion, VersionedAttributes versionedAttributes)
        {
            if (formatVersion == 2)
            {
                return Version2AttributesParser.GetAttributesHexString(versionedAttributes);
            }

            throw new NotSupportedException("Format version is not supported.");
        }

        private static string GetMetricSchemaId(string luid, int formatVersion, VersionedAttributes versionedAttributes)
        {
            // e.g. luid "ab12", version 2 and attributes with only AllowDsnInfo set give
            // "ab12/2/00000001".
            StringBuilder sb = new StringBuilder();
            sb.Append(luid).Append('/');
            sb.Append(formatVersion).Append('/');
            sb.Append(GetControlBits(formatVersion, versionedAttributes));
            return sb.ToString();
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj?.GetType() != GetType()) return false;
            SchemaId other = (SchemaId)obj;
            // Compares the encoded bits, not the attribute objects, so two instances with
            // separately built but equal attributes are equal. ControlBits re-encodes on every
            // call.
            return Identifier == other.Identifier && FormatVersion == other.FormatVersion
                                                  && ControlBits == other.ControlBits;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the same three values Equals compares, so equal objects get equal hashes.
            return (Identifier, FormatVersion, ControlBits).GetHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return GetMetricSchemaId(Identifier, FormatVersion, VersionedAttributes);
        }
    }
}
