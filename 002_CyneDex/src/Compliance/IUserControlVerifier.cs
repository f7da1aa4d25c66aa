namespace CyneDex.Compliance
{
    /// <summary>
    /// This interface is used to denote whether usage data collection is enabled.
    /// </summary>
    public interface IUserControlVerifier
    {
        /// <summary>
        /// Return whether a usage collection setting is enabled on the current device.
        /// </summary>
        /// <returns>True if usage data collection is enabled, false otherwise.</returns>
        bool IsUsageCollectionEnabled();
    }
}
