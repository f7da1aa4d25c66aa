/*
 * Holds device details and compliance verifiers as settable properties, and keeps a SHA-256 hex
 * form of the device type in step with it. Setting DeviceType recomputes HashedDeviceType at once.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyneDex.Api;
using CyneDex.Compliance;
using CyneDex.Transport;

namespace CyneDex.Utils
{
    internal class CustomDeviceUtil : ICustomDeviceUtil
    {
        private const string Unknown = "UNKNOWN";
        private string _deviceType;

        public string DeviceType
        {
            get => _deviceType;
            set
            {
                _deviceType = value;
                // HashedDeviceType is set only here, so it stays null until DeviceType is first
                // assigned.
                HashedDeviceType = CalculateHashedDeviceType(_deviceType);
            }
        }

        public string BuildType { get; set; }
        public string SoftwareVersion { get; set; }
        public string LogFilesDirectory { get; set; }
        public string NonAnonymousDeviceId { get; set; }
        public IOAuthProvider OAuthProvider { get; set; }
        public IChildProfileVerifier ChildProfileVerifier { get; set; }
        public IUserControlVerifier UserControlVerifier { get; set; }
        public INonAnonymousCustomerIdProvider NonAnonymousCustomerIdProvider { get; set; }

        public string HashedDeviceType { get; private set; }

        /// <summary>
        /// Creates a 256 bit digest of device type using SHA 256 hashing algorithm
        /// </summary>
        /// <param name="deviceType">Input to the hashing function.</param>
        /// <returns>Hashed device type. Returns "UNKNOWN" in case of ArgumentNullException</returns>
        private static string CalculateHashedDeviceType(string deviceType)
        {
            try
            {
                using var mySha256 = SHA256.Create();
                var hash =
                    mySha256.ComputeHash(Encoding.UTF8.GetBytes(deviceType));

                // Each byte becomes two lowercase hex digits, so the 32-byte digest gives 64
                // characters.
                var hashStr = string.Join("", hash.Select(b => b.ToString("x2")));

                // With 64 characters this branch is always taken, so the first hex digit is
                // dropped and 63 remain.
                if (hashStr.Length > 63)
                {
                    hashStr = hashStr.Substring(1);
                }

                return hashStr;
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "Device type hash failed to compute.");
                return Unknown;
            }
        }
    }
}
