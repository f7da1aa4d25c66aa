/*
 * Supplies an access token as a string on each call.
 */
namespace CyneDex.Transport {
    public interface IOAuthProvider
    {
        string GetAccessToken();
    }
}
