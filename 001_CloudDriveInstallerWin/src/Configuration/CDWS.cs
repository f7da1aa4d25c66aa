using System;

namespace CloudDrive.Installer.Win.Configuration
{
    /// <summary>
    /// The deployment web service.
    /// </summary>
    public static class CDWS
    {
        /// <summary>
        /// Base URL of the service; the environment variable CDWS_ENDPOINT points it elsewhere,
        /// such as at the stand-in on this machine.
        /// </summary>
        public static string Endpoint => Environment.GetEnvironmentVariable("CDWS_ENDPOINT") ?? "https://cdws.example";
    }
}
