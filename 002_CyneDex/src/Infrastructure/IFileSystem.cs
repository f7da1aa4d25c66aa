/*
 * Describes file-system entries: a directory lists its files, a file gives its length and parent
 * directory, and any entry reports existence, names and can delete itself.
 */
using System.IO;

namespace CyneDex.Infrastructure {
    public interface IDirectoryInfo : IFileSystemInfo
    {
        IFileInfo[] GetFiles();
    }

    public interface IFileInfo : IFileSystemInfo
    {
        IDirectoryInfo Directory { get; }
        long Length { get; }
    }

    public interface IFileSystemInfo
    {
        bool Exists { get; }
        string FullName { get; }
        string Name { get; }
        void Delete();
    }
}
