/*
 * Holds a raw pixel buffer's dimensions and pixel format. Height and Stride are read-only here,
 * while Width and Format can be set.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace Rendario.Applications.Common.Utils
{
    public partial class ImageBuffer : IDisposable
    {
        private int height;
        private int width;
        private int stride;
        private PixelFormat format;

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

        /// <summary>
        /// Byte count of the buffer, taking Stride as bytes per row: 100 rows at stride 400 give
        /// 40000.
        /// </summary>
        public int Size
        {
            get { return height * stride; }
        }
    }
}
