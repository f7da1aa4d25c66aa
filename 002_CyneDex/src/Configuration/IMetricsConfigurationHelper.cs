/*
 * Exposes the current configuration sections, from validation limits to upload settings, along
 * with a setter that takes a parsed JSON object.
 */
using Newtonsoft.Json.Linq;

namespace CyneDex.Configuration
{
    /// <summary>
    /// Interface for fetching configurations
    /// </summary>
    interface IMetricsConfigurationHelper
    {
        ValidationConfiguration ValidationConfiguration { get; }
        /// <summary>
        /// The builder reads ThrottleSwitch from this section once, at build time, and a value of 1
        /// turns throttling on.
        /// </summary>
        ThrottleConfiguration ThrottleConfiguration { get; }
        SamplingConfiguration SamplingConfiguration { get; }
        DenyListConfiguration DenyListConfiguration { get; }
        StorageConfiguration StorageConfiguration { get; }
        UploadConfiguration UploadConfiguration { get; }
        MetricsBlockListConfiguration BlockListConfiguration { get; }

        void SetMetricsConfiguration(JObject jsonObject);
    }
}
