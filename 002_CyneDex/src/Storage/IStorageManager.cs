/*
 * Adds batch bytes tagged with a region and storage priority, returning a long, and reloads batch
 * files.
 */
namespace CyneDex.Storage {
    internal interface IStorageManager
    {
        bool IsUploading { get; set; }
        void ReloadBatchFiles();
        void SendUploadDoneSignal();
        long AddBatch(byte[] batchContent, string region, int storagePriority);
        void Shutdown();
    }
}
