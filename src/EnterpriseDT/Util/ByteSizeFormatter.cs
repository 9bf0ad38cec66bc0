using System;

namespace EnterpriseDT.Util
{
    /// <summary>
    /// Class to help convert long byte sizes to more readable form
    /// </summary>
    public class ByteSizeFormatter
    {
        /// <summary>
        /// Convert the given size in bytes to a string. Defaults
        /// to presenting the size in KB
        /// </summary>
        /// <param name="size">number of bytes</param>
        /// <returns>given bytes as a string</returns>
        public static string Format(long size)
        {
            return Format(size, true);
        }


        /// <summary>
        /// Convert the given size in bytes to a string
        /// </summary>
        /// <param name="size">number of bytes</param>
        /// <param name="kbOnly">always presents in KB</param>
        /// <returns>given bytes as a string</returns>
        public static string Format(long size, bool kbOnly)
        {
            // A negative count has no readable form, so any value below zero renders as a question
            // mark rather than a negative size.
            if (size < 0)
            {
                return "?";
            }

            // In KB mode the count is rounded to the nearest KB, e.g. 1536 bytes gives
            // (1536+512)/1024 = 2 KB, and 511 bytes gives 0 KB.
            if (kbOnly)
            {
                // represent as KB
                size = (size + 512) / 1024;
                return size.ToString("###,###,###,###,##0 KB");
            }

            // under 10000 -> bytes
            if (size < 10000)
            {
                return size.ToString("#,##0 B");
            }

            // attempt KB
            size /= 1024;
            // Each step divides by 1024 and truncates, so 10,240,000 bytes becomes 10000 KB, fails
            // this test, and is shown as 9 MB.
            if (size < 10000)
            {
                return size.ToString("#,##0 KB");
            }

            // MB
            size /= 1024;
            if (size < 10000)
            {
                return size.ToString("#,##0 MB");
            }

            // GB
            size /= 1024;
            if (size < 10000)
            {
                return size.ToString("#,##0 GB");
            }

            // to TB
            size /= 1024;
            // Everything at or above 10000 GB ends here, so TB is the largest unit ever shown.
            return size.ToString("###,###,###,##0 TB");
        }
    }
}
