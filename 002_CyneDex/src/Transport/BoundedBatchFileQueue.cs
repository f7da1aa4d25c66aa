using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Infrastructure;
using CyneDex.Kpi;
using CyneDex.Utils;

namespace CyneDex.Transport
{
    /// <summary>
    /// Holds a queue of names of persisted metric batch files, and manages a bounded amount of disk used by these files.
    ///
    /// There is no direct dependency between a <code>BoundedBatchFileQueue</code> and a <code>BoundedBlockingBatchQueue</code>.  Nevertheless, as a logical matter, it is best to think of the persisted batches as an extension of the FIFO queue held in memory.  The queue of file names represents the next batches that the application will receive.  The <code>BoundedBatchFileQueue</code> removes batches that have more than T seconds ago, or batches that go beyond the bounded disk space.  (<code>T</code> is the max age, defaulting to 7 days.)
    ///
    /// The analogy to treat the disk as an extension of the in-memory store is so effective, that the <code>BoundedBatchFileQueue</code> parallels the implementation and API of <code>BoundedBlockingBatchQueue</code>.
    ///
    /// Note that the queue of file names is initialized during the construction of an object.  However, the <code>BoundedBlockingBatchQueue</code> deliberately doesn't initialize the in-memory store from the persisted batch files; such initialization is intended to take place only when the <code>BoundedBlockingBatchQueue</code> is empty.
    /// </summary>
    internal class BoundedBatchFileQueue
    {
        /// <summary>
        /// The file queue and the size map must always hold the same names, and TotalSizeInByte
        /// must equal the sum of the map's sizes.
        /// </summary>
        private readonly IDirectoryInfo _directoryOfBatchFiles;
        private readonly IServiceKpiReporter _serviceKpiReporter;
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly object _lock = new object();

        /// <summary>
        /// Contains a map from file name to size, in order that the size of a file may be looked up by name on removal.
        /// </summary>
        private readonly Dictionary<string, long> _mapFileNameToSizeInByte = new Dictionary<string, long>();

        /// <summary>
        /// Queue of file names, in the order in which the batches are to be read.
        /// </summary>
        private readonly List<string> _fileNameQueue = new List<string>();

        public BoundedBatchFileQueue(IMetricsConfigurationHelper metricsConfigurationHelper,
            IDirectoryInfo directoryOfBatchFiles,
            IServiceKpiReporter serviceKpiReporter)
        {
            Validation.RequireNonNull(metricsConfigurationHelper, "metricsConfigurationHelper cannot be null.");
            Validation.ValidateArgument(directoryOfBatchFiles != null && directoryOfBatchFiles.Exists,
                "Directory of batch files cannot be null or invalid.");
            Validation.RequireNonNull(serviceKpiReporter, "serviceKpiReporter cannot be null.");
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _directoryOfBatchFiles = directoryOfBatchFiles;
            _serviceKpiReporter = serviceKpiReporter;
            ReadFileNamesToQueue();
        }

        /// <summary>
        /// Size of queue, as an estimate for the corresponding size of the <code>BoundedBlockingBatchQueue</code>.
        /// </summary>
        internal int QueueSize
        {
            get
            {
                lock (_lock)
                {
                    return _fileNameQueue.Count;
                }
            }
        }

        /// <summary>
        /// Byte length of all the remaining batch files combined.
        /// </summary>
        internal long TotalSizeInByte { get; private set; }

        /// <summary>
        ///
        /// Individual file sizes are kept in the hash map, because they used for subtraction when removing the file, and it's too expensive to use <code>getFileSize</code>.
        /// </summary>
        private void ReadFileNamesToQueue()
        {
            lock (_lock)
            {
                var filter = new MetricBatchFileFilter();
                // Ordering by name puts files in timestamp order, which keeps FIFO order across
                // restarts; files that disappear during the scan are skipped.
                foreach (var batchFile in _directoryOfBatchFiles.GetFiles().Where(f => filter.IsBatchFile(f.FullName)).Where(f => f.Exists).OrderBy(f => f.Name).ToArray())
                {
                    _fileNameQueue.Enqueue(batchFile.Name);
                    _mapFileNameToSizeInByte[batchFile.Name] = batchFile.Length;
                    TotalSizeInByte += batchFile.Length;
                }
            }
        }

