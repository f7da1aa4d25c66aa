/*
 * Contract for the remote configuration manager, exposing only a shutdown call.
 */
namespace CyneDex.Configuration
{
    interface IRemoteConfigurationManager
    {
        void Shutdown();
    }
}
