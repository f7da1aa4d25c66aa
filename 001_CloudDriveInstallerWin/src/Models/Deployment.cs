using Newtonsoft.Json;

namespace CloudDrive.Installer.Win.Models
{
    /// <summary>
    /// The install deployment that the deployment web service answers for this device.
    /// </summary>
    public class Deployment
    {
        [JsonProperty("sourceUrl")]
        public string SourceUrl { get; set; }

        [JsonProperty("manifestUrl")]
        public string ManifestUrl { get; set; }
    }
}