        /// <summary>
        /// Removes and returns the batch whose file name is at the head of the queue.
        /// </summary>
        internal SerializedBatch Remove()
        {
            lock (_lock)
            {
                // For an empty queue, TryDequeue yields false with a null head, so the method
                // returns null.
                if (!_fileNameQueue.TryDequeue(out string head) && string.IsNullOrEmpty(head)) return null;

                // The size is removed before the read, so a failed read still takes the batch out
                // of the byte count; its file is left on disk.
                if (_mapFileNameToSizeInByte.TryGetValue(head, out long size))
                {
                    _mapFileNameToSizeInByte.Remove(head);
                    TotalSizeInByte -= size;
                }

                var file = new FileInfo(GetAbsolutePath(head));
                try
                {
                    var serializedBatch = File.ReadAllBytes(GetAbsolutePath(head));
                    file.Delete();
                    CyneDex.Log.Information($"batch file deleted: {head}.");
                    return new SerializedBatch(serializedBatch, head);
                }
                catch (IOException e)
                {
                    CyneDex.Log.Error(e, "An error occurred when reading bytes from the input stream.");
                    _serviceKpiReporter.Report(KpiMetric.BatchIoExceptionDropped);
                }

                return null;
            }
        }

        /// <summary>
        /// Called when a blocking batch queue has dropped head elements, leaving the head available for use again.
        /// </summary>
        internal void AddFirst(SerializedBatch serializedBatch)
        {
            lock (_lock)
            {
                var fileName = WriteBatchToFile(serializedBatch);
                if (string.IsNullOrEmpty(fileName)) return;

                // Inserted at the head so that the returned batch is the next one read.
                _fileNameQueue.Insert(0, fileName);
                _mapFileNameToSizeInByte[fileName] = serializedBatch.BatchContent.Length;
                TotalSizeInByte += serializedBatch.BatchContent.Length;
                _serviceKpiReporter.Report(KpiMetric.BatchCreated);
            }
        }

        /// <returns>
        /// number of bytes added to managed disk space (0 if the batch would be rejected)
        /// </returns>
        internal long AddBatch(string region, byte[] batchContent, DateTimeOffset timestamp)
        {
            lock (_lock)
            {
                if (batchContent == null || batchContent.Length == 0) return 0L;

                var serializedBatch = new SerializedBatch(batchContent, GetNewFileName(region, timestamp));
                var fileName = WriteBatchToFile(serializedBatch);

                if (string.IsNullOrEmpty(fileName)) return 0L;

                _fileNameQueue.Enqueue(fileName);

                // Replacing an existing entry, instead of calling Add, avoids a duplicate-key
                // exception.
                if (_mapFileNameToSizeInByte.ContainsKey(fileName))
                    _mapFileNameToSizeInByte.Remove(fileName);
                _mapFileNameToSizeInByte.Add(fileName, serializedBatch.BatchContent.Length);

                TotalSizeInByte += batchContent.Length;
                _serviceKpiReporter.Report(KpiMetric.BatchCreated);
                return batchContent.Length;
            }
        }

        private string GetAbsolutePath(string filename)
        {
            return Path.Combine(_directoryOfBatchFiles.FullName, filename);
        }

        private static long GetFileTimestamp(string fileName)
        {
            string epochOrNull = BatchFileName.SplitFileName(fileName).Item1;
            return epochOrNull != null ? long.Parse(epochOrNull) : -1L;
        }

        /// <summary>
        /// Chooses a new file name to avoiding overwriting an existing file if multiple batches occur during the same region during the same second; this functionality
        /// is intentionally minimal  -- a numeric suffix that sorts alphabetically, regardless of how many digits there are, but sorting is lexicographic where performance is not an issue just yet.  The epoch in milliseconds might sort randomly
        /// within the same second, but that's fine, because this is a rare occurrence, this is not sensitive data, and ordering is eventually dominated by the region, which comes after the timestamp.
        /// </summary>
        private string GetNewFileName(string region, DateTimeOffset timestamp)
        {
            // Tries suffixes 1, 2, ... until the name is not in the map; only names that are
            // tracked are checked, not files on disk.
            for (int sortingInt = 1; sortingInt < int.MaxValue; sortingInt++)
            {
                var newFileName = BatchFileName.MakeFileName(timestamp.ToUnixTimeMilliseconds(), region, sortingInt);
                if (!_mapFileNameToSizeInByte.ContainsKey(newFileName))
                {
                    return newFileName;
                }
            }

            throw new InvalidOperationException("Tried all integers and all filenames were taken.");
        }

