/*
 * Wraps a block list and replaces null with an empty list, so BlockList is never null.
 */
using System.Collections.Generic;

namespace CyneDex.Configuration
{
    internal class MetricsBlockListConfiguration
    {
        public MetricsBlockListConfiguration( IList<BlockListItem> blockList )
        {
            // The caller's list is stored by reference, so later changes to it show here.
            BlockList = blockList ?? new List<BlockListItem>();
        }

        public IList<BlockListItem> BlockList { get; }
    }
}
