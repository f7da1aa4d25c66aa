/*
 * Pairs a batch's bytes with its file name. The region placed in the upload URL is the second part
 * SplitFileName returns for that name, recomputed on each access.
 */
using CyneDex.Utils;

namespace CyneDex.Transport
{
    internal class SerializedBatch
    {
        internal byte[] BatchContent { get; }
        internal string FileName { get; }
        internal string Region => BatchFileName.SplitFileName(FileName).Item2;
        
        public SerializedBatch(byte[] batchContent, string fileName)
        {
            BatchContent = batchContent;
            FileName = fileName;
        }
    }
}
