using Rendario.Imaging.IO;
using Rendario.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// WPF can't handle Mrc images. This class facilitates reading an Mrc file by specifying stripes such that one
    /// can read out huge images that don't fit into memory.
    /// </summary>
    public class MrcFileHelper
    {
        /// <summary>
        /// Important field offsets in the MRC file header.
        /// </summary>
        public const int headerNxOffset = 0;
        /// <summary>
        /// Byte offsets of 32-bit header fields, read in the machine's byte order by BinaryReader.
        /// </summary>
        public const int headerNyOffset = 4;
        public const int headerNzOffset = 8;
        public const int headerModeOffset = 12;
        public const int headerNextOffset = 92;

        /// <summary>
        /// Image data starts after the 1024-byte main header plus the extended header block; each
        /// extended header record takes 128 bytes.
        /// </summary>
        public const int extendedHeaderBlockOffset = 1024;
        public const int extendedHeaderSize = 128;

        /// <summary>
        /// A simplistic Mrc header reader.
        /// </summary>
        private MrcHeader header;
        MrcExtendedHeader[] extendedHeaders;

        /// <summary>
        /// Open file details.
        /// </summary>
        private string filePath;

        /// <summary>
        /// Format of the pixels we store in the Mrc file
        /// </summary>
        private PixelFormat? pixelFormat;

        /// <summary>
        /// Buffer re-used to read file stripes into it until they are converted into a WriteableBitmap.
        /// </summary>
        private byte[] buffer;

        /// <summary>
        /// WriteableBitmap reused to copy buffered file stripes into it and hand it to WPF to view it.
        /// </summary>
        private WriteableBitmap bitmap;

        private double progress;

        public MrcFileHelper(string filePath)
        {
            this.filePath = filePath;
            ReadHeaders();
        }

        /// <summary>
        /// Return an image header for a member of an image series.
        /// </summary>
        /// <param name="imageIndex"></param>
        /// <returns></returns>
        public MrcExtendedHeader GetExtendedHeader(int imageIndex)
        {
            // Returns null for indices without an extended header, including files without one;
            // negative indices are not checked.
            if (extendedHeaders != null &&
                imageIndex < extendedHeaders.Length)
            {
                return extendedHeaders[imageIndex];
            }
            return null;
        }

        /// <summary>
        /// Return the next stripe from an image stack. One stripe has the width of the image and is a
        /// fixed number of pixels high.
        /// </summary>
        /// <param name="imageIndex">Zero based index as for a Tiff image stack read via ImageFileHelper.</param>
        /// <param name="stripeHeight"></param>
        /// <returns></returns>
        public IEnumerable<ImageFileHelper.ImagePart> GetImageStripes(
            int imageIndex, 
            int stripeHeight)
        {
            // Checked before the iterator body, which runs only on first enumeration, so
            // unsupported modes fail when enumeration starts.
            ThrowIfNotsupportedEncoding();

            FileStream fs = null;
            BinaryReader reader = null;

            try
            {
                if (header.width <= 0 || header.height <= 0 || header.extendedHeaderBlockSize < 0)
                {
                    throw new InvalidDataException("Mrc header contains invalid image dimensions.");
                }
                if (imageIndex < 0)
                {
                    throw new ArgumentOutOfRangeException("imageIndex");
                }

                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(fs);

                int strideX = pixelFormat.Value.BitsPerPixel / 8;
                int strideY = checked(header.width * strideX);

                // Images are stored back to back; for 512x512 Gray16 and an extended block of 1024
                // bytes, image 2 starts at 1024+1024+2*524288 = 1050624.
                long imageOffset = checked(
                    (long)extendedHeaderBlockOffset +
                    header.extendedHeaderBlockSize +
                    (long)imageIndex * ((long)strideY * header.height));
                fs.Position = imageOffset;

                // Sized for at most one stripe, at least one row, so a stripe height of zero or
                // above the image height still gets a valid buffer.
                int bufferSize = checked(Math.Max(1, Math.Min(stripeHeight, header.height)) * strideY);
                var readBuffer = GetOrCreateBuffer(bufferSize);

                int readStripesHeight = 0;
                // A non-positive stripe height yields nothing, since the loop never starts.
                int currentStripeHeight = Math.Min(header.height - readStripesHeight, stripeHeight);
                while (currentStripeHeight > 0)
                {
                    int bytesToRead = currentStripeHeight * strideY;
                    int bytesRead = 0;
                    while (bytesRead < bytesToRead)
                    {
                        int count = reader.Read(readBuffer, bytesRead, bytesToRead - bytesRead);
                        if (count <= 0)
                        {
                            break;
                        }
                        bytesRead += count;
                    }
                    // A truncated file yields zero-filled rows instead of an error.
                    if (bytesRead < bytesToRead)
                    {
                        Array.Clear(readBuffer, bytesRead, bytesToRead - bytesRead);
                    }
                    readStripesHeight += currentStripeHeight;
                    // Y counts from the top because MRC rows are stored bottom first; the first
                    // stripe read is the lowest in the image. The same bitmap is reused for every
                    // stripe, so each part must be consumed before the next is requested.
                    yield return CreateImagePart(readBuffer, 0, header.height - readStripesHeight, header.width,
                        currentStripeHeight, strideY);
                    Progress = readStripesHeight / (1.0 * header.height);
                    currentStripeHeight = Math.Min(header.height - readStripesHeight, stripeHeight);
                }
                Progress = 1.0;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        /// <summary>
        /// Extract Mrc header in a very old fashioned way. Does not properly deal with extended headers.
        /// </summary>
        private void ReadHeaders()
        {
            FileStream fs = null;
            BinaryReader reader = null;
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(fs);

                header = new MrcHeader();
                fs.Position = headerNxOffset;
                header.width = reader.ReadInt32();
                fs.Position = headerNyOffset;
                header.height = reader.ReadInt32();
                fs.Position = headerModeOffset;
                header.mode = reader.ReadInt32();
                fs.Position = headerNzOffset;
                header.nz = reader.ReadInt32();
                fs.Position = headerNextOffset;
                header.extendedHeaderBlockSize = reader.ReadInt32();

                // Limited both by the block size and by the slice count; a negative block size
                // yields no extended headers.
                int extendedHeaderCount = Math.Max(0, Math.Min(header.extendedHeaderBlockSize / extendedHeaderSize, header.nz));
                extendedHeaders = new MrcExtendedHeader[extendedHeaderCount];
                for (int i = 0; i < extendedHeaderCount; i++)
                {
                    extendedHeaders[i] = ReadExtendedHeader(i, fs, reader);
                }

                pixelFormat = MrcModeToPixelFormat(header.mode);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        MrcExtendedHeader ReadExtendedHeader(int imageIndex, FileStream fs, BinaryReader reader)
        {
            // Each record is read at its own offset, so fields beyond the ones read are ignored.
            fs.Position = extendedHeaderBlockOffset + imageIndex * extendedHeaderSize;
            MrcExtendedHeader extendedHeader = new MrcExtendedHeader();
            float alpha = reader.ReadSingle();
            float beta = reader.ReadSingle();
            float stageX = reader.ReadSingle();
            float stageY = reader.ReadSingle();
            float stageZ = reader.ReadSingle();
            extendedHeader.StagePosition = new MrcStagePosition
                {
                    X = stageX,
                    Y = stageY,
                    Z = stageZ,
                    Alpha = alpha,
                    Beta = beta
                };
            float shiftX = reader.ReadSingle();
            float shiftY = reader.ReadSingle();
            extendedHeader.BeamShift = new PointF(shiftX, shiftY);
            extendedHeader.Defocus = reader.ReadSingle();
            extendedHeader.ExposureTime = reader.ReadSingle();
            extendedHeader.MeanIntensity = reader.ReadSingle();
            extendedHeader.TiltAxisAngle = reader.ReadSingle();
            extendedHeader.PixelSize = reader.ReadSingle();
            extendedHeader.Magnification = reader.ReadSingle();
            extendedHeader.HighTension = reader.ReadSingle();
            // Binning is stored as a float and rounded to the nearest integer, e.g. 1.9 becomes 2.
            extendedHeader.Binning = (int)Math.Floor(reader.ReadSingle() + 0.5f);
            extendedHeader.AppliedDefocus = reader.ReadSingle();
            return extendedHeader;
        }

        void ThrowIfNotsupportedEncoding()
        {
            if (!pixelFormat.HasValue)
            {
                throw new Exception(string.Format("Mrc image mode {0} is not supported.", header.mode));
            }
        }

        byte[] GetOrCreateBuffer(int bufferSize)
        {
            if (buffer != null &&
                buffer.Length >= bufferSize)
            {
                return buffer;
            }

            try
            {
                buffer = new byte[bufferSize];
            }
            catch (OutOfMemoryException ex)
            {
                Log.WriteException(
                    "OutOfMemoryException while trying to create a new buffer.",
                    "InternalError",
                    "Mrc",
                    ex);
                // Force garbage collection, since bitmap might be wasting memory (yes it does).
                GC.Collect();
                buffer = new byte[bufferSize];
            }
            return buffer;
        }

        WriteableBitmap GetOrCreateWriteableBitmap(int width, int height, PixelFormat format)
        {
            // Only a bitmap of the same size and format is reused, so a shorter last stripe gets a
            // bitmap of its own height.
            if (bitmap != null &&
                bitmap.PixelWidth == width &&
                bitmap.PixelHeight == height &&
                bitmap.Format == format)
            {
                return bitmap;
            }
            try
            {
                bitmap = new WriteableBitmap(width, height, 96, 96, format, palette: null);
            }
            catch (OutOfMemoryException ex)
            {
                Log.WriteException(
                    "OutOfMemoryException while trying to create a new WriteableBitmap.",
                    "InternalError",
                    "Mrc",
                    ex);
                // Force garbage collection, since bitmap might be wasting memory (yes it does).
                GC.Collect();
                bitmap = new WriteableBitmap(width, height, 96, 96, format, palette: null);                
            }
            return bitmap;
        }

        /// <summary>
        /// Modes not listed here yield null, which makes reading image stripes throw.
        /// </summary>
        PixelFormat? MrcModeToPixelFormat(int mrcMode)
        {
            switch (mrcMode)
            {
                case 0:
                    return PixelFormats.Gray8;
                case 1:
                    return PixelFormats.Gray16;
                case 2:
                    return PixelFormats.Gray32Float;
                case 6:
                    return PixelFormats.Gray16;
                case 16:
                    return PixelFormats.Rgb24;
            }
            return null;
        }

        ImageFileHelper.ImagePart CreateImagePart(byte[] buffer, int x, int y, int width, int height, int stride)
        {
            ThrowIfNotsupportedEncoding();
            WriteableBitmap bitmap = GetOrCreateWriteableBitmap(width, height, pixelFormat.Value);
            bitmap.Lock();
            var target = bitmap.BackBuffer;
            // Flip the rows since MrcFiles start with the LOWEST line.
            for (int row = height - 1; row >= 0; row -=1)
            {
                System.Runtime.InteropServices.Marshal.Copy(buffer, row * stride, target, stride);
                target += bitmap.BackBufferStride;
            }
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap.Unlock();
            return new ImageFileHelper.ImagePart(new Rectangle(x, y, width, height), bitmap);
        }

        public int PixelWidth
        {
            get { return header.width; }
        }

        public int PixelHeight
        {
            get { return header.height; }
        }

        public PixelFormat PixelFormat
        {
            // Throws InvalidOperationException for unsupported modes.
            get { return pixelFormat.Value; }
        }

        #region ProgressChanged Event

        public event EventHandler ProgressChanged;

        void OnProgressChanged()
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the ProgressChanged event.
        /// </summary>
        public double Progress
        {
            get
            {
                return progress;
            }

            private set
            {
                
                // The event fires only when the value actually changes.
                if (progress != value)
                {
                    progress = value;
                    OnProgressChanged();
                }
            }
        }

        #endregion

        /// <summary>
        /// This file is a trivial implementation of an Mrc Header. I am sure there are open source
        /// header readers and writers on the net. This is just a brief read path.
        /// </summary>
        struct MrcHeader
        {
            public int width;
            public int height;
            public int nz; // Slices aka images
            public int mode; // Pixel format
            public int extendedHeaderBlockSize;
        };
    }
}
