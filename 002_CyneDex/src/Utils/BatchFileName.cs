/*
 * Builds and splits batch file names of the form timestamp_region_number, with the number
 * zero-padded.
 */
using System;
using System.Globalization;

namespace CyneDex.Utils
{
   internal static class BatchFileName
    {
        private static readonly CultureInfo CultureInfo = new CultureInfo("en-US");
        
        /// <summary>
        /// For example, (1700, "eu", 7) gives "1700_eu_0007"; numbers above 9999 keep all their
        /// digits.
        /// </summary>
        public static string MakeFileName(long timestamp, string region, int number)
        {
            return
                string.Format(CultureInfo, "{0}_{1}_{2,4:D4}", timestamp, region, number);
        }
        
        public static ( string, string, string ) SplitFileName(string fileName)
        {
            // Splits into at most three parts, so the third part keeps any later underscores;
            // fewer than three parts yields three nulls.
            var arr = fileName.Split( new[] { '_' }, 3 );
            if (arr.Length >= 3)
            {
                return ( arr[0], arr[1], arr[2] );
            }
            
            return default((string, string, string));
        }
    }
}
