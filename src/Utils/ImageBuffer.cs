using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Rendario.Applications.Common.Utils
{
    public class ImageBuffer : IDisposable
    {
        private int height;
        private int width;
        private int stride;
        private PixelFormat format;
        private IntPtr buffer;
        private bool disposed = false;

        public ImageBuffer(int height, int width, PixelFormat format)
        {
            this.height = height;
            this.width = width;
            this.format = format;
            this.stride = ImageUtilities.GetStride(width, format);
            this.buffer = Marshal.AllocHGlobal(height * stride);
        }

        public int Height
        {
            get { return height; }
        }

        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        public int Stride
        {
            get { return stride; }
        }

        public PixelFormat Format
        {
            get { return format; }
            set { format = value; }
        }

        public IntPtr Buffer
        {
            get { return buffer; }
        }
        
        public int Size
        {
            get { return height * stride; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    Marshal.FreeHGlobal(buffer);
                }

                buffer = IntPtr.Zero;

                disposed = true;
            }
        }

        ~ImageBuffer()
        {
            Dispose(false);
        }    
    }
}
