/*
 * Identifies one block-list entry by a group id and an optional schema id. Value equality lets
 * equal entries match in comparisons, sets and dictionary keys, and the JSON property names come
 * from shared constants.
 */
using Newtonsoft.Json;

namespace CyneDex.Configuration
{
    internal class BlockListItem
    {
        [JsonProperty(MetricsConfigurationConstants.BlockListGroup)]
        public string GroupId { get; }
        [JsonProperty(MetricsConfigurationConstants.BlockListSchema)]
        public string SchemaId { get; }

        public BlockListItem( string groupId, string schemaId = null )
        {
            GroupId = groupId;
            SchemaId = schemaId;
        }

        /// <summary>
        /// Weights the group hash by 31 and the schema hash by 19, and a null schema adds 0. A null
        /// GroupId throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return GroupId.GetHashCode() * 31 + ( SchemaId?.GetHashCode() ?? 0 ) * 19;
        }

        public override bool Equals(object obj)
        {
            if ( !( obj is BlockListItem ) )
            {
                return false;
            }

            if( ReferenceEquals( this, obj ) )
            {
                return true;
            }

            var other = (BlockListItem) obj;

            // String == compares by value, and two null schema ids count as equal.
            return this.GroupId == other.GroupId && this.SchemaId == other.SchemaId;
        }
    }
}
