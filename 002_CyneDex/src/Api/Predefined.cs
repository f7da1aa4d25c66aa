using System;

namespace CyneDex.Api
{
    /// <summary>
    /// The predefined key for MetricEvents
    /// </summary>
    public enum Predefined
    {
        /// <summary>
        /// Device software version
        /// </summary>
        SoftwareVersion,

        /// <summary>
        /// Fingerprint of device software version
        /// </summary>
        SoftwareVersionFingerprint,

        /// <summary>
        /// OS file tag
        /// </summary>
        OsFileTag,

        /// <summary>
        /// Build type of the device
        /// </summary>
        BuildType,

        /// <summary>
        /// Device platform
        /// </summary>
        Platform,

        /// <summary>
        /// Device model
        /// </summary>
        Model,

        /// <summary>
        /// Device hardware
        /// </summary>
        Hardware,

        /// <summary>
        /// Device GPSR type
        /// </summary>
        DeviceType,

        /// <summary>
        /// Device identifier
        /// </summary>
        DeviceId,

        /// <summary>
        /// Device customer profile identifier
        /// </summary>
        CustomerId,

        /// <summary>
        /// Marketplace identifier
        /// </summary>
        MarketplaceId,

        /// <summary>
        /// Device customer's country
        /// </summary>
        CountryOfResidence,

        /// <summary>
        /// Device language
        /// </summary>
        DeviceLanguage,

        /// <summary>
        /// OtaGroupName, not available before Android Nougat, i.e., API level <= 25
        /// </summary>
        OtaGroupName,

        /// <summary>
        /// TimeZone of OTA Date, in Ion timestamp format (type short)
        /// </summary>
        TimeZone,
    }
}
