/*
 * Turns a byte count into a short readable size with at most one decimal.
 */
namespace Rendario.Applications.Common.Utils
{
    public static class Formatters
    {
        public static string FormatByteSize(long size)
        {
            int shift = 40;
            // Picks the largest step of 1024 that is not above size. For 1536 the loop stops at
            // shift 10 and the result is 1.5 KB, while 500 or a negative size falls to shift 0 and
            // prints plain bytes.
            while (shift > 0)
            {
                if ((size >= (1L << shift)))
                    break;
                shift -= 10;
            }


            string units;

            switch (shift)
            {
                case 40: units = "T"; break;
                case 30: units = "G"; break;
                case 20: units = "M"; break;
                case 10: units = "K"; break;
                case 0: units = ""; break;
                default: units = ""; break;
            }

            double localizedFormattedValue = size / (double)(1L << shift);
            return string.Format("{0:0.#} {1}B", localizedFormattedValue, units);
        }
    }
}
