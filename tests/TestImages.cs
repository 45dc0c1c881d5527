/*
 * Builds raw images from given bytes and reads an image's bytes back, so tests can set and check
 * exact pixel data. Both methods copy through the pointer that the image's accessor gives at the
 * descriptor offset.
 */
using System.Runtime.InteropServices;
using Rendario.Imaging.RawImage;

namespace Rendario.Common.Utils.Tests
{
    /// <summary>Reads and writes the bytes of a raw image through its own accessors.</summary>
    static class TestImages
    {
        public static RawImage Raw(int width, int height, Encoding encoding, int bits, params byte[] bytes)
        {
            var image = new RawImage(width, height, encoding, bits, Access.Modify);
            using (var writer = image.GetWriteAccess<byte>())
            {
                // Only bytes.Length bytes are copied, so the caller supplies bytes in the image's
                // memory layout and no more than it holds; bytes beyond them keep their old
                // values.
                Marshal.Copy(bytes, 0, writer.Ptr(image.Descriptor.Offset), bytes.Length);
            }
            return image;
        }

        public static byte[] Bytes(RawImage image)
        {
            // StrideY times Height covers every row including any padding, so the result may be
            // longer than width times height times pixel size.
            var bytes = new byte[image.Descriptor.StrideY * image.Descriptor.Height];
            using (var reader = image.GetReadAccess<byte>())
            {
                Marshal.Copy(reader.Ptr(image.Descriptor.Offset), bytes, 0, bytes.Length);
            }
            return bytes;
        }
    }
}
