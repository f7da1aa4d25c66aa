/*
 * Gives the current epoch as a long and the local offset in minutes.
 */
namespace CyneDex.Utils {
    public interface ITimeHelper
    {
        long GetCurrentEpoch();
        int GetLocalOffsetInMinutes();
    }
}
