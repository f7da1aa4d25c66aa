/*
 * Wraps each FileInfo in an array as a FileInfoWrapper and returns the IFileInfo results in the
 * same order.
 */
namespace CyneDex.Infrastructure
{
    using System.IO;
    using System.Linq;

    internal static class FileInfoExtensions
    {
        private static IFileInfo Wrap(this FileInfo f) => new FileInfoWrapper(f);

        internal static IFileInfo[] WrapFiles(this FileInfo[] input)
        {
            return input.Select(Wrap).ToArray();
        }
    }
}
