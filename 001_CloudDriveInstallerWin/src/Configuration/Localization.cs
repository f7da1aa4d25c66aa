using System.Globalization;

namespace CloudDrive.Installer.Win.Configuration
{
    public static class Localization
    {
        /// <summary>
        /// The customer's region, as the two-letter code of the machine's current region settings.
        /// </summary>
        public static string AmazonRegion => RegionInfo.CurrentRegion.TwoLetterISORegionName;
    }
}
