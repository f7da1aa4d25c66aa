namespace CyneDex.Compliance
{
    /// <summary>
    /// This interface is used to denote whether reporting device is a child profile.
    /// </summary>
    public interface IChildProfileVerifier
    {
        /// <summary>
        /// Return whether the current device is a child profile device.
        /// </summary>
        /// <returns>True if this device is a child profile, false otherwise.</returns>
        bool IsChildProfile();
    }
}
