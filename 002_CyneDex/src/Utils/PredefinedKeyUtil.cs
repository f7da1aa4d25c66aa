/*
 * Resolves predefined metric keys to string values, drawing on customer-supplied device hooks, the
 * runtime environment and a local key-value store. Device and customer IDs depend on the metric's
 * schema: when its attributes allow it, the customer-provided identifier is returned, otherwise a
 * generated anonymous ID is used. Anonymous IDs are cached in memory and persisted with a
 * generation timestamp. They are replaced when the constructor found that timestamp more than
 * about thirty days old. Keys with no source here yield UNSUPPORTED, and missing hook values yield
 * UNKNOWN.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyneDex.Api;
using static CyneDex.Api.Predefined;
using static CyneDex.Identifiers.SchemaId.Attribute.Attributes.AttributeV2;

namespace CyneDex.Utils
{
    /// <summary>
    /// Runtime singleton class for maintaining the predefined key values.
    /// </summary>
    internal class PredefinedKeyUtil
    {
        private const string Tag = nameof(PredefinedKeyUtil);

        /// <summary>
        /// Returned for keys the switch does not handle and when a customer hook supplies no value.
        /// </summary>
        private const string Unknown = "UNKNOWN";

        /// <summary>
        /// Following 4 fields are mainly used for creating anonymous IDs aka obfuscated IDs.
        /// Metrics are categorized into:
        /// 1. ones requiring non-anonymous IDs - where actual deviceID/customerID are used
        ///    e.g. crash and non_fatal metrics
        /// 2. ones requiring anonymous IDs - where the obfuscated  are used.
        /// 3. ones that could toggle between the two behavior, defaulting to the former.
        ///    e.g. transaction metric.
        /// </summary>
        private const string AnonymousDeviceIdName = "AnonymousDeviceId";

        private const string AnonymousCustomerIdName = "AnonymousCustomerId";
        private const string AnonymousDeviceIdGenerationTimestampName = "AnonymousDeviceIdGenerationTimestamp";
        private const string AnonymousCustomerIdGenerationTimestampName = "AnonymousCustomerIdGenerationTimestamp";
        private const string AnonymousIdPrefix = "minerva.";
        private const long MonthInMilliseconds = 2592000000L; // ~ 30 days
        /// <summary>
        /// In-memory cache of the anonymous device ID; once set, it is returned without consulting
        /// storage or the rotation flag.
        /// </summary>
        private string _anonymousDeviceId;
        private string _anonymousCustomerId;
        /// <summary>
        /// Computed once in the constructor and cleared after a new ID is generated, so an instance
        /// rotates each ID at most once.
        /// </summary>
        private bool _shouldResetAndRotateAnonymousDeviceId;
        private bool _shouldResetAndRotateAnonymousCustomerId;

        /// <summary>
        /// Returned for keys that this class has no source for, such as model and hardware.
        /// </summary>
        private const string Unsupported = "UNSUPPORTED";

        /// <summary>
        /// Customer-specified hooks
        /// </summary>
        private readonly ICustomDeviceUtil _customDeviceUtil;

        //Storage and Infrastructure
        private readonly LocalKeyValueStorage _localKeyValueStorage;

        /// <summary>
        /// Both arguments are required; the rotation flags are decided here, so the age check uses
        /// the time of construction, not the time of each lookup.
        /// </summary>
        public PredefinedKeyUtil(LocalKeyValueStorage localKeyValueStorage, ICustomDeviceUtil customDeviceUtil)
        {
            Validation.RequireNonNull(localKeyValueStorage, "parameter localKeyValueStorage cannot be null");
            Validation.RequireNonNull(customDeviceUtil, "parameter customDeviceUtil cannot be null");
            _localKeyValueStorage = localKeyValueStorage;
            _customDeviceUtil = customDeviceUtil;
            SetResetAndRotateAnonymousIds();
        }

        private void SetResetAndRotateAnonymousIds()
        {
            // A missing or unparsable stored timestamp leaves 0, so the age check treats the ID as
            // expired and a new one is generated on first use.
            var pastDeviceIdEpochTimeMillis = 0L;
            long.TryParse(_localKeyValueStorage.Get(AnonymousDeviceIdGenerationTimestampName),
                out pastDeviceIdEpochTimeMillis);
            var pastCustomerIdEpochTimeMillis = 0L;
            long.TryParse(_localKeyValueStorage.Get(AnonymousCustomerIdGenerationTimestampName),
                out pastCustomerIdEpochTimeMillis);
            var currentTimeMillis = TimeHelper.GetCurrentEpoch();
            // A gap of 3,000,000,000 ms (about 34.7 days) exceeds 2,592,000,000, so rotation is
            // due; a gap exactly equal to the limit does not trigger it.
            if (currentTimeMillis - pastDeviceIdEpochTimeMillis > MonthInMilliseconds)
                _shouldResetAndRotateAnonymousDeviceId = true;
            else
                _shouldResetAndRotateAnonymousDeviceId = false;
            if (currentTimeMillis - pastCustomerIdEpochTimeMillis > MonthInMilliseconds)
                _shouldResetAndRotateAnonymousCustomerId = true;
            else
                _shouldResetAndRotateAnonymousCustomerId = false;
        }

        /// <summary>
        ///  Returns the corresponding predefined key value to given key
        /// </summary>
        /// <param name="predefinedKey"> the predefined key for which the value is to be returned</param>
        /// <param name="metricSchemaId">required for anonymous and non-anonymous deviceID/customerID</param>
        public string GetPredefinedValue(global::CyneDex.Api.Predefined predefinedKey, string metricSchemaId)
        {
            // The schema ID is used only for DeviceId and CustomerId; any key not listed falls
            // through to UNKNOWN.
            switch (predefinedKey)
            {
                case SoftwareVersion:
                    return GetSoftwareVersion();
                case SoftwareVersionFingerprint:
                    return GetSoftwareVersionFingerprint();
                case OsFileTag:
                    return GetOsFileTag();
                case BuildType:
                    return GetBuildType();
                case Platform:
                    return GetPlatform();
                case Model:
                    return GetModel();
                case Hardware:
                    return GetHardware();
                case DeviceType:
                    return GetDeviceType();
                case DeviceId:
                    return GetDeviceId(metricSchemaId);
                case CustomerId:
                    return GetCustomerId(metricSchemaId);
                case MarketplaceId:
                    return GetMarketPlaceId();
                case CountryOfResidence:
                    return GetCountryOfResidence();
                case DeviceLanguage:
                    return GetDeviceLanguage();
                case OtaGroupName:
                    return GetOtaGroupName();
                case Predefined.TimeZone:
                    return GetTimeZone();
                default:
                    return Unknown;
            }
        }

        private string GetSoftwareVersion()
        {
            // A null hook value maps to UNKNOWN; an empty string is returned as is.
            return _customDeviceUtil.SoftwareVersion ?? Unknown;
        }

        private string GetSoftwareVersionFingerprint()
        {
            return Unsupported;
        }

        private string GetOsFileTag()
        {
            return Unsupported;
        }

        private string GetBuildType()
        {
            return _customDeviceUtil.BuildType ?? Unknown;
        }

        private string GetPlatform()
        {
            // Name of the PlatformID enum value, e.g. Win32NT on Windows.
            return Environment.OSVersion.Platform.ToString();
        }

        private string GetModel()
        {
            return Unsupported;
        }

        private string GetHardware()
        {
            return Unsupported;
        }


        private string GetCountryOfResidence()
        {
            return Unsupported;
        }

        private string GetDeviceLanguage()
        {
            // Two-letter ISO 639-1 code of the installed UI culture, e.g. "en"; it reflects the OS
            // installation, not the current thread's culture.
            return CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
        }

        private string GetOtaGroupName()
        {
            return Unsupported;
        }

        private string GetTimeZone()
        {
            // Identifier of the local time zone, whose format depends on the OS (Windows IDs
            // versus IANA names).
            return TimeZoneInfo.Local.Id;
        }

        private string GetDeviceType()
        {
            return _customDeviceUtil.DeviceType ?? Unknown;
        }

        private string GetMarketPlaceId()
        {
            return Unsupported;
        }

        private string GetDeviceId(string metricSchemaId)
        {
            // Parses the schema ID to read its versioned attributes; the attribute decides between
            // the customer's real device ID and the anonymous one.
            var schemaId = new global::CyneDex.Identifiers.SchemaId.SchemaId(metricSchemaId);
            if (schemaId.VersionedAttributes.GetBooleanValue(AllowDsnInfo)) return GetNonAnonymousDeviceId();

            return GetAnonymousDeviceId();
        }

        private string GetCustomerId(string metricSchemaId)
        {
            var schemaId = new global::CyneDex.Identifiers.SchemaId.SchemaId(metricSchemaId);
            // Same rule as for the device ID, using the AllowCustomerInfo attribute.
            if (schemaId.VersionedAttributes.GetBooleanValue(AllowCustomerInfo)) return GetNonAnonymousCustomerId();

            return GetAnonymousCustomerId();
        }

        private string GetNonAnonymousDeviceId()
        {
            // Exceptions from the customer hook are logged and produce null, while a null or empty
            // value produces UNKNOWN.
            try
            {
                var nonAnonymousDeviceId = _customDeviceUtil.NonAnonymousDeviceId;
                if (string.IsNullOrEmpty(nonAnonymousDeviceId))
                {
                    CyneDex.Log.Information("PredefinedKeyUtil Non_anonymous deviceId passed by customer is empty, replace to UNKNOWN as it's value");

                    return Unknown;
                }

                return nonAnonymousDeviceId;
            }
            catch (Exception ex)
            {
                CyneDex.Log.Error(ex, "PredefinedKeyUtil Unable to get non_anonymous deviceId passed by customer from API: withNonAnonymousDeviceId due to exception");
            }

            return null;
        }

        private string GetAnonymousDeviceId()
        {
            // Lookup order: memory cache, then the stored value unless rotation is due, then a new
            // ID.
            if (!string.IsNullOrEmpty(_anonymousDeviceId)) return _anonymousDeviceId;

            _anonymousDeviceId = _localKeyValueStorage.Get(AnonymousDeviceIdName);
            if (!string.IsNullOrEmpty(_anonymousDeviceId) && !_shouldResetAndRotateAnonymousDeviceId)
                return _anonymousDeviceId;

            CyneDex.Log.Information("PredefinedKeyUtil Generating an anonymous device ID.");
            try
            {
                // Hashes a fresh random GUID with SHA-256; the 32-byte digest becomes 64 lowercase
                // hex characters, of which the first 45 follow the prefix.
                using (var hash = SHA256.Create())
                {
                    var deviceId = Guid.NewGuid().ToString();
                    var hashBytes = hash.ComputeHash(Encoding.UTF8.GetBytes(deviceId));
                    var builder = new StringBuilder();
                    foreach (var b in hashBytes) builder.Append(b.ToString("x2"));
                    _anonymousDeviceId = AnonymousIdPrefix + builder.ToString().Substring(0, 45);
                }
            }
            catch (Exception e)
            {
                // If hashing fails, the prefix plus a raw GUID string is used instead, so an ID is
                // still produced.
                CyneDex.Log.Error(e, "PredefinedKeyUtil Failed to generate anonymous device ID, and falling back to UUID.");
                _anonymousDeviceId = AnonymousIdPrefix + Guid.NewGuid();
            }

            // The ID and its generation time are stored together so the next instance can judge
            // its age.
            _localKeyValueStorage.Set(AnonymousDeviceIdName, _anonymousDeviceId);
            _localKeyValueStorage.Set(AnonymousDeviceIdGenerationTimestampName,
                TimeHelper.GetCurrentEpoch().ToString());
            _shouldResetAndRotateAnonymousDeviceId = false;
            return _anonymousDeviceId;
        }


        private string GetAnonymousCustomerId()
        {
            // Same lookup order as the device ID, but the new value is a random nine-digit number
            // rather than a hash.
            if (!string.IsNullOrEmpty(_anonymousCustomerId)) return _anonymousCustomerId;

            _anonymousCustomerId = _localKeyValueStorage.Get(AnonymousCustomerIdName);
            if (!string.IsNullOrEmpty(_anonymousCustomerId) && !_shouldResetAndRotateAnonymousCustomerId)
                return _anonymousCustomerId;

            CyneDex.Log.Information("PredefinedKeyUtil Generating an anonymous customer ID.");
            // A uniform value from 0 to 999,999,999 padded to nine digits, e.g. 42 becomes
            // 000000042.
            var rand = NextSecureInt(1000000000).ToString("D9");
            _anonymousCustomerId = AnonymousIdPrefix + rand;

            _localKeyValueStorage.Set(AnonymousCustomerIdName, _anonymousCustomerId);
            _localKeyValueStorage.Set(AnonymousCustomerIdGenerationTimestampName,
                TimeHelper.GetCurrentEpoch().ToString());
            _shouldResetAndRotateAnonymousCustomerId = false;
            return _anonymousCustomerId;
        }

        /// <summary>
        /// Draws a uniformly distributed integer from 0 to maxExclusive - 1.
        /// </summary>
        private static int NextSecureInt(int maxExclusive)
        {
            var bytes = new byte[4];
            // Rejection sampling: with maxExclusive 1,000,000,000, uint.MaxValue % 1,000,000,000
            // is 294,967,295, so limit is 4,000,000,000; accepting only values below it gives each
            // remainder exactly four preimages and no modulo bias.
            var limit = uint.MaxValue - uint.MaxValue % (uint) maxExclusive;
            // Bytes come from a cryptographic generator; about 7% of draws are rejected for that
            // maximum, so the loop nearly always ends quickly.
            using (var rng = RandomNumberGenerator.Create())
            {
                uint value;
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                } while (value >= limit);

                return (int) (value % (uint) maxExclusive);
            }
        }

        private string GetNonAnonymousCustomerId()
        {
            try
            {
                // A missing provider and an empty result both give UNKNOWN; an exception from the
                // provider gives null after logging.
                if (_customDeviceUtil.NonAnonymousCustomerIdProvider == null)
                {
                    CyneDex.Log.Error("PredefinedKeyUtil nonAnonymousCustomerId is null. customer might miss to provide API: withNonAnonymousCustomerIdProvider");
                    return Unknown;
                }

                var nonAnonymousCustomerId = _customDeviceUtil.NonAnonymousCustomerIdProvider.GetNonAnonymousCustomerId();
                if (string.IsNullOrEmpty(nonAnonymousCustomerId))
                {
                    CyneDex.Log.Error(
                        "PredefinedKeyUtil nonAnonymousCustomerId passed by customer is empty. set UNKNOWN as value for non_anonymous customerId");

                    return Unknown;
                }

                return nonAnonymousCustomerId;
            }
            catch (Exception exception)
            {
                CyneDex.Log.Error(exception, "PredefinedKeyUtil Unable to retrieve non_anonymous customerId passed by customer from API: withNonAnonymousCustomerIdProvider due to exception");
            }

            return null;
        }
    }
}
