/*
 * Moves and converts pixel data between WPF bitmaps, GDI+ Bitmaps, RawImage objects and pinned
 * ImageBuffers, and builds grayscale versions, stretched histograms, palettes and saved files from
 * them. The RawImage copy routines choose a read or write accessor from each image's encoding and
 * bit depth, turn the descriptor offset plus any X/Y position into a raw pointer, and copy row by
 * row with memcpy, stepping each side by its own row stride. Those routines dispose their
 * accessors in finally blocks, and they log failures and rethrow them. The two grayscale palettes
 * are built on first request and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using Rendario.Imaging.RawImage;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.IO;
using System.Threading;
using Rendario.Logging;
using Color = System.Drawing.Color;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// Helper class for image manipulation.
    /// </summary>
    static public class ImageUtilities
    {
        /// <summary>
        /// C string copy function
        /// </summary>
        /// <param name="dest">pointer ot the destination memory</param>
        /// <param name="src">pointer to the source memory</param>
        /// <param name="count">number of bytes to copy</param>
        /// <returns></returns>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, UIntPtr count);

        /// <summary>
        /// Releases the GDI bitmap handle that GetBitmapSourceWrapper gets from Bitmap.GetHbitmap;
        /// a handle from GetHbitmap belongs to its caller.
        /// </summary>
        [DllImport("gdi32")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Byte comparison from the C runtime; AreTheSame treats any nonzero result as a difference
        /// between two pixel buffers.
        /// </summary>
        [DllImport("msvcrt.dll")]
        unsafe private static extern int memcmp(byte* b1, byte* b2, int count);




        /// <summary>
        /// Palette with semitransparent grayscale.
        /// </summary>
        private static System.Drawing.Imaging.ColorPalette transparentGrayscalePalette;

        /// <summary>
        /// Palette with opaque grayscale.
        /// </summary>
        private static System.Drawing.Imaging.ColorPalette grayscalePalette;

        /// <summary>
        /// Returns the byte length of one row padded up to a multiple of four, the layout
        /// ImageBuffer allocates. Adding 3 and masking with ~3 rounds up: width 5 at 24 bits gives
        /// 15 + 3 = 18, and 18 &amp; ~3 = 16. Only 8, 16, 24 and 32 bits per pixel are handled, so
        /// any other depth, such as Rgb48, throws NotSupportedException. Channel layout is not
        /// looked at: Bgr32 and Bgra32 both give width * 4.
        /// </summary>
        public static int GetStride(int width, System.Windows.Media.PixelFormat format)
        {
            switch (format.BitsPerPixel)
            {
                case 8:
                    return (width + 3) & ~3;
                case 16:
                    return ((width * 2) + 3) & ~3;
                case 24:
                    return ((width * 3) + 3) & ~3;
                case 32:
                    // Four bytes per pixel already keeps every row a multiple of four, so no
                    // rounding is needed.
                    return width * 4;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Lets the finally blocks dispose every accessor variable unconditionally, since each
        /// method opens only one accessor per image and leaves the others null.
        /// </summary>
        private static void DisposeAccessor(IDisposable accessor)
        {
            if (accessor != null)
            {
                accessor.Dispose();
            }
        }

        #region Conversion between Bitmap/BitmapSource and RawImage

        /// <summary>
        /// Maps a WPF pixel format to the RawImage encoding and total bits per pixel used to
        /// allocate a matching RawImage. Only the seven formats tested here are accepted; others,
        /// including Bgr32, Pbgra32 and Indexed8, throw NotSupportedException. Rgb48 and Rgba64
        /// keep 16 bits per channel, so bits is 48 or 64.
        /// </summary>
        public static void GetRawImageEncoding(System.Windows.Media.PixelFormat pixelFormat, out Rendario.Imaging.RawImage.Encoding encoding, out int bits)
        {
            if (pixelFormat == System.Windows.Media.PixelFormats.Gray8)
            {
                encoding = Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT;
                bits = 8;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Gray16)
            {
                encoding = Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT;
                bits = 16;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Rgb24)
            {
                encoding = Rendario.Imaging.RawImage.Encoding.RGB;
                bits = 24;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Bgr24)
            {
                encoding = Rendario.Imaging.RawImage.Encoding.BGR;
                bits = 24;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Rgb48)
            {
                encoding = Rendario.Imaging.RawImage.Encoding.RGB;
                bits = 48;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Bgra32)
            {
                encoding = Rendario.Imaging.RawImage.Encoding.BGRA;
                bits = 32;
            }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Rgba64)
            {
                encoding = Rendario.Imaging.RawImage.Encoding.RGBA;
                bits = 64;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// GDI+ counterpart of the WPF mapping. GDI+ stores Format24bppRgb and Format32bppArgb
        /// pixels in blue, green, red (alpha) byte order, so they map to BGR and BGRA.
        /// Format8bppIndexed is reported as 8-bit straight grey, so its palette plays no part and
        /// index bytes count as grey levels.
        /// </summary>
        public static void GetRawImageEncoding(System.Drawing.Imaging.PixelFormat pixelFormat, out Rendario.Imaging.RawImage.Encoding encoding, out int bits)
        {
            switch (pixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    encoding = Rendario.Imaging.RawImage.Encoding.BGR;
                    bits = 24;
                    break;

                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    encoding = Rendario.Imaging.RawImage.Encoding.BGRA;
                    bits = 32;
                    break;

                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                    encoding = Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT;
                    bits = 16;
                    break;

                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    encoding = Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT;
                    bits = 8;
                    break;

                default:
                    throw new NotSupportedException(String.Format("PixelFormat {0} is not supported.", pixelFormat));
            }
        }

        /// <summary>
        /// Converts Bitmap to RawImage.
        /// </summary>
        /// <param name="srcImage">The bitmap.</param>
        /// <returns>Corresponding RawImage.</returns>
        public static Rendario.Imaging.RawImage.RawImage Bitmap2RawImage(Bitmap srcImage)
        {
            Rendario.Imaging.RawImage.Encoding encoding;
            Int32 bits;
            // The destination encoding is derived from the source format, so each source format
            // accepted here meets a matching destination branch in the copying overload.
            GetRawImageEncoding(srcImage.PixelFormat, out encoding, out bits);
            Rendario.Imaging.RawImage.RawImage destImage = new Rendario.Imaging.RawImage.RawImage(srcImage.Width, srcImage.Height, encoding, bits, Access.Modify);
            Bitmap2RawImage(srcImage, destImage);
            return destImage;
        }

        /// <summary>
        /// Converts Bitmap to RawImage.
        /// </summary>
        /// <param name="srcImage">The bitmap.</param>
        /// <param name="destImage">The resulting RawImage.</param>
        public static void Bitmap2RawImage(Bitmap srcImage, Rendario.Imaging.RawImage.RawImage destImage)
        {
            // Only one of these accessors is opened, depending on the destination encoding; the
            // finally block disposes whichever was set.
            RawImage.WriteAccessor<Color> colorAccessor = null;
            RawImage.WriteAccessor<ushort> ushortAccessor = null;
            RawImage.WriteAccessor<byte> byteAccessor = null;
            try
            {
                // A channel offset of -1 means the channel is absent: a source without alpha reads
                // as 255, and a destination without alpha skips the alpha write.
                const int ignore = -1;
                IntPtr dest;
                int sb = ignore;
                int sg = ignore;
                int sr = ignore;
                int sa = ignore;
                int strideSrc;
                bool srcIsMultiByte = false;
                bool destIsMultiByte = false;

                // Records where blue, green, red and alpha sit inside one source pixel and how
                // many bytes a pixel takes. Grey formats leave the channel offsets at -1 and
                // srcIsMultiByte false, which later sends them down the row-copy path.
                switch (srcImage.PixelFormat)
                {
                    case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                        sb = 0;
                        sg = 1;
                        sr = 2;
                        strideSrc = 3;
                        srcIsMultiByte = true;
                        break;

                    case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                        sb = 0;
                        sg = 1;
                        sr = 2;
                        sa = 3;
                        strideSrc = 4;
                        srcIsMultiByte = true;
                        break;

                    case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                        strideSrc = 2;
                        break;

                    case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                        strideSrc = 1;
                        break;

                    default:
                        throw new NotSupportedException(String.Format("PixelFormat {0} is not supported.", srcImage.PixelFormat));
                }

                int db = ignore;
                int dg = ignore;
                int dr = ignore;
                int da = ignore;
                // Records where each channel goes in the destination. RGB and RGBA put red at byte
                // 0 and blue at byte 2, so writing through these offsets swaps channels: a BGR
                // source pixel 10, 20, 30 lands in an RGB destination as 30, 20, 10.
                if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (destImage.Descriptor.Bits == 32))
                {
                    colorAccessor = destImage.GetWriteAccess<Color>();
                    dest = colorAccessor.Ptr(destImage.Descriptor.Offset);
                    db = 0;
                    dg = 1;
                    dr = 2;
                    da = 3;
                    destIsMultiByte = true;
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGBA) && (destImage.Descriptor.Bits == 32))
                {
                    colorAccessor = destImage.GetWriteAccess<Color>();
                    dest = colorAccessor.Ptr(destImage.Descriptor.Offset);
                    db = 2;
                    dg = 1;
                    dr = 0;
                    da = 3;
                    destIsMultiByte = true;
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (destImage.Descriptor.Bits == 24))
                {
                    colorAccessor = destImage.GetWriteAccess<Color>();
                    dest = colorAccessor.Ptr(destImage.Descriptor.Offset);
                    db = 2;
                    dg = 1;
                    dr = 0;
                    destIsMultiByte = true;
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGR) && (destImage.Descriptor.Bits == 24))
                {
                    colorAccessor = destImage.GetWriteAccess<Color>();
                    dest = colorAccessor.Ptr(destImage.Descriptor.Offset);
                    db = 0;
                    dg = 1;
                    dr = 2;
                    destIsMultiByte = true;
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 8))
                {
                    // Grey destinations get no channel offsets and keep destIsMultiByte false, so
                    // they pair only with grey sources.
                    byteAccessor = destImage.GetWriteAccess<byte>();
                    dest = byteAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 16))
                {
                    ushortAccessor = destImage.GetWriteAccess<ushort>();
                    dest = ushortAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "subImage");
                }

                bool isMultiByte = srcIsMultiByte && destIsMultiByte;

                // Colour goes only to colour and grey only to grey. For grey, the source pixel
                // size must equal the destination StrideX, because rows are copied as raw bytes: a
                // 16-bit grey source of 2 bytes per pixel into a destination whose StrideX is 1
                // throws here.
                if ((srcIsMultiByte != destIsMultiByte) ||
                    (!isMultiByte && !srcIsMultiByte && (strideSrc != destImage.Descriptor.StrideX)))
                {
                    throw new ArgumentException(String.Format("Incompatible pixelFormats: src: {0} dest: {1}/{2}", srcImage.PixelFormat, destImage.Descriptor.Encoding, destImage.Descriptor.Bits));
                }
                // The bitmap is locked in its own pixel format so GDI+ performs no conversion, and
                // srcData.Stride gives the real, possibly padded, row length.
                BitmapData srcData = srcImage.LockBits(
                           new Rectangle(0, 0, srcImage.Width, srcImage.Height),
                           ImageLockMode.ReadOnly, srcImage.PixelFormat);
                // This inner finally unlocks the bitmap before the outer finally disposes the
                // destination accessor, whether or not the copy throws.
                try
                {
                    // Each side advances rows by its own stride, since GDI+ pads rows to four
                    // bytes and the RawImage descriptor carries its own StrideY.
                    int strideSrcImage = srcData.Stride;
                    int destStrideImage = destImage.Descriptor.StrideY;
                    int destStrideX = destImage.Descriptor.StrideX;
                    unsafe
                    {

                        byte* srcScan0 = (byte*)srcData.Scan0.ToPointer();
                        byte* destScan0 = (byte*)dest.ToPointer();

                        if (isMultiByte)
                        {
                            for (int h = 0; h < srcData.Height; ++h)
                            {
                                // Working pointers are taken from the row starts so the per-pixel
                                // steps leave the row starts alone; those advance by whole strides
                                // after each row.
                                byte* src = srcScan0;
                                byte* destp = destScan0;
                                for (int w = 0; w < srcImage.Width; ++w)
                                {
                                    byte bb = src[sb];
                                    byte gg = src[sg];
                                    byte rr = src[sr];
                                    byte aa;
                                    // Format24bppRgb has no alpha, so a BGRA or RGBA destination
                                    // receives an opaque 255.
                                    if (sa >= 0)
                                        aa = src[sa];
                                    else
                                        aa = 255;
                                    destp[db] = bb;
                                    destp[dg] = gg;
                                    destp[dr] = rr;
                                    // BGR and RGB destinations have da at -1, so the source alpha
                                    // is dropped.
                                    if (da >= 0)
                                        destp[da] = aa;
                                    // Source pixels advance by the pixel size set in the switch, 3
                                    // or 4 bytes, and destination pixels by the descriptor
                                    // StrideX, so a 24-bit source can fill a 32-bit destination.
                                    src += strideSrc;
                                    destp += destStrideX;
                                }
                                srcScan0 += strideSrcImage;
                                destScan0 += destStrideImage;
                            }

                        }
                        else
                        {
                            for (int h = 0; h < srcData.Height; ++h)
                            {
                                // Grey rows are copied unchanged, width times pixel size bytes per
                                // row: 100 pixels of 16-bit grey copy 200 bytes, and row padding
                                // is left out.
                                ImageUtilities.memcpy(new IntPtr(destScan0), new IntPtr(srcScan0), new UIntPtr((uint)(srcImage.Width * strideSrc)));
                                srcScan0 += strideSrcImage;
                                destScan0 += destStrideImage;
                            }

                        }
                    }
                }
                finally
                {
                    srcImage.UnlockBits(srcData);
                }
            }
            catch (Exception e)
            {
                // The exception is logged with its context and rethrown with a bare throw, which
                // keeps the original stack trace.
                Rendario.Logging.Log.WriteException("Exception thrown when copying Bitmap to RawImage",
                    "InternalError", "ImageUtilities", e);
                throw;
            }
            finally
            {
                // Runs after the bitmap has been unlocked; accessors that stayed null are skipped.
                DisposeAccessor(colorAccessor);
                DisposeAccessor(ushortAccessor);
                DisposeAccessor(byteAccessor);
            }
        }


        /// <summary>
        /// Converts BitmapSource to RawImage.
        /// </summary>
        /// <param name="srcImage">The bitmap.</param>
        /// <returns>Corresponding RawImage.</returns>
        public static Rendario.Imaging.RawImage.RawImage BitmapSource2RawImage(BitmapSource srcImage)
        {
            Rendario.Imaging.RawImage.Encoding encoding;
            Int32 bits;
            // Allocates a RawImage whose encoding and bits follow the source's WPF format, e.g.
            // Gray16 gives 16-bit straight grey, then fills it with the two-argument overload.
            GetRawImageEncoding(srcImage.Format, out encoding, out bits);
            Rendario.Imaging.RawImage.RawImage destImage = new Rendario.Imaging.RawImage.RawImage(srcImage.PixelWidth, srcImage.PixelHeight, encoding, bits, Access.Modify);
            BitmapSource2RawImage(srcImage, destImage);
            return destImage;
        }

        /// <summary>
        /// Converts BitmapSource to RawImage.
        /// </summary>
        /// <param name="srcImage">The bitmap.</param>
        /// <param name="destImage">The resulting RawImage.</param>
        public static void BitmapSource2RawImage(BitmapSource srcImage, Rendario.Imaging.RawImage.RawImage destImage)
        {
            // No channel reordering happens here: CopyPixels writes bytes in the source's own WPF
            // layout, and the encoding test only selects which accessor opens the destination
            // memory. Four encoding and bit pairs are accepted; any other destination throws
            // ArgumentException before anything is copied.
            RawImage.WriteAccessor<Color> colorAccessor = null;
            RawImage.WriteAccessor<ushort> ushortAccessor = null;
            RawImage.WriteAccessor<byte> byteAccessor = null;
            try
            {
                IntPtr destination;

                if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (destImage.Descriptor.Bits == 32))
                {
                    colorAccessor = destImage.GetWriteAccess<Color>();
                    destination = colorAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (destImage.Descriptor.Bits == 24))
                {
                    colorAccessor = destImage.GetWriteAccess<Color>();
                    destination = colorAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 8))
                {
                    byteAccessor = destImage.GetWriteAccess<byte>();
                    destination = byteAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 16))
                {
                    ushortAccessor = destImage.GetWriteAccess<ushort>();
                    destination = ushortAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "subImage");
                }

                // Rows are written at the destination StrideY, and the buffer size passed is
                // StrideY times Height, e.g. 300 * 100 = 30000 bytes; Int32Rect.Empty asks for the
                // whole source.
                int stride = destImage.Descriptor.StrideY;
                int size = stride * destImage.Descriptor.Height;
                srcImage.CopyPixels(Int32Rect.Empty, destination, size, stride);
            }
            catch (Exception e)
            {
                Rendario.Logging.Log.WriteException("Exception thrown when copying BitmapSource to RawImage",
                    "InternalError", "ImageUtilities", e);
                throw;
            }
            finally
            {
                DisposeAccessor(colorAccessor);
                DisposeAccessor(ushortAccessor);
                DisposeAccessor(byteAccessor);
            }
        }

        /// <summary>
        /// Copies a part of image from one RawImage RawImage to another.
        /// </summary>
        /// <param name="srcImage">The bigger image.</param>
        /// <param name="subRect">The dimensions of image part to be copied.</param>
        /// <returns>The resulting smaller image part.</returns>
        public static Rendario.Imaging.RawImage.RawImage CopySubImage(Rendario.Imaging.RawImage.RawImage srcImage, Rectangle subRect)
        {
            // The new image has the rectangle's size and the source's encoding and bits, so its
            // rows are as long as the bytes copied per row.
            var destImage = new Rendario.Imaging.RawImage.RawImage(subRect.Width, subRect.Height, srcImage.Descriptor.Encoding, srcImage.Descriptor.Bits, Rendario.Imaging.RawImage.Access.Modify);
            CopySubImage(srcImage, subRect, destImage);
            return destImage;
        }

        /// <summary>
        /// The copy is driven by srcRect's width and height and starts at the destination's origin,
        /// so destSize only sets the canvas and the copied region sits in its top-left corner.
        /// </summary>
        public static Rendario.Imaging.RawImage.RawImage CopySubImage(Rendario.Imaging.RawImage.RawImage srcImage, Rectangle srcRect, System.Drawing.Size destSize)
        {
            var destImage = new Rendario.Imaging.RawImage.RawImage(destSize.Width, destSize.Height, srcImage.Descriptor.Encoding, srcImage.Descriptor.Bits, Rendario.Imaging.RawImage.Access.Modify);
            CopySubImage(srcImage, srcRect, destImage);
            return destImage;
        }

        public static void CopySubImage(Rendario.Imaging.RawImage.RawImage srcImage, Rectangle subRect, Rendario.Imaging.RawImage.RawImage destImage)
        {
            // Each image opens one accessor, selected by encoding and bits; there are six
            // variables because the accessor type differs with pixel size. Bytes are copied
            // unchanged, so both images are expected to share one layout.
            RawImage.ReadAccessor<Color> srcColorAccessor = null;
            RawImage.ReadAccessor<ushort> srcUshortAccessor = null;
            RawImage.ReadAccessor<byte> srcByteAccessor = null;
            RawImage.WriteAccessor<Color> destColorAccessor = null;
            RawImage.WriteAccessor<ushort> destUshortAccessor = null;
            RawImage.WriteAccessor<byte> destByteAccessor = null;
            try
            {
                IntPtr destination;
                // Accepted destinations are 32-bit BGRA, 24-bit RGB and 8 or 16-bit straight grey;
                // others throw before the source is opened.
                if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (destImage.Descriptor.Bits == 32))
                {
                    destColorAccessor = destImage.GetWriteAccess<Color>();
                    destination = destColorAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (destImage.Descriptor.Bits == 24))
                {
                    destColorAccessor = destImage.GetWriteAccess<Color>();
                    destination = destColorAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 8))
                {
                    destByteAccessor = destImage.GetWriteAccess<byte>();
                    destination = destByteAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 16))
                {
                    destUshortAccessor = destImage.GetWriteAccess<ushort>();
                    destination = destUshortAccessor.Ptr(destImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "destImage");
                }

                IntPtr source;
                if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (srcImage.Descriptor.Bits == 32))
                {
                    srcColorAccessor = srcImage.GetReadAccess<Color>();
                    // The source pointer starts at the rectangle's top-left pixel, Offset + X *
                    // StrideX + Y * StrideY: for a BGRA image with StrideX 4, StrideY 4000 and
                    // Offset 0, origin (10, 5) starts at 40 + 20000 = 20040 bytes.
                    source = srcColorAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (srcImage.Descriptor.Bits == 24))
                {
                    srcColorAccessor = srcImage.GetReadAccess<Color>();
                    source = srcColorAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (srcImage.Descriptor.Bits == 8))
                {
                    srcByteAccessor = srcImage.GetReadAccess<byte>();
                    source = srcByteAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (srcImage.Descriptor.Bits == 16))
                {
                    srcUshortAccessor = srcImage.GetReadAccess<ushort>();
                    source = srcUshortAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "srcImage");
                }

                // The destination StrideX is not needed because each row is copied as one block.
                int srcStrideX = srcImage.Descriptor.StrideX;
                int srcStrideY = srcImage.Descriptor.StrideY;
                int destStrideY = destImage.Descriptor.StrideY;

                unsafe
                {
                    byte* srcLine = (byte*)source.ToPointer();
                    byte* destLine = (byte*)destination.ToPointer();
                    for (int h = 0; h < subRect.Height; ++h)
                    {
                        byte* srcPixel = srcLine;
                        byte* destPixel = destLine;
                        // Each row copies Width * StrideX bytes of the source, e.g. 64 pixels of 3
                        // bytes give 192 bytes; source rows then step by the source StrideY and
                        // destination rows by the destination's.
                        memcpy(new IntPtr(destPixel), new IntPtr(srcPixel), new UIntPtr((uint)(subRect.Width * srcStrideX)));
                        srcLine += srcStrideY;
                        destLine += destStrideY;
                    }
                }
            }
            catch (Exception e)
            {
                Rendario.Logging.Log.WriteException("Exception thrown when copying BitmapSource to RawImage",
                    "InternalError", "ImageUtilities", e);
                throw;
            }
            finally
            {
                // Destination accessors are released before source accessors; any that stayed null
                // are skipped.
                DisposeAccessor(destColorAccessor);
                DisposeAccessor(destUshortAccessor);
                DisposeAccessor(destByteAccessor);
                DisposeAccessor(srcColorAccessor);
                DisposeAccessor(srcUshortAccessor);
                DisposeAccessor(srcByteAccessor);
            }
        }


        /// <summary>
        /// Copies a part of RawImage to byte buffer.
        /// </summary>
        /// <param name="srcImage">The bigger image.</param>
        /// <param name="subRect">The dimensions of image part to be copied.</param>
        /// <param name="destImageBuffer">The smaller image part.</param>
        public static void CopySubImage(Rendario.Imaging.RawImage.RawImage srcImage, Rectangle subRect, ImageBuffer destImageBuffer)
        {
            // Copies a rectangle of a RawImage into an ImageBuffer's pinned memory, whose rows
            // start at Buffer and lie Stride bytes apart, padded by GetStride to a multiple of
            // four.
            RawImage.ReadAccessor<Color> colorAccessor = null;
            RawImage.ReadAccessor<ushort> ushortAccessor = null;
            RawImage.ReadAccessor<byte> byteAccessor = null;
            try
            {
                IntPtr source;
                // The same four source encodings as the RawImage overload; the start address is
                // moved to the rectangle's top-left pixel.
                if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (srcImage.Descriptor.Bits == 32))
                {
                    colorAccessor = srcImage.GetReadAccess<Color>();
                    source = colorAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (srcImage.Descriptor.Bits == 24))
                {
                    colorAccessor = srcImage.GetReadAccess<Color>();
                    source = colorAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (srcImage.Descriptor.Bits == 8))
                {
                    byteAccessor = srcImage.GetReadAccess<byte>();
                    source = byteAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (srcImage.Descriptor.Bits == 16))
                {
                    ushortAccessor = srcImage.GetReadAccess<ushort>();
                    source = ushortAccessor.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "srcImage");
                }

                // Buffer reads the pinned address, so the ImageBuffer must still be allocated when
                // this runs.
                IntPtr destination = destImageBuffer.Buffer;

                int srcStrideX = srcImage.Descriptor.StrideX;
                int srcStrideY = srcImage.Descriptor.StrideY;
                int destStride = destImageBuffer.Stride;

                unsafe
                {
                    byte* srcLine = (byte*)source.ToPointer();
                    byte* destLine = (byte*)destination.ToPointer();
                    for (int h = 0; h < subRect.Height; ++h)
                    {
                        byte* srcPixel = srcLine;
                        byte* destPixel = destLine;
                        // Each row copies Width * StrideX bytes; 16-bit grey with width 3 puts 6
                        // bytes into an 8-byte buffer row and leaves the two padding bytes as they
                        // were.
                        memcpy(new IntPtr(destPixel), new IntPtr(srcPixel), new UIntPtr((uint)(subRect.Width * (uint)srcStrideX)));
                        srcLine += srcStrideY;
                        destLine += destStride;
                    }
                }
            }
            catch (Exception e)
            {
                Rendario.Logging.Log.WriteException("Exception thrown when copying RawImage to ImageBuffer",
                    "InternalError", "ImageUtilities", e);
                throw;
            }
            finally
            {
                DisposeAccessor(colorAccessor);
                DisposeAccessor(ushortAccessor);
                DisposeAccessor(byteAccessor);
            }
        }

        /// <summary>
        /// Copies the while RawImage RawImage srcImage to RawImage RawImage destImage at position position.
        /// </summary>
        /// <param name="destImage">The destination RawImage.</param>
        /// <param name="position">The position in destination image.</param>
        /// <param name="srcImage">The source image</param>
        public static void PasteImage(Rendario.Imaging.RawImage.RawImage destImage, System.Drawing.Point position, Rendario.Imaging.RawImage.RawImage srcImage)
        {
            // Rows are copied as raw bytes, so both images must have the same bits and encoding;
            // mismatches are rejected before any accessor is opened.
            if ((srcImage.Descriptor.Bits != destImage.Descriptor.Bits) || (srcImage.Descriptor.Encoding != destImage.Descriptor.Encoding))
            {
                throw new NotSupportedException("Both images must have the same pixelFormat.");
            }

            RawImage.ReadAccessor<Color> srcColorAccessor = null;
            RawImage.ReadAccessor<ushort> srcUshortAccessor = null;
            RawImage.ReadAccessor<byte> srcByteAccessor = null;
            RawImage.WriteAccessor<Color> destColorAccessor = null;
            RawImage.WriteAccessor<ushort> destUshortAccessor = null;
            RawImage.WriteAccessor<byte> destByteAccessor = null;
            try
            {
                IntPtr destination;
                if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (destImage.Descriptor.Bits == 32))
                {
                    destColorAccessor = destImage.GetWriteAccess<Color>();
                    // Writing starts at position, Offset + X * StrideX + Y * StrideY: with StrideX
                    // 3, StrideY 1200 and position (3, 2) that is 9 + 2400 = 2409 bytes past
                    // Offset.
                    destination = destColorAccessor.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGBA) && (destImage.Descriptor.Bits == 32))
                {
                    destColorAccessor = destImage.GetWriteAccess<Color>();
                    destination = destColorAccessor.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (destImage.Descriptor.Bits == 24))
                {
                    destColorAccessor = destImage.GetWriteAccess<Color>();
                    destination = destColorAccessor.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGR) && (destImage.Descriptor.Bits == 24))
                {
                    destColorAccessor = destImage.GetWriteAccess<Color>();
                    destination = destColorAccessor.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 8))
                {
                    destByteAccessor = destImage.GetWriteAccess<byte>();
                    destination = destByteAccessor.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if ((destImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (destImage.Descriptor.Bits == 16))
                {
                    destUshortAccessor = destImage.GetWriteAccess<ushort>();
                    destination = destUshortAccessor.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "destImage");
                }

                IntPtr source;
                // The whole source is read from its first pixel, so its pointer uses only the
                // descriptor offset. Six encoding and bit pairs are accepted on each side,
                // including BGR and RGBA, which the CopySubImage overloads do not take.
                if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (srcImage.Descriptor.Bits == 32))
                {
                    srcColorAccessor = srcImage.GetReadAccess<Color>();
                    source = srcColorAccessor.Ptr(srcImage.Descriptor.Offset);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGBA) && (srcImage.Descriptor.Bits == 32))
                {
                    srcColorAccessor = srcImage.GetReadAccess<Color>();
                    source = srcColorAccessor.Ptr(srcImage.Descriptor.Offset);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (srcImage.Descriptor.Bits == 24))
                {
                    srcColorAccessor = srcImage.GetReadAccess<Color>();
                    source = srcColorAccessor.Ptr(srcImage.Descriptor.Offset);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGR) && (srcImage.Descriptor.Bits == 24))
                {
                    srcColorAccessor = srcImage.GetReadAccess<Color>();
                    source = srcColorAccessor.Ptr(srcImage.Descriptor.Offset);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (srcImage.Descriptor.Bits == 8))
                {
                    srcByteAccessor = srcImage.GetReadAccess<byte>();
                    source = srcByteAccessor.Ptr(srcImage.Descriptor.Offset);
                }
                else if ((srcImage.Descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (srcImage.Descriptor.Bits == 16))
                {
                    srcUshortAccessor = srcImage.GetReadAccess<ushort>();
                    source = srcUshortAccessor.Ptr(srcImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "srcImage");
                }

                int srcStrideX = srcImage.Descriptor.StrideX;
                int srcStrideY = srcImage.Descriptor.StrideY;
                int destStrideY = destImage.Descriptor.StrideY;

                unsafe
                {
                    byte* srcLine = (byte*)source.ToPointer();
                    byte* destLine = (byte*)destination.ToPointer();
                    // Every source row is copied at full width, so the pasted block reaches
                    // position.X + Width columns and position.Y + Height rows of the destination;
                    // both must lie inside it.
                    for (int h = 0; h < srcImage.Descriptor.Height; ++h)
                    {
                        byte* srcPixel = srcLine;
                        byte* destPixel = destLine;
                        // Row length is the source Width * StrideX, while destination rows step by
                        // the destination StrideY, so the two images may differ in width.
                        memcpy(new IntPtr(destPixel), new IntPtr(srcPixel), new UIntPtr((uint)(srcImage.Descriptor.Width * srcStrideX)));
                        srcLine += srcStrideY;
                        destLine += destStrideY;
                    }
                }
            }
            catch (Exception e)
            {

                Rendario.Logging.Log.WriteException("Exception thrown when copying BitmapSource to RawImage",
                    "InternalError", "ImageUtilities", e);
                throw;
            }
            finally
            {
                DisposeAccessor(destColorAccessor);
                DisposeAccessor(destUshortAccessor);
                DisposeAccessor(destByteAccessor);
                DisposeAccessor(srcColorAccessor);
                DisposeAccessor(srcUshortAccessor);
                DisposeAccessor(srcByteAccessor);
            }
        }


        /// <summary>
        /// Converts 32 bit BGRA RawImage to 24 bit RGB by multiplying RGB components with alpha and discarding alpha.
        /// </summary>
        /// <param name="srcImage">RawImage to convert. This image is not modified.</param>
        /// <returns>converted RawImage</returns>
        public static Rendario.Imaging.RawImage.RawImage Convert32BGRATo24RGB(Rendario.Imaging.RawImage.RawImage srcImage)
        {
            // Allocates a same-sized 24-bit RGB image and fills it through the two-argument
            // overload.
            var destImage = new Rendario.Imaging.RawImage.RawImage(srcImage.Descriptor.Size, Rendario.Imaging.RawImage.Encoding.RGB, 24, Access.Modify);
            Convert32BGRATo24RGB(srcImage, destImage);
            return destImage;
        }

        /// <summary>
        /// Converts 32 bit BGRA RawImage to 24 bit RGB by multiplying RGB components with alpha and discarding alpha.
        /// </summary>
        /// <param name="srcImage">The source RawImage. This image is not modified.</param>
        /// <param name="destImage">Converted RawImage. Should be the same size as the source.</param>
        public static void Convert32BGRATo24RGB(Rendario.Imaging.RawImage.RawImage srcImage, Rendario.Imaging.RawImage.RawImage destImage)
        {
            // Only the source encoding is checked; the destination is written as three bytes per
            // pixel in red, green, blue order.
            if ((srcImage.Descriptor.Encoding != Rendario.Imaging.RawImage.Encoding.BGRA) || (srcImage.Descriptor.Bits != 32))
            {
                throw new ArgumentException(String.Format("The input image must be 32-bit BGRA, instead, it is {0}-bit {1}", srcImage.Descriptor.Bits, srcImage.Descriptor.Encoding));
            }

            using (RawImage.ReadAccessor<Color> sourceAccessor = srcImage.GetReadAccess<Color>())
            using (RawImage.ReadAccessor<Color> destAccessor = destImage.GetReadAccess<Color>())
            {
                unsafe
                {
                    const int sourceElementsInPixel = 4;
                    const int destElementsInPixel = 3;
                    int sourceStride = srcImage.Descriptor.StrideY;
                    int destStride = destImage.Descriptor.StrideY;
                    int sourceOffset = srcImage.Descriptor.Offset;
                    int destOffset = destImage.Descriptor.Offset;
                    // Each row's pointers are recomputed from running offsets, so row padding on
                    // either side is skipped; within a row the source steps 4 bytes and the
                    // destination 3.
                    for (int i = 0; i < srcImage.Descriptor.Height; ++i)
                    {
                        byte* source = (byte*)sourceAccessor.Ptr(sourceOffset).ToPointer();
                        byte* dest = (byte*)destAccessor.Ptr(destOffset).ToPointer();
                        for (int j = 0; j < srcImage.Descriptor.Width; ++j)
                        {
                            byte blue = *source;
                            byte green = *(source + 1);
                            byte red = *(source + 2);
                            byte alpha = *(source + 3);

                            // Each colour is scaled by alpha / 255 in int arithmetic before the
                            // cast, so the product cannot overflow a byte: blue 200 with alpha 128
                            // gives 25600 / 255 = 100. Alpha 0 yields black and alpha 255 leaves
                            // the colour unchanged.
                            blue = (byte)(blue * alpha / 255);
                            green = (byte)(green * alpha / 255);
                            red = (byte)(red * alpha / 255);

                            *dest = red;
                            *(dest + 1) = green;
                            *(dest + 2) = blue;

                            source += sourceElementsInPixel;
                            dest += destElementsInPixel;
                        }
                        sourceOffset += sourceStride;
                        destOffset += destStride;
                    }
                }
            }
        }

        /// <summary>
        /// Converts 24 bit RGB RawImage to 32 bit BGRA adding an alpha component
        /// </summary>
        /// <param name="srcImage">RawImage to convert. This image is not modified.</param>
        /// <returns>converted RawImage</returns>
        public static Rendario.Imaging.RawImage.RawImage Convert24RGBTo32BGRA(Rendario.Imaging.RawImage.RawImage srcImage)
        {
            // Allocates a same-sized 32-bit BGRA image and fills it through the two-argument
            // overload.
            var destImage = new Rendario.Imaging.RawImage.RawImage(srcImage.Descriptor.Size, Rendario.Imaging.RawImage.Encoding.BGRA, 32, Access.Modify);
            Convert24RGBTo32BGRA(srcImage, destImage);
            return destImage;
        }

        /// <summary>
        /// Converts 24 bit RGB RawImage to 32 bit BGRA adding an alpha component
        /// </summary>
        /// <param name="srcImage">The source RawImage. This image is not modified.</param>
        /// <param name="destImage">Converted RawImage. Should be the same size as the source.</param>
        public static void Convert24RGBTo32BGRA(Rendario.Imaging.RawImage.RawImage srcImage, Rendario.Imaging.RawImage.RawImage destImage)
        {
            // Only the source encoding is checked; each destination pixel is written as blue,
            // green, red and an opaque alpha.
            if ((srcImage.Descriptor.Encoding != Rendario.Imaging.RawImage.Encoding.RGB) || (srcImage.Descriptor.Bits != 24))
            {
                throw new ArgumentException(String.Format("The input image must be 24-bit RGB, instead, it is {0}-bit {1}", srcImage.Descriptor.Bits, srcImage.Descriptor.Encoding));
            }

            using (RawImage.ReadAccessor<Color> sourceAccessor = srcImage.GetReadAccess<Color>())
            using (RawImage.ReadAccessor<Color> destAccessor = destImage.GetReadAccess<Color>())
            {
                unsafe
                {
                    const int sourceElementsInPixel = 3;
                    const int destElementsInPixel = 4;
                    int sourceStride = srcImage.Descriptor.StrideY;
                    int destStride = destImage.Descriptor.StrideY;
                    int sourceOffset = srcImage.Descriptor.Offset;
                    int destOffset = destImage.Descriptor.Offset;
                    for (int i = 0; i < srcImage.Descriptor.Height; ++i)
                    {
                        byte* source = (byte*)sourceAccessor.Ptr(sourceOffset).ToPointer();
                        byte* dest = (byte*)destAccessor.Ptr(destOffset).ToPointer();
                        for (int j = 0; j < srcImage.Descriptor.Width; ++j)
                        {
                            // Reordering example: RGB bytes 10, 20, 30 become BGRA bytes 30, 20,
                            // 10, 255.
                            byte red = *source;
                            byte green = *(source + 1);
                            byte blue = *(source + 2);

                            *dest = blue;
                            *(dest + 1) = green;
                            *(dest + 2) = red;
                            *(dest + 3) = 0xFF; //alpha

                            source += sourceElementsInPixel;
                            dest += destElementsInPixel;
                        }
                        // Offsets advance by each image's StrideY, so row padding on either side
                        // is neither read nor written.
                        sourceOffset += sourceStride;
                        destOffset += destStride;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts alpha from BGRA WriteableBitmap, multiplies BGR buffer by alpha values.
        /// </summary>
        /// <param name="image">Input image with multiplied BGR buffer.</param>
        public static unsafe void CutAlphaFrom32BGRA(WriteableBitmap image)
        {
            // Only Bgra32 is accepted; Pbgra32 and every other format throw ArgumentException.
            if (image.Format != System.Windows.Media.PixelFormats.Bgra32)
            {
                throw new ArgumentException("Unsupported pixel format: " + image.Format.ToString(), "srcImage");
            }

            // Lock gives write access to the back buffer; it stays locked until the dirty
            // rectangle is added and Unlock is called at the end.
            image.Lock();

            byte* bgra;
            byte* scan0 = (byte*)image.BackBuffer.ToPointer();
            int height = image.PixelHeight;
            int width = image.PixelWidth;
            int srcStride = image.BackBufferStride;
            int sourceElementsInPixel = 4;
            int w = 0;

            // Each pixel is premultiplied in place and then made opaque, e.g. green 100 with alpha
            // 51 becomes 100 * 51 / 255 = 20 with alpha 255. Rows advance by BackBufferStride, so
            // padding bytes are untouched.
            for (int h = 0; h < height; h++)
            {
                bgra = scan0;
                for (w = 0; w < width; ++w)
                {
                    byte blue = *bgra;
                    byte green = *(bgra + 1);
                    byte red = *(bgra + 2);
                    byte alpha = *(bgra + 3);

                    blue = (byte)(blue * alpha / 255);
                    green = (byte)(green * alpha / 255);
                    red = (byte)(red * alpha / 255);

                    *bgra = blue;
                    *(bgra + 1) = green;
                    *(bgra + 2) = red;
                    *(bgra + 3) = 255;
                    bgra += sourceElementsInPixel;
                }
                scan0 += srcStride;
            }

            // The whole image is marked dirty while still locked, as WriteableBitmap requires, so
            // WPF redraws it after Unlock.
            image.AddDirtyRect(new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight));
            image.Unlock();
        }

        /// <summary>
        /// Recodes grayscale to 8-bit using external or (if not given) current minimum and maximum.
        /// </summary>
        /// <param name="bitmapSource">Bitmap source.</param>
        /// <param name="min">Minimum value.</param>
        /// <param name="max">Maximum value.</param>
        /// <returns></returns>
        public static unsafe BitmapSource Recode(BitmapSource bitmapSource, ushort min, ushort max)
        {
            // Stretches 16-bit values linearly from the window min to max onto 0 to 65535 in a
            // copy, then converts that copy to Gray8.
            PixelFormat pf = bitmapSource.Format;

            // Only formats with 16 bits per pixel are recoded, each read as one unsigned 16-bit
            // value per pixel; any other input is returned as the same object.
            if (pf.BitsPerPixel == 16)
        {
            // Pixels are edited in a WriteableBitmap copy, so the caller's bitmap keeps its
            // values.
            WriteableBitmap copyToRecode = new WriteableBitmap(bitmapSource);

                copyToRecode.Lock();

                // max is unsigned, so max <= 0 means max == 0: the window then comes from the
                // image itself, found by scanning every pixel.
                if (max <= 0)
                {
                    // Starting min at 65535 and max at 0 lets the first pixel set both.
                    min = ushort.MaxValue;
                    max = ushort.MinValue;

                    for (int y = 0; y < bitmapSource.PixelHeight; y++)
                    {
                        for (int x = 0; x < bitmapSource.PixelWidth; x++)
                        {
                            byte* ptr = (byte*)copyToRecode.BackBuffer.ToPointer();
                            ptr = ptr + y * copyToRecode.BackBufferStride;
                            // The address works out to row start + 2 * x: (x + 1) * 2 - 1 points
                            // at the pixel's second byte and reading at ptr - 1 steps back to its
                            // first, so for x = 3 the value is read at byte 6 of the row.
                            ptr = ptr + (x + 1) * 2 - 1;

                            ushort value = *(ushort*)(ptr - 1);

                            if (value > max)
                                max = value;
                            if (value < min)
                                min = value;

                        }
                    }
                }

                // The width of the input window, e.g. min 1000 and max 5000 give 4000.
                ushort valueRange = (ushort)(max - min);

                for (int y = 0; y < bitmapSource.PixelHeight; y++)
                {
                    for (int x = 0; x < bitmapSource.PixelWidth; x++)
                    {
                        byte* ptr = (byte*)copyToRecode.BackBuffer.ToPointer();
                        ptr = ptr + y * copyToRecode.BackBufferStride;
                        ptr = ptr + (x + 1) * 2 - 1;

                        ushort value = *(ushort*)(ptr - 1);

                        // value - min is computed as int, so values below min give a negative
                        // result and clamp to 0, and values above max pass 65535 and clamp to it.
                        // Value 3000 in the window 1000 to 5000 maps to 2000 / 4000 * 65535 =
                        // 32767.5, truncated to 32767.
                        double conv = ((double)(value - min) / valueRange) * ushort.MaxValue;

                        if (conv > ushort.MaxValue)
                            value = ushort.MaxValue;
                        else if (conv < 0)
                            value = 0;
                        else
                            value = (ushort)conv;

                        *(ushort*)(ptr - 1) = value;
                    }
                }

                // The dirty rectangle is added before Unlock, and only then is the copy handed to
                // the format conversion.
                copyToRecode.AddDirtyRect(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                copyToRecode.Unlock();

                // From here the stretched copy replaces the input as the conversion source.
                bitmapSource = copyToRecode;

            // Source and DestinationFormat are set between BeginInit and EndInit, the
            // ISupportInitialize pattern FormatConvertedBitmap uses for property initialisation;
            // the Gray8 result is what 16-bit input returns.
            FormatConvertedBitmap fcb = new FormatConvertedBitmap();
            fcb.BeginInit();
            fcb.Source = bitmapSource;
            fcb.DestinationFormat = PixelFormats.Gray8;
            fcb.EndInit();

                bitmapSource = fcb;
        }

            return bitmapSource;
        }

        /// <summary>
        /// Source pixels are first staged in a pinned buffer laid out with GetStride rows, and
        /// WritePixels then reads that buffer into the destination at position; the formats must
        /// match exactly.
        /// </summary>
        public static void PasteBitmap(WriteableBitmap destBitmap, BitmapSource srcBitmap, System.Drawing.Point position)
        {
            if (srcBitmap.Format != destBitmap.Format)
            {
                throw new ArgumentException("Both bitmaps must have the same pixelFormat!");
            }
            // The using block unpins and releases the staging buffer even if CopyPixels or
            // WritePixels throws. Its constructor calls GetStride, so formats other than 8, 16, 24
            // or 32 bits per pixel throw NotSupportedException here.
            using (ImageBuffer sourceImageBuffer = new ImageBuffer(srcBitmap.PixelHeight, srcBitmap.PixelWidth, srcBitmap.Format))
            {
                int width = srcBitmap.PixelWidth;
                int height = srcBitmap.PixelHeight;
                Int32Rect rect = new Int32Rect(0, 0, width, height);
                srcBitmap.CopyPixels(rect, sourceImageBuffer.Buffer, sourceImageBuffer.Size, sourceImageBuffer.Stride);
                // The target rectangle has the source's size placed at position; the same buffer,
                // size and stride describe the staged pixels.
                destBitmap.WritePixels(new Int32Rect(position.X, position.Y, srcBitmap.PixelWidth, srcBitmap.PixelHeight),
                    sourceImageBuffer.Buffer, sourceImageBuffer.Size, sourceImageBuffer.Stride);
            }
        }

        #endregion

        #region Conversion between Bitmap and raster

        /// <summary>
        /// Converts the 32BGRA bitmap to 24RGB raster.
        /// </summary>
        /// <param name="bitmap">Tha source BGRA bitmap.</param>
        /// <param name="raster">The destination raster.</param>
        public static unsafe void Convert32BGRATo24RGBRaster(Bitmap bitmap, byte[] raster)
        {
            // The bitmap is locked in its own format and read as four bytes per pixel, so it is
            // expected to be a 32-bit format; the alpha byte is skipped rather than multiplied in
            // as Convert32BGRATo24RGB does.
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                byte* scan0 = (byte*)bitmapData.Scan0.ToPointer();
                // Raster rows use the padded Rgb24 stride: width 5 gives (15 + 3) & ~3 = 16 bytes,
                // 15 of pixels and one of padding that is left untouched.
                int destStride = GetStride(bitmap.Width, System.Windows.Media.PixelFormats.Rgb24);

                // destIndex marks each raster row start and di walks within the row, so padding is
                // skipped when the next row begins.
                int destIndex = 0;
                byte* srcRow = scan0;
                for (int h = 0; h < bitmap.Height; ++h)
                {
                    int di = destIndex;
                    byte* srcPixel = srcRow;
                    for (int w = 0; w < bitmap.Width; ++w)
                    {
                        byte blue = *srcPixel;
                        byte green = *(srcPixel + 1);
                        byte red = *(srcPixel + 2);

                        // Bytes are swapped from blue, green, red to red, green, blue.
                        raster[di] = red;
                        raster[di + 1] = green;
                        raster[di + 2] = blue;
                        srcPixel += 4;
                        di += 3;
                    }
                    // Source rows step by the locked data's Stride; the raster must hold at least
                    // Height rows of destStride bytes.
                    srcRow += bitmapData.Stride;
                    destIndex += destStride;
                }
            }
            finally
            {
                // UnlockBits sits in finally, so the lock is released even if the copy throws.
                bitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Converts the 32BGRA bitmap to 24RGB raster.
        /// </summary>
        /// <param name="bitmap">Source BGRA bitmap.</param>
        /// <returns>24RGB raster.</returns>
        public static byte[] Convert32BGRATo24RGBRaster(Bitmap bitmap)
        {
            // Allocates exactly Height rows of the padded Rgb24 stride, e.g. a 5 by 2 bitmap gives
            // 16 * 2 = 32 bytes.
            int stride = GetStride(bitmap.Width, System.Windows.Media.PixelFormats.Rgb24);
            byte[] raster = new byte[stride * bitmap.Height];
            Convert32BGRATo24RGBRaster(bitmap, raster);
            return raster;

        }


        #endregion

        /// <summary>
        /// Converts WPF bitmap to 8-bit grayscale image with transparency.
        /// </summary>
        /// <param name="bitmapSource">The input WPF bitmap.</param>
        /// <returns>8-bit grayscale WPF image with transparency.</returns>
        public static BitmapSource ConvertToTransparentGrayscale(BitmapSource bitmapSource)
        {
            // Grey levels index the transparent grayscale palette, so level 0 becomes transparent.
            WriteableBitmap writeableBitmap = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight,
                bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Indexed8, ConvertPalette(CreateTransparentGrayscalePalette()));
            // Any source format is first converted to 8-bit grey, one byte per pixel.
            bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);
            // Gray8 has one byte per pixel, so the stride is just the width, e.g. 5 bytes for
            // width 5, with no row padding, and the raster holds stride * height bytes.
            int stride = bitmapSource.PixelWidth * (bitmapSource.Format.BitsPerPixel / 8);
            byte[] raster = new byte[stride * bitmapSource.PixelHeight];
            bitmapSource.CopyPixels(raster, stride, 0);

            // The grey bytes are written unchanged as Indexed8 indices, so level g picks palette
            // entry g.
            writeableBitmap.WritePixels(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight),
                raster, stride, 0);

            return writeableBitmap;
        }

        /// <summary>
        /// Creates palette with opaque 256 entries and fully transparrent index 0.
        /// </summary>
        /// <returns>The palette.</returns>
        public static System.Drawing.Imaging.ColorPalette CreateTransparentGrayscalePalette()
        {
            // Built on the first call and cached, then the same instance is returned to every
            // later caller, so changing its entries affects all later results. ColorPalette has no
            // public constructor, so the palette of a throwaway 1 by 1 8-bit indexed bitmap is
            // taken and overwritten.
            if (transparentGrayscalePalette == null)
            {
                using (Bitmap tempBitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    transparentGrayscalePalette = tempBitmap.Palette;
                }
                // Entry 0 has alpha 0 and is fully transparent; entries 1 to 255 are opaque grey,
                // e.g. entry 128 is ARGB 255, 128, 128, 128.
                transparentGrayscalePalette.Entries[0] = System.Drawing.Color.FromArgb(0, 0, 0, 0);
                for (int i = 1; i < 256; ++i)
                {
                    transparentGrayscalePalette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
                }
            }

            return transparentGrayscalePalette;
        }

        /// <summary>
        /// Converts any source to Gray8 and copies the pixels into a new WriteableBitmap, so the
        /// result is a WriteableBitmap holding its own copy of the grey pixels.
        /// </summary>
        public static BitmapSource ConvertToGrayscale(BitmapSource bitmapSource)
        {
            WriteableBitmap writeableBitmap = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight,
                bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);
            bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);
            // One byte per pixel, so a packed stride equal to the width is used, e.g. 640 bytes
            // for width 640.
            int stride = bitmapSource.PixelWidth * (bitmapSource.Format.BitsPerPixel / 8);
            byte[] raster = new byte[stride * bitmapSource.PixelHeight];
            bitmapSource.CopyPixels(raster, stride, 0);

            writeableBitmap.WritePixels(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight),
                raster, stride, 0);

            return writeableBitmap;
        }

        /// <summary>
        /// Cached like the transparent palette and built once from a throwaway 8-bit indexed
        /// bitmap; all 256 entries are opaque with index i shown as grey i. GetBitmap assigns it to
        /// 8-bit indexed bitmaps whose source has no palette.
        /// </summary>
        public static System.Drawing.Imaging.ColorPalette CreateGrayscalePalette()
        {
            if (grayscalePalette == null)
            {
                using (Bitmap tempBitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
                {
                    grayscalePalette = tempBitmap.Palette;
                }
                for (int i = 0; i < 256; ++i)
                {
                    grayscalePalette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
                }
            }

            return grayscalePalette;
        }

        /// <summary>
        /// Linearly stretches grey levels of a copy so the chosen window spans the whole range.
        /// With normalizedMax &lt;= 0 the window is the image's own minimum and maximum; otherwise
        /// it is the normalized bounds scaled to the format's maximum and truncated. Gray16, Gray8
        /// and Indexed8 are handled; any other format is returned unchanged as the same object.
        /// </summary>
        public static unsafe BitmapSource StretchHistogram(BitmapSource bitmapSource, double normalizedMin, double normalizedMax)
        {
            if (bitmapSource.Format == System.Windows.Media.PixelFormats.Gray16)
            {
                // Editing happens in a WriteableBitmap copy, so the input is not modified.
                WriteableBitmap copyToStretch = new WriteableBitmap(bitmapSource);

                copyToStretch.Lock();

                ushort min;
                ushort max;

                if (normalizedMax <= 0)
                {
                    // Scanning starts with min at 65535 and max at 0 so the first pixel sets both.
                    min = ushort.MaxValue;
                    max = ushort.MinValue;

                    for (int y = 0; y < bitmapSource.PixelHeight; y++)
                    {
                        for (int x = 0; x < bitmapSource.PixelWidth; x++)
                        {
                            byte* ptr = (byte*)copyToStretch.BackBuffer.ToPointer();
                            ptr = ptr + y * copyToStretch.BackBufferStride;
                            // Same addressing as Recode: the value sits at row start + 2 * x.
                            ptr = ptr + (x + 1) * 2 - 1;

                            ushort value = *(ushort*)(ptr - 1);

                            if (value > max)
                                max = value;
                            if (value < min)
                                min = value;

                        }
                    }
                }
                else
                {
                    // Bounds are scaled and truncated: normalizedMin 0.1 and normalizedMax 0.5
                    // give 6553 and 32767.
                    min = (ushort)(ushort.MaxValue * normalizedMin);
                    max = (ushort)(ushort.MaxValue * normalizedMax);
                }
                ushort valueRange = (ushort)(max - min);

                for (int y = 0; y < bitmapSource.PixelHeight; y++)
                {
                    for (int x = 0; x < bitmapSource.PixelWidth; x++)
                    {
                        byte* ptr = (byte*)copyToStretch.BackBuffer.ToPointer();
                        ptr = ptr + y * copyToStretch.BackBufferStride;
                        ptr = ptr + (x + 1) * 2 - 1;

                        ushort value = *(ushort*)(ptr - 1);

                        // With the window 6553 to 32767, valueRange is 26214 and value 20000 maps
                        // to 13447 / 26214 * 65535 = 33617.5, truncated to 33617; results outside
                        // 0 to 65535 are clamped.
                        double conv = ((double)(value - min) / valueRange) * ushort.MaxValue;

                        if (conv > ushort.MaxValue)
                            value = ushort.MaxValue;
                        else if (conv < 0)
                            value = 0;
                        else
                            value = (ushort)conv;

                        *(ushort*)(ptr - 1) = value;
                    }
                }

                copyToStretch.AddDirtyRect(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                copyToStretch.Unlock();

                return copyToStretch;
            }
            else if ((bitmapSource.Format == System.Windows.Media.PixelFormats.Gray8) ||
                (bitmapSource.Format == System.Windows.Media.PixelFormats.Indexed8))
            {
                // Indexed8 bytes are stretched as raw palette indices; the palette itself is not
                // consulted.
                WriteableBitmap copyToStretch = new WriteableBitmap(bitmapSource);

                copyToStretch.Lock();

                byte min;
                byte max;
                if (normalizedMax <= 0)
                {
                    min = byte.MaxValue;
                    max = byte.MinValue;

                    for (int y = 0; y < bitmapSource.PixelHeight; y++)
                    {
                        for (int x = 0; x < bitmapSource.PixelWidth; x++)
                        {
                            byte* ptr = (byte*)copyToStretch.BackBuffer.ToPointer();
                            ptr = ptr + y * copyToStretch.BackBufferStride;
                            // (x + 1) * 1 - 1 reduces to x, so each pixel is the byte at row start
                            // + x.
                            ptr = ptr + (x + 1) * 1 - 1;

                            byte value = *ptr;

                            if (value > max)
                                max = value;
                            if (value < min)
                                min = value;

                        }
                    }
                }
                else
                {
                    // Scaled by 255 and truncated, e.g. normalizedMin 0 and normalizedMax 0.5 give
                    // 0 and 127.
                    min = (byte)(byte.MaxValue * normalizedMin);
                    max = (byte)(byte.MaxValue * normalizedMax);
                }

                byte valueRange = (byte)(max - min);

                for (int y = 0; y < bitmapSource.PixelHeight; y++)
                {
                    for (int x = 0; x < bitmapSource.PixelWidth; x++)
                    {
                        byte* ptr = (byte*)copyToStretch.BackBuffer.ToPointer();
                        ptr = ptr + y * copyToStretch.BackBufferStride;
                        ptr = ptr + (x + 1) * 1 - 1;

                        byte value = *ptr;

                        // With the window 0 to 127, value 100 maps to 100 / 127 * 255 = 200.8,
                        // stored as 200, while value 200 passes 255 after scaling and is clamped
                        // to 255.
                        double conv = ((double)(value - min) / valueRange) * byte.MaxValue;

                        if (conv > byte.MaxValue)
                            value = byte.MaxValue;
                        else if (conv < 0)
                            value = 0;
                        else
                            value = (byte)conv;

                        *ptr = value;
                    }
                }

                copyToStretch.AddDirtyRect(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                copyToStretch.Unlock();

                return copyToStretch;
            }
            else
            {
                // Colour and other formats pass through untouched, and the caller gets the same
                // instance back.
                return bitmapSource;
            }
        }

        /// <summary>
        /// Saves the specified in memory BitmapSource into a file.
        /// </summary>
        /// <param name="bitmap">The BitmapSource to save.</param>
        /// <param name="filename">The name of the file.</param>
        public static void SaveToFile(BitmapSource bitmap, string filename)
        {
            // Chooses an encoder from the lower-cased file extension, so a.PNG and a.png both
            // produce PNG. An unrecognised or missing extension leaves the encoder null and the
            // method returns without writing or throwing.
            BitmapEncoder encoder = null;
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".png":
                    encoder = new PngBitmapEncoder();
                    break;

                case ".tif":
                case ".tiff":
                    // TIFF output is written without compression.
                    encoder = new TiffBitmapEncoder()
                                  {
                                      Compression = TiffCompressOption.None
                                  };
                    break;

                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;

                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;

                default:
                    break;
            }
            if (encoder != null)
            {
                // Only the single given frame is encoded.
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // repeated attempts to handle collision/locking problems
                int attempts = 4;
                bool success = false;
                // Up to four attempts are made with a two-second pause after each failure:
                // failures one to three bring attempts to 3, 2 and 1 and sleep, and the fourth
                // brings it to 0 and rethrows that exception, so a lasting failure surfaces after
                // about six seconds.
                while (!success && (attempts > 0))
                {
                    try
                    {
                        // FileMode.Create truncates an existing file or creates a new one; using
                        // closes the stream before any next attempt.
                        using (FileStream file = new FileStream(filename, FileMode.Create))
                        {
                            encoder.Save(file);
                            success = true;
                        }
                    }
                    catch
                    {
                        if (--attempts <= 0)
                        {
                            throw;
                        }
                        Thread.Sleep(2000);
                    }
                }
            }
        }

        #region Conversion between  WPF and GDI+ objects

        /// <summary>
        /// GDI+ to WPF mapping. Premultiplied and straight 32-bit ARGB both map to straight Bgra32,
        /// and both indexed values map to Gray8, so any palette is lost and index bytes read as
        /// grey. Unlisted formats throw ArgumentException.
        /// </summary>
        public static PixelFormat ConvertPixelFormat(System.Drawing.Imaging.PixelFormat drawingPixelFormat)
        {
            switch (drawingPixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
                    return PixelFormats.Bgra32;

                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    return PixelFormats.Bgra32;

                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                    return PixelFormats.Bgr24;

                // PixelFormat.Indexed matches only when the value equals that flag itself, not
                // every indexed format.
                case System.Drawing.Imaging.PixelFormat.Indexed:
                    return PixelFormats.Gray8;

                case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
                    return PixelFormats.Gray8;

                case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
                    return PixelFormats.Gray16;

                default:
                    throw new ArgumentException("Unsupported pixel format: " + drawingPixelFormat, "drawingPixelFormat");
            }
        }

        /// <summary>
        /// WPF to GDI+ mapping. Pbgra32 maps to straight Format32bppArgb, so Pbgra32 converted
        /// there and back returns Bgra32; Gray8 and Indexed8 both become Format8bppIndexed, whose
        /// palette GetBitmap fills in.
        /// </summary>
        public static System.Drawing.Imaging.PixelFormat ConvertPixelFormat(PixelFormat pixelFormat)
        {
            if (pixelFormat == PixelFormats.Bgra32)
            {
                return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            }
            else if (pixelFormat == PixelFormats.Pbgra32)
            {
                return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            }
            else if (pixelFormat == PixelFormats.Bgr24)
            {
                return System.Drawing.Imaging.PixelFormat.Format24bppRgb;
            }
            else if (pixelFormat == PixelFormats.Indexed8)
            {
                return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
            }
            else if (pixelFormat == PixelFormats.Gray8)
            {
                return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
            }
            else if (pixelFormat == PixelFormats.Gray16)
            {
                return System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;
            }
            else
            {
                throw new ArgumentException("Unsupported pixel format: " + pixelFormat, "drawingPixelFormat");
            }
        }

        /// <summary>
        /// RawImage descriptor to WPF mapping, keyed on encoding and bits together: BGR with 32
        /// bits gives Bgr32, while RGBA and 48 or 64-bit encodings are not listed and throw
        /// ArgumentException.
        /// </summary>
        public static PixelFormat ConvertPixelFormat(DescriptorData descriptor)
        {
            if ((descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGR) && (descriptor.Bits == 24))
            {
                return PixelFormats.Bgr24;
            }
            else if ((descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGR) && (descriptor.Bits == 32))
            {
                return PixelFormats.Bgr32;
            }

            else if ((descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.BGRA) && (descriptor.Bits == 32))
            {
                return PixelFormats.Bgra32;
            }
            else if ((descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.RGB) && (descriptor.Bits == 24))
            {
                return PixelFormats.Rgb24;
            }
            else if ((descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (descriptor.Bits == 8))
            {
                return PixelFormats.Gray8;
            }
            else if ((descriptor.Encoding == Rendario.Imaging.RawImage.Encoding.GRAYSTRAIGHT) && (descriptor.Bits == 16))
            {
                return PixelFormats.Gray16;
            }
            else
            {
                throw new ArgumentException(String.Format("Unsupported conversion to pixel format; encoding: {0}, bits: {1} ",
                    descriptor.Encoding, descriptor.Bits), "pixelFormat");
            }
        }

        /// <summary>
        /// Channels are copied one for one, alpha included, with no colour-space conversion.
        /// </summary>
        public static System.Drawing.Color ConvertColor(System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Reverse of the conversion above, channel for channel.
        /// </summary>
        public static System.Windows.Media.Color ConvertColor(System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Returns null for a missing or empty palette, which the callers below treat as no palette
        /// to copy. Otherwise the 256-entry palette of a throwaway 8-bit indexed bitmap is
        /// overwritten from index 0, and entries past the WPF palette's count keep that bitmap's
        /// values.
        /// </summary>
        public static System.Drawing.Imaging.ColorPalette ConvertPalette(BitmapPalette palette)
        {
            if ((palette == null) || (palette.Colors.Count == 0))
            {
                return null;
            }

            System.Drawing.Imaging.ColorPalette drawingPalette;
            using (System.Drawing.Bitmap tempBitmap = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
            {
                drawingPalette = tempBitmap.Palette;
            }

            for (int i = 0; i < palette.Colors.Count; ++i)
            {
                drawingPalette.Entries[i] = ConvertColor(palette.Colors[i]);
            }
            return drawingPalette;
        }

        /// <summary>
        /// Null or empty input gives null; otherwise every entry is converted in order, so a GDI+
        /// 8-bit palette yields a 256-colour BitmapPalette.
        /// </summary>
        public static BitmapPalette ConvertPalette(System.Drawing.Imaging.ColorPalette palette)
        {
            if ((palette == null) || (palette.Entries.Length == 0))
            {
                return null;
            }

            IList<System.Windows.Media.Color> colors = new List<System.Windows.Media.Color>();
            for (int i = 0; i < palette.Entries.Length; ++i)
            {
                colors.Add(ConvertColor(palette.Entries[i]));
            }

            return new BitmapPalette(colors);
        }

        /// <summary>
        /// Converts a System.Drawing.Bitmap into a WPF BitmapSource.
        /// </summary>
        /// <param name="sourceBitmap">The source Windows.Drawing.Bitmap.</param>
        /// <returns>A BitmapSource.</returns>
        public static BitmapSource GetBitmapSourceWrapper(System.Drawing.Bitmap sourceBitmap)
        {
            // GetHbitmap creates a new GDI bitmap handle owned by the caller; it is deleted in
            // finally, so it is released whether or not CreateBitmapSourceFromHBitmap succeeds.
            // Int32Rect.Empty and FromEmptyOptions take the whole bitmap at its own size.
            IntPtr hBitmap = sourceBitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Converts a System.Drawing.Image into a WPF BitmapSource.
        /// </summary>
        /// <param name="sourceImage">The source Windows.Drawing.Image.</param>
        /// <returns>A BitmapSource.</returns>
        public static BitmapSource GetBitmapSource(System.Drawing.Image sourceImage)
        {
            // The image is cast to Bitmap, so other Image types such as metafiles throw
            // InvalidCastException. Bits are locked in their own format; resolution is fixed at 96
            // DPI and no palette is given, so 8-bit indexed sources come out as Gray8 levels.
            BitmapData sourceBitmapData = ((System.Drawing.Bitmap)sourceImage).LockBits(
                new Rectangle(0, 0, sourceImage.Width, sourceImage.Height),
                ImageLockMode.ReadOnly, sourceImage.PixelFormat);

            try
            {
                // ConvertPixelFormat runs inside the try, so an unsupported format still unlocks
                // the bits before the ArgumentException leaves; the buffer size passed is Stride *
                // Height.
                return BitmapSource.Create(
                    sourceBitmapData.Width, sourceBitmapData.Height, 96, 96,
                    ConvertPixelFormat(sourceBitmapData.PixelFormat), null,
                    sourceBitmapData.Scan0, sourceBitmapData.Stride * sourceBitmapData.Height, sourceBitmapData.Stride);
            }
            finally
            {
                ((System.Drawing.Bitmap)sourceImage).UnlockBits(sourceBitmapData);
            }
        }

        /// <summary>
        /// Builds a 96 DPI BitmapSource from the pinned buffer's pixels with the ImageBuffer's own
        /// format, size and stride, and no palette.
        /// </summary>
        public static BitmapSource GetBitmapSource(ImageBuffer imageBuffer)
        {
            return BitmapSource.Create(
                imageBuffer.Width, imageBuffer.Height, 96, 96,
                imageBuffer.Format, null,
                imageBuffer.Buffer, imageBuffer.Size, imageBuffer.Stride);
        }


        /// <summary>
        /// Converts WPF BitmapSource into System.Drawing.Bitmap.
        /// </summary>
        /// <param name="bitmapSource">The source BitmapSource.</param>
        /// <returns>A Bitmap.</returns>
        public static System.Drawing.Bitmap GetBitmap(BitmapSource bitmapSource)
        {
            // The GDI+ format is mapped from the WPF format before the Bitmap is created, so
            // unsupported formats throw before any bitmap exists.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, ConvertPixelFormat(bitmapSource.Format));
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, bitmap.PixelFormat);

            // Int32Rect.Empty copies the whole source straight into the locked bits at the
            // bitmap's stride, so GDI+ row padding is honoured; bytes are not reordered.
            bitmapSource.CopyPixels(Int32Rect.Empty, bitmapData.Scan0, bitmapData.Stride * bitmap.Height, bitmapData.Stride);

            bitmap.UnlockBits(bitmapData);

            // A WPF palette is carried over when present; otherwise 8-bit indexed results, such as
            // those from Gray8 sources, get the opaque grey palette so index i shows as grey i.
            System.Drawing.Imaging.ColorPalette palette = ConvertPalette(bitmapSource.Palette);
            if (palette != null)
            {
                bitmap.Palette = palette;
            }
            else if (bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                bitmap.Palette = CreateGrayscalePalette();
            }

            return bitmap;
        }

        /// <summary>
        /// Same copy as GetBitmap but into an existing bitmap locked in its own format; the source
        /// is expected to match its size and byte layout. The bitmap's palette is replaced only
        /// when the source has one.
        /// </summary>
        public static void CopyToBitmap(BitmapSource bitmapSource, System.Drawing.Bitmap bitmap)
        {
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, bitmap.PixelFormat);

            bitmapSource.CopyPixels(Int32Rect.Empty, bitmapData.Scan0, bitmapData.Stride * bitmap.Height, bitmapData.Stride);

            bitmap.UnlockBits(bitmapData);

            System.Drawing.Imaging.ColorPalette palette = ConvertPalette(bitmapSource.Palette);
            if (palette != null)
            {
                bitmap.Palette = palette;
            }
        }

        /// <summary>
        /// Reverse copy: the locked GDI+ bits are written into the top-left width by height
        /// rectangle of the WriteableBitmap, with the bitmap's stride and Stride * Height as buffer
        /// size, and UnlockBits runs in finally.
        /// </summary>
        public static void CopyToBitmapSource(System.Drawing.Bitmap bitmap, WriteableBitmap bitmapSource)
        {
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                bitmapSource.WritePixels(
                    new Int32Rect(0, 0, bitmap.Width, bitmap.Height),
                    bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }

        #endregion

        #region Read image anatomy

        /// <summary>
        /// Reads size and format from the first frame only. A missing file returns false with zero
        /// size and PixelFormats.Default; an existing but unreadable file lets the decoder's
        /// exception propagate. PreservePixelFormat reports the stored format, e.g. Gray16, not a
        /// converted one.
        /// </summary>
        public static bool GetImageParameters(string fullPath, out int pixelWidth, out int pixelHeight, out System.Windows.Media.PixelFormat pixelFormat)
        {
            if (File.Exists(fullPath))
            {
                // FileShare.Read lets other readers open the file meanwhile; all frame properties
                // are read before the stream is closed.
                using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    pixelWidth = decoder.Frames[0].PixelWidth;
                    pixelHeight = decoder.Frames[0].PixelHeight;
                    pixelFormat = decoder.Frames[0].Format;

                    return true;
                }
            }
            else
            {
                pixelWidth = 0;
                pixelHeight = 0;
                pixelFormat = PixelFormats.Default;
                return false;
            }
        }

        /// <summary>
        /// Same as the WPF overload but maps the format to GDI+; a frame whose format has no
        /// mapping, such as Bgr32, throws ArgumentException even though the file exists. A missing
        /// file gives PixelFormat.Undefined and false.
        /// </summary>
        public static bool GetImageParameters(string fullPath, out int pixelWidth, out int pixelHeight, out System.Drawing.Imaging.PixelFormat pixelFormat)
        {
            if (File.Exists(fullPath))
            {
                using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    pixelWidth = decoder.Frames[0].PixelWidth;
                    pixelHeight = decoder.Frames[0].PixelHeight;
                    pixelFormat = ConvertPixelFormat(decoder.Frames[0].Format);

                    return true;
                }
            }
            else
            {
                pixelWidth = 0;
                pixelHeight = 0;
                pixelFormat = System.Drawing.Imaging.PixelFormat.Undefined;
                return false;
            }
        }

        /// <summary>
        /// Size or format mismatch returns false at once; otherwise each part read by
        /// ImageFileHelper is copied into a pinned buffer, the matching region is cropped from the
        /// bitmap into a second buffer, and the two are compared with memcmp. The first differing
        /// part returns false; true means every part matched, including when there are no parts.
        /// </summary>
        public static unsafe bool AreTheSame(string imageFilePath, BitmapSource bitmap)
        {
            using (ImageFileHelper imageFileHelper = new ImageFileHelper(imageFilePath))
            {
                if ((imageFileHelper.Width != bitmap.PixelWidth) ||
                    (imageFileHelper.Height != bitmap.PixelHeight) ||
                    (imageFileHelper.PixelFormat != bitmap.Format))
                {
                    return false;
                }

                foreach (ImageFileHelper.ImagePart imagePart in imageFileHelper.GetImageParts())
                {
                    // Both buffers are laid out with GetStride rows, so equal pixels give equal
                    // bytes at the same offsets.
                    using (ImageBuffer partBuffer = new ImageBuffer(
                        imagePart.Image.PixelHeight,
                        imagePart.Image.PixelWidth, imagePart.Image.Format))
                    {
                        Int32Rect partRect = new Int32Rect(0, 0, imagePart.Image.PixelWidth, imagePart.Image.PixelHeight);
                        imagePart.Image.CopyPixels(partRect, partBuffer.Buffer, partBuffer.Size, partBuffer.Stride);
                        // Each part read from the file is compared with the same region of the
                        // bitmap.
                        CroppedBitmap croppedBitmap = new CroppedBitmap(
                            bitmap,
                            new Int32Rect(imagePart.Rect.X, imagePart.Rect.Y, imagePart.Rect.Width, imagePart.Rect.Height));
                        using (ImageBuffer croppedBuffer = new ImageBuffer(
                            croppedBitmap.PixelHeight,
                            croppedBitmap.PixelWidth, croppedBitmap.Format))
                        {
                            Int32Rect croppedRect = new Int32Rect(0, 0, croppedBitmap.PixelWidth, croppedBitmap.PixelHeight);
                            croppedBitmap.CopyPixels(croppedRect, croppedBuffer.Buffer, croppedBuffer.Size, croppedBuffer.Stride);

                            byte* partPixels = (byte*)partBuffer.Buffer.ToPointer();
                            byte* croppedPixels = (byte*)croppedBuffer.Buffer.ToPointer();
                            // The length compared is the part buffer's size, so the part image and
                            // its rectangle are expected to share dimensions and format; any
                            // nonzero memcmp result counts as a difference.
                            if (memcmp(partPixels, croppedPixels, partBuffer.Size) != 0)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            // Reached when every part compared equal; the using blocks have already released the
            // helper and the buffers.
            return true;
        }


        #endregion
    }
}
