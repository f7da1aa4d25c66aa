/*
 * Decides whether a metric event is blocked by the configured block list, which can block a whole
 * group or single schemas within a group. The list is turned into lookup sets, which are rebuilt
 * only when the configuration returns a different list object.
 */
using System.Collections.Generic;
using CyneDex.Api;
using CyneDex.Configuration;

namespace CyneDex.Validator
{
    internal class BlockListValidator
    {
        private readonly IMetricsConfigurationHelper _configurationHelper;

        private IList<BlockListItem> _latestBlockList;
        private ISet<string> _blockedGroups;
        private IDictionary<string, ISet<string>> _blockedSchemata;

        public BlockListValidator(
            IMetricsConfigurationHelper configurationHelper
        )
        {
            _configurationHelper = configurationHelper;
            _blockedGroups = new HashSet<string>();
            _blockedSchemata = new Dictionary<string, ISet<string>>();
            RefreshBlockListIfNeeded();
        }

        private void RefreshBlockListIfNeeded()
        {
            // With no configuration, a new empty list is made on each call, so the reference check
            // below fails and empty sets are rebuilt every time.
            var blockList = _configurationHelper.BlockListConfiguration?.BlockList
                            ?? new List<BlockListItem>();

            if (blockList == _latestBlockList)
            {
                // block list hasn't changed since last refresh
                return;
            }

            _blockedGroups = new HashSet<string>();
            _blockedSchemata = new Dictionary<string, ISet<string>>();

            foreach (var blockListItem in blockList)
            {
                // An item without a schema blocks its whole group. For example, group G with
                // schema S blocks only S within G, while G alone blocks every schema in G.
                if (blockListItem.SchemaId == null)
                {
                    _blockedGroups.Add(blockListItem.GroupId);
                    continue;
                }

                if (!_blockedSchemata.TryGetValue(blockListItem.GroupId, out var blockedSchemata))
                {
                    blockedSchemata = new HashSet<string>();
                    _blockedSchemata.Add(blockListItem.GroupId, blockedSchemata);
                }

                blockedSchemata.Add(blockListItem.SchemaId);
            }

            _latestBlockList = blockList;
        }

        /// <summary>
        /// Refreshes first so a changed list applies to this event. An event is blocked when its
        /// group is blocked outright or its schema is listed for that group.
        /// </summary>
        internal bool IsValid(MetricEvent metricEvent)
        {
            RefreshBlockListIfNeeded();

            var groupId = metricEvent.MetricGroupId;
            var schemaId = metricEvent.SchemaId;

            if (_blockedGroups.Contains(groupId))
            {
                return false;
            }

            if (_blockedSchemata.TryGetValue(groupId, out var schemata) &&
                schemata.Contains(schemaId)
            )
            {
                return false;
            }


            return true;
        }
    }
}