        private string WriteBatchToFile(SerializedBatch serializedBatch)
        {
            var fileName = serializedBatch.FileName;

            try
            {
                // Any existing file with the same name is overwritten.
                File.WriteAllBytes(GetAbsolutePath(fileName), serializedBatch.BatchContent);
                CyneDex.Log.Information($"batch added to file: {fileName}.");
                return fileName;
            }
            catch (IOException e)
            {
                CyneDex.Log.Error(e, "An error occurred when writing bytes to the file.");
                _serviceKpiReporter.Report(KpiMetric.BatchIoExceptionDropped);
            }

            return null;
        }

        /// <summary>
        /// Removes batch files older than `expiryTimeMillis`, as required by the specification; there is no other way to
        /// purge expired batch files, as the platform uses the filesystem as long-term rather than temporary
        /// storage.
        /// </summary>
        internal void PurgeExpiredBatches(DateTimeOffset now)
        {
            lock (_lock)
            {
                var expiryMillis = TimeSpan.FromMilliseconds(_metricsConfigurationHelper.StorageConfiguration.ExpiryTimeMillis);
                var cutoff = now - expiryMillis;
                var beforePurge = _fileNameQueue.Count;

                // Purges from the head only, stopping at the first batch within the cutoff; this
                // relies on the queue being in timestamp order.
                while (_fileNameQueue.FirstOrDefault() is var head)
                {
                    if (head == null) break;

                    var fileEpoch = GetFileTimestamp(head);
                    // A name without a parsable timestamp (-1) is treated as expired and removed.
                    if (fileEpoch != -1L && fileEpoch >= cutoff.ToUnixTimeMilliseconds()) break;

                    var purgedBatch = Remove();
                    if (purgedBatch != null)
                    {
                        _serviceKpiReporter.Report(KpiMetric.BatchTtlDropped);
                        _serviceKpiReporter.Report(KpiMetric.TtlExceededMax, purgedBatch.BatchContent);
                    }
                }

                var batchesPurged = beforePurge - _fileNameQueue.Count;

                CyneDex.Log.Information("Number of batches purged: {batchesPurged}", batchesPurged);
            }
        }

        /// <summary>
        /// May free more than the target, because whole files are removed; a failed read still
        /// counts the bytes freed. Not locked as a whole, though each Remove takes the lock.
        /// </summary>
        internal long PurgeAtLeast(long purgeTarget)
        {
            var purgedSoFar = 0L;

            var purgeStillNeeded = purgeTarget;
            // The loop ends once the tracked size reaches zero, so an empty queue cannot spin.
            while (TotalSizeInByte > 0 && purgeStillNeeded > 0)
            {
                var totalSizeInByteBefore = TotalSizeInByte;
                var removedBatch = Remove();
                if (removedBatch != null)
                {
                    _serviceKpiReporter.Report(KpiMetric.BatchDiskExceededMax);
                    _serviceKpiReporter.Report(KpiMetric.DiskExceededMax, removedBatch.BatchContent);
                }
                var removedSizeInByte = totalSizeInByteBefore - TotalSizeInByte;
                purgedSoFar += removedSizeInByte;
                purgeStillNeeded -= removedSizeInByte;
            }

            return purgedSoFar;
        }

        /// <summary>
        /// Removes exactly one file if possible.
        /// </summary>
        /// <returns>Net bytes free.</returns>
        public long PurgeOneFile()
        {
            var initialSizeInByte = TotalSizeInByte;
            var removedBatch = Remove();
            if (removedBatch == null) return initialSizeInByte - TotalSizeInByte;
            _serviceKpiReporter.Report(KpiMetric.BatchNumberOfFilesExceededMax);
            _serviceKpiReporter.Report(KpiMetric.NumberOfFilesExceededMax, removedBatch.BatchContent);
            return initialSizeInByte - TotalSizeInByte;
        }

        public override string ToString()
        {
            return $"BoundedBatchFileQueue{{mapFileNameToSizeInByte={_mapFileNameToSizeInByte}, totalSizeInByte={TotalSizeInByte}}}";
        }
    }
}
