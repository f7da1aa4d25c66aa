/*
 * Groups settable device details with pluggable providers for access tokens, child profile checks,
 * user control checks and customer ids.
 */
using CyneDex.Compliance;
using CyneDex.Transport;

namespace CyneDex.Utils {
    internal interface ICustomDeviceUtil
    {
        string DeviceType { get; set; }
        string BuildType { get; set; }
        string SoftwareVersion { get; set; }
        string LogFilesDirectory { get; set; }
        string NonAnonymousDeviceId { get; set; }
        IOAuthProvider OAuthProvider { get; set; }
        IChildProfileVerifier ChildProfileVerifier { get; set; }
        IUserControlVerifier UserControlVerifier { get; set; }
        INonAnonymousCustomerIdProvider NonAnonymousCustomerIdProvider { get; set; }
        /// <summary>
        /// Read-only, unlike every other member here, each of which has both a getter and a setter.
        /// </summary>
        string HashedDeviceType { get; }
    }
}
