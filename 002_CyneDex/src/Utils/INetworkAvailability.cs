/*
 * Reports through one call whether a network is currently available.
 */
namespace CyneDex.Utils {
    public interface INetworkAvailability
    {
        bool GetIsNetworkAvailable();
    }
}
