/*
 * Decides whether a path names a batch file by matching its tail against two patterns.
 */
using System.Text.RegularExpressions;
using CyneDex.Api;

namespace CyneDex.Transport
{
    public class MetricBatchFileFilter
    {
        /// <summary>
        /// Matches a separator, digits, an underscore, a non-space run, an underscore and trailing
        /// digits at the end, e.g. /123_eu_1.
        /// </summary>
        private readonly Regex _applicationBatchPattern = new Regex(@"[\\/]\d+_\S+_\d+$");
        private readonly Regex _kpiBatchPattern = new Regex(@"[\\/]KPIBATCH_\S+_\d+$");

        public bool IsBatchFile(string path)
        {
            if (_applicationBatchPattern.IsMatch(path)) return true;
            if (_kpiBatchPattern.IsMatch(path)) return true;
            return false;
        }
    }
}
