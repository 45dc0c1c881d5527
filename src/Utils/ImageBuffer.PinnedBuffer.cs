/*
 * Holds one image's pixels in a pinned managed byte array sized by height, width and WPF pixel
 * format, exposing its fixed address for pointer copies until Dispose unpins it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Diagnostics;
namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// Used to pass images to and from unmanaged code
    /// </summary>
    public partial class ImageBuffer : IDisposable
    {
        /// <summary>
        /// handle used by interop code
        /// </summary>
        private GCHandle buffer;
        public IntPtr Buffer { get { return buffer.AddrOfPinnedObject(); } }
        public ImageBuffer(int height, int width, System.Windows.Media.PixelFormat format)
        {
            // Rows take GetStride padding: Gray8 with width 5 and height 10 gives 8-byte rows and
            // 80 bytes in all.
            buffer = GCHandle.Alloc(new byte[height * ImageUtilities.GetStride(width, format)], GCHandleType.Pinned);
            this.Width = width;
            this.height = height;
            this.stride = ImageUtilities.GetStride(width, format);
            this.Format = format;
        }


        #region IDisposable Members

        public void Dispose()
        {
            // A repeated Dispose only traces a warning, since freeing an unallocated handle
            // throws.
            if (buffer.IsAllocated)
            {
                buffer.Free();
                GC.SuppressFinalize(this);
            }
            else
            {
                System.Diagnostics.Trace.TraceWarning("Unexpected attempt to free already disposed ImageBuffer");
            }
        }

        #endregion
    }
}
