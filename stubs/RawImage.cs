// Stand-in for the maker's imaging library (Rendario.Imaging.RawImage), which is not available here.
// A RawImage owns a real, zero-filled pixel buffer; its accessors hand out pointers into that buffer.
using System;
using System.Runtime.InteropServices;

namespace Rendario.Imaging.RawImage
{
    public enum Encoding { GRAYSTRAIGHT, RGB, BGR, BGRA, RGBA }

    public enum Access { Modify }

    public class DescriptorData
    {
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public int Bits { get; internal set; }
        public Encoding Encoding { get; internal set; }
        /// <summary>Bytes per pixel.</summary>
        public int StrideX { get; internal set; }
        /// <summary>Bytes per row, padded to a multiple of 4.</summary>
        public int StrideY { get; internal set; }
        /// <summary>Byte offset of the first pixel in the buffer.</summary>
        public int Offset { get; internal set; }
        public System.Drawing.Size Size { get { return new System.Drawing.Size(Width, Height); } }
    }

    public class RawImage
    {
        private readonly byte[] pixels;
        private GCHandle handle;

        /// <summary>The whole buffer, for the other stand-ins of this library.</summary>
        internal byte[] Pixels { get { return pixels; } }

        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
        {
            int strideX = (bits + 7) / 8;
            Descriptor = new DescriptorData
            {
                Width = width,
                Height = height,
                Bits = bits,
                Encoding = encoding,
                StrideX = strideX,
                StrideY = (width * strideX + 3) & ~3,
                Offset = 0
            };
            pixels = new byte[Descriptor.StrideY * height];
            handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        }

        public RawImage(System.Drawing.Size size, Encoding encoding, int bits, Access access)
            : this(size.Width, size.Height, encoding, bits, access)
        {
        }

        ~RawImage()
        {
            if (handle.IsAllocated)
                handle.Free();
        }

        public DescriptorData Descriptor { get; private set; }

        public ReadAccessor<T> GetReadAccess<T>()
        {
            return new ReadAccessor<T>(this);
        }

        public WriteAccessor<T> GetWriteAccess<T>()
        {
            return new WriteAccessor<T>(this);
        }

        public class ReadAccessor<T> : IDisposable
        {
            private RawImage image;

            internal ReadAccessor(RawImage image)
            {
                this.image = image;
            }

            /// <summary>Address of the given byte offset in the image buffer.</summary>
            public IntPtr Ptr(int byteOffset)
            {
                return image.handle.AddrOfPinnedObject() + byteOffset;
            }

            public void Dispose()
            {
                image = null;
            }
        }

        public class WriteAccessor<T> : ReadAccessor<T>
        {
            internal WriteAccessor(RawImage image) : base(image)
            {
            }
        }
    }
}
