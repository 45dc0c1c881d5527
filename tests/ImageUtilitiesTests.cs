/*
 * xUnit tests of ImageUtilities against the RawImage type. They convert GDI+ bitmaps in 24-bit
 * RGB, 32-bit ARGB and 8-bit indexed formats, and check that a colour bitmap is refused for a grey
 * target. Further tests copy and paste a rectangle and convert between 32-bit BGRA and 24-bit RGB
 * in both directions. The expected buffers take each RawImage row as padded to a multiple of 4
 * bytes; Raw and Bytes come from the statically imported TestImages.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rendario.Applications.Common.Utils;
using Rendario.Imaging.RawImage;
using Xunit;
using static Rendario.Common.Utils.Tests.TestImages;

namespace Rendario.Common.Utils.Tests
{
    public class ImageUtilitiesTests
    {
        [Fact]
        public void Bitmap2RawImageKeepsColourBytesAndRowPadding()
        {
            using (var bitmap = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
            {
                // Format24bppRgb stores each pixel as blue, green, red, so colour (10, 20, 30)
                // must appear as bytes 30, 20, 10 and the image must be tagged BGR.
                bitmap.SetPixel(0, 0, Color.FromArgb(10, 20, 30));
                bitmap.SetPixel(2, 1, Color.FromArgb(40, 50, 60));
                RawImage raw = ImageUtilities.Bitmap2RawImage(bitmap);

                Assert.Equal(Encoding.BGR, raw.Descriptor.Encoding);
                byte[] bytes = Bytes(raw);
                Assert.Equal(new byte[] { 30, 20, 10 }, new[] { bytes[0], bytes[1], bytes[2] });
                // Pixel (2, 1) starts one padded row plus two 3-byte pixels in; a 9-byte row pads
                // to StrideY 12, so the offset is 12 + 6 = 18.
                int last = raw.Descriptor.StrideY + 2 * 3;
                Assert.Equal(new byte[] { 60, 50, 40 }, new[] { bytes[last], bytes[last + 1], bytes[last + 2] });
            }
        }

        [Fact]
        public void Bitmap2RawImageWritesRgbAndAlphaLayouts()
        {
            using (var bitmap = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            {
                bitmap.SetPixel(0, 0, Color.FromArgb(128, 10, 20, 30));
                // Format32bppArgb stores blue, green, red, alpha, so 128 comes last; a single
                // 4-byte pixel needs no padding, so these four bytes are the whole buffer.
                Assert.Equal(new byte[] { 30, 20, 10, 128 }, Bytes(ImageUtilities.Bitmap2RawImage(bitmap)));

                // The two-argument overload writes into a caller-made RGB image in red, green,
                // blue order; only three bytes are checked because the row is padded to four.
                var rgb = new RawImage(1, 1, Encoding.RGB, 24, Access.Modify);
                bitmap.SetPixel(0, 0, Color.FromArgb(255, 10, 20, 30));
                ImageUtilities.Bitmap2RawImage(bitmap, rgb);
                Assert.Equal(new byte[] { 10, 20, 30 }, new ArraySegment<byte>(Bytes(rgb), 0, 3));
            }
        }

        [Fact]
        public void Bitmap2RawImageCopiesGreyRows()
        {
            using (var bitmap = new Bitmap(5, 2, PixelFormat.Format8bppIndexed))
            {
                // SetPixel throws on indexed formats, so the grey values are written straight into
                // the locked bits, at Scan0 for row 0 and at Scan0 + Stride for row 1.
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, 5, 2), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                Marshal.Copy(new byte[] { 1, 2, 3, 4, 5 }, 0, data.Scan0, 5);
                Marshal.Copy(new byte[] { 6, 7, 8, 9, 10 }, 0, data.Scan0 + data.Stride, 5);
                bitmap.UnlockBits(data);

                RawImage raw = ImageUtilities.Bitmap2RawImage(bitmap);

                Assert.Equal(Encoding.GRAYSTRAIGHT, raw.Descriptor.Encoding);
                byte[] bytes = Bytes(raw);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, new ArraySegment<byte>(bytes, 0, 5));
                // The second row is expected at StrideY, which is 8 for a 5-byte row.
                Assert.Equal(new byte[] { 6, 7, 8, 9, 10 }, new ArraySegment<byte>(bytes, raw.Descriptor.StrideY, 5));
            }
        }

        [Fact]
        public void Bitmap2RawImageRefusesColourIntoGrey()
        {
            using (var bitmap = new Bitmap(2, 2, PixelFormat.Format24bppRgb))
            {
                var grey = new RawImage(2, 2, Encoding.GRAYSTRAIGHT, 8, Access.Modify);
                // An 8-bit grey target cannot take a 24-bit colour bitmap, and the call must throw
                // ArgumentException rather than convert.
                Assert.Throws<ArgumentException>(() => ImageUtilities.Bitmap2RawImage(bitmap, grey));
            }
        }

        [Fact]
        public void CopySubImageAndPasteImageMoveTheRectangle()
        {
            RawImage source = Raw(4, 3, Encoding.GRAYSTRAIGHT, 8,
                1, 2, 3, 4,
                5, 6, 7, 8,
                9, 10, 11, 12);

            RawImage part = ImageUtilities.CopySubImage(source, new Rectangle(1, 1, 2, 2));
            // The 2 × 2 rectangle at (1, 1) holds 6, 7 over 10, 11; each 2-byte row of the copy
            // pads to 4 bytes, which gives the zeros.
            Assert.Equal(new byte[] { 6, 7, 0, 0, 10, 11, 0, 0 }, Bytes(part));

            RawImage target = new RawImage(4, 3, Encoding.GRAYSTRAIGHT, 8, Access.Modify);
            ImageUtilities.PasteImage(target, new Point(2, 1), part);
            // Pasting at (2, 1) fills columns 2 and 3 of target rows 1 and 2; 4-byte target rows
            // need no padding, so the buffer is exactly 12 bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 6, 7, 0, 0, 10, 11 }, Bytes(target));
        }

        [Fact]
        public void PasteImageRefusesAnotherPixelFormat()
        {
            var target = new RawImage(4, 4, Encoding.GRAYSTRAIGHT, 16, Access.Modify);
            var source = new RawImage(2, 2, Encoding.GRAYSTRAIGHT, 8, Access.Modify);
            // A 16-bit grey target and an 8-bit grey source differ in pixel format, so the paste
            // must throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => ImageUtilities.PasteImage(target, new Point(0, 0), source));
        }

        [Fact]
        public void Convert32BGRATo24RGBPremultipliesAlpha()
        {
            RawImage bgra = Raw(1, 1, Encoding.BGRA, 32, 200, 100, 50, 128);

            RawImage rgb = ImageUtilities.Convert32BGRATo24RGB(bgra);

            Assert.Equal(Encoding.RGB, rgb.Descriptor.Encoding);
            // The source bytes are blue 200, green 100, red 50, alpha 128. Scaling each by 128/255
            // gives red 25, green 50, blue 100 (for example 200 × 128 / 255 ≈ 100.4), written in
            // RGB order.
            Assert.Equal(new byte[] { 25, 50, 100 }, new ArraySegment<byte>(Bytes(rgb), 0, 3));
            // The result is RGB 24, not BGRA 32, so feeding it back in must throw.
            Assert.Throws<ArgumentException>(() => ImageUtilities.Convert32BGRATo24RGB(rgb));
        }

        [Fact]
        public void Convert24RGBTo32BGRASwapsChannelsAndAddsOpaqueAlpha()
        {
            RawImage rgb = Raw(2, 1, Encoding.RGB, 24, 10, 20, 30, 40, 50, 60);

            RawImage bgra = ImageUtilities.Convert24RGBTo32BGRA(rgb);

            // Each RGB pixel is reversed and given alpha 255; two 4-byte pixels fill the 8-byte
            // row exactly, so no padding appears.
            Assert.Equal(new byte[] { 30, 20, 10, 255, 60, 50, 40, 255 }, Bytes(bgra));
            Assert.Throws<ArgumentException>(() => ImageUtilities.Convert24RGBTo32BGRA(bgra));
        }
    }
}
