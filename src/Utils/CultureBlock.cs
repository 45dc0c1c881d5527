/*
 * Lets a using block run under the invariant culture: UseInvariantCulture swaps the current
 * thread's culture and returns an object whose Dispose puts the saved one back.
 */
using System;
using System.Threading;
using System.Globalization;

namespace RENDARIO.Applications.Common.Utils
{
    public class CultureBlock : IDisposable
    {
        CultureInfo currentCulture;

        private CultureBlock(CultureInfo currentCulture)
        {
            this.currentCulture = currentCulture;
        }


        public static CultureBlock UseInvariantCulture()
        {
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            return new CultureBlock(oldCulture);
        }

        /// <summary>
        /// Restores the culture on whichever thread calls Dispose, so dispose on the creating
        /// thread.
        /// </summary>
        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = currentCulture;
        }
    }
}
