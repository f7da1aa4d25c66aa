/*
 * Exposes a System.IO FileInfo through IFileInfo by forwarding each member to the wrapped
 * instance.
 */
namespace CyneDex.Infrastructure
{
    using System.IO;

    public class FileInfoWrapper : IFileInfo
    {
        private readonly FileInfo _fileInfo;

        public FileInfoWrapper(FileInfo fileInfo)
        {
            _fileInfo = fileInfo;
        }

        public bool Exists => _fileInfo.Exists;

        public string FullName => _fileInfo.FullName;

        public string Name => _fileInfo.Name;

        public void Delete()
        {
            _fileInfo.Delete();
        }

        /// <summary>
        /// A new DirectoryInfoWrapper is created on every read rather than cached.
        /// </summary>
        public IDirectoryInfo Directory => new DirectoryInfoWrapper(_fileInfo.Directory);

        public long Length => _fileInfo.Length;
    }
}
