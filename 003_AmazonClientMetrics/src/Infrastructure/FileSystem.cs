namespace Amazon.Client.Metrics.Infrastructure
{
	using System;
	using System.IO;

	/// <summary>
	/// <see cref="IFileSystem"/> over System.IO.
	/// </summary>
	internal class FileSystem : IFileSystem
	{
		public bool Exists(string path)
		{
			return File.Exists(path) || Directory.Exists(path);
		}

		public long GetFileSize(string path)
		{
			return new FileInfo(path).Length;
		}

		public void Delete(string path)
		{
			File.Delete(path);
		}

		/// <summary>
		/// Lists the metric batch files of the folder, those matching <see cref="Constants.MetricBatchFilePattern"/>.
		/// </summary>
		public string[] GetFiles(string folderPath)
		{
			return Directory.GetFiles(folderPath, Constants.MetricBatchFilePattern);
		}

		public DateTimeOffset GetFileCreationTime(string filePath)
		{
			return File.GetCreationTimeUtc(filePath);
		}

		/// <summary>
		/// Opens the file for reading and writing, creating it when it is missing.
		/// </summary>
		public Stream OpenFile(string filePath)
		{
			return new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
		}
	}
}
