/*
 * Maps each Predefined value to the reserved key string it is stored under in a metric event.
 * Every key begins with an underscore. Custom keys are rejected when they start with one, so
 * predefined keys cannot collide with keys that callers add.
 */
using System;

namespace CyneDex.Api
{
    public static class PredefinedMethods
    {
        public static string GetKey(this Predefined predefined)
        {
            switch (predefined)
            {
                case Predefined.SoftwareVersion: return "_softwareVersion";
                case Predefined.SoftwareVersionFingerprint: return "_softwareVersionFingerprint";
                case Predefined.OsFileTag: return "_osFileTag";
                case Predefined.BuildType: return "_buildType";
                case Predefined.Platform: return "_platform";
                case Predefined.Model: return "_model";
                case Predefined.Hardware: return "_hardware";
                case Predefined.DeviceType: return "_deviceType";
                case Predefined.DeviceId: return "_deviceId";
                case Predefined.CustomerId: return "_customerId";
                // The key is spelled with a capital P in "Place", unlike the enum member name.
                case Predefined.MarketplaceId: return "_marketPlaceId";
                case Predefined.CountryOfResidence: return "_countryOfResidence";
                case Predefined.DeviceLanguage: return "_deviceLanguage";
                case Predefined.OtaGroupName: return "_otaGroupName";
                case Predefined.TimeZone: return "_timeZone";
                // MetricEvent.AddPredefined checks Enum.IsDefined before calling GetKey, so only
                // other callers can reach this throw.
                default: throw new ArgumentException($"Invalid predefined key used {predefined}");
            }
        }
    }
}
