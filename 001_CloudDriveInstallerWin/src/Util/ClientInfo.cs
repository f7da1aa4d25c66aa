using System;
using System.Security.Cryptography;
using System.Text;

namespace CloudDrive.Installer.Win.Util
{
    public static class ClientInfo
    {
        /// <summary>
        /// Derived from the machine name, so it stays the same on this machine.
        /// </summary>
        public static string GetDeviceSerialNumber()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
            return Convert.ToHexString(hash, 0, 8);
        }
    }
}
