/*
 * Adapts a DirectoryInfo to IDirectoryInfo, so a directory's existence, names, deletion and file
 * listing go through that interface, with the listed files wrapped as well.
 */
using System.IO;

namespace CyneDex.Infrastructure
{
    public class DirectoryInfoWrapper : IDirectoryInfo
    {
        private readonly DirectoryInfo _directoryInfo;

        public DirectoryInfoWrapper(DirectoryInfo directoryInfo)
        {
            _directoryInfo = directoryInfo;
        }

        /// <summary>
        /// Asks the file system on every read instead of using the DirectoryInfo's own cached
        /// Exists.
        /// </summary>
        public bool Exists => Directory.Exists(_directoryInfo.FullName);
        public string FullName => _directoryInfo.FullName;
        public string Name => _directoryInfo.Name;

        public void Delete()
        {
            _directoryInfo.Delete();
        }

        public IFileInfo[] GetFiles()
        {
            return _directoryInfo.GetFiles().WrapFiles();
        }
    }
}
