namespace Amazon.Client.Metrics.Infrastructure
{
	using System;
	using System.IO;

	/// <summary>
	/// Interface for accessing file system entities. This is mainly to enable mocking during unit testing. 
	/// </summary>
	internal interface IFileSystem
	{
		/// <summary>
		/// Determines whether the given path refers to an existing file or directory on disk.
		/// </summary>
		/// <param name="path">The path to be checked.</param>
		/// <returns>true if the <paramref name="path"/> refers to an existing file or directory; otherwise, false.</returns>
		bool Exists(string path);

		/// <summary>
		/// Gets the size, in bytes, of the current file.
		/// </summary>
		/// <remarks>
		/// The value of this property is the length of the file at the time
		/// it was opened. If the length of the file changes after the file was opened,
		/// this property will not reflect the change.
		/// </remarks>
		/// <param name="path">The file path</param>
		/// <exception cref="System.IO.FileNotFoundException">The <paramref name="path"/> file does not exist.</exception>
		long GetFileSize(string path);

		/// <summary>
		/// Deletes a specified file.
		/// </summary>
		/// <remarks>
		/// If the specified file is not found, an exception is not thrown.
		/// </remarks>
		/// <param name="path">The name of the file to be deleted. Wildcard characters are not supported.</param>
		void Delete(string path);

		/// <summary>
		/// Gets a list of files in a given folder.
		/// </summary>
		/// <param name="folderPath">The 'folder' in which to search for files for metric records.</param>
		/// <returns>The list of metric records.</returns>
		string[] GetFiles(string folderPath);

        /// <summary>
        /// Gets the time the file was created.
        /// </summary>
        /// <returns>The file creation time.</returns>
        /// <param name="filePath">File path.</param>
        DateTimeOffset GetFileCreationTime(string filePath);

        /// <summary>
        /// Gets a <see cref="Stream"/> which allows the caller to control
        /// the stream (e.g. reading and/or writing).
        /// </summary>
        /// <param name="filePath">File path.</param>
        Stream OpenFile(string filePath);
	}
}
