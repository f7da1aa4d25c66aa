/*
 * Reports whether any network connection is available, using the platform's own check.
 */
using System.Net.NetworkInformation;

namespace CyneDex.Utils
{
    internal class NetworkAvailability : INetworkAvailability
    {
        public bool GetIsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
