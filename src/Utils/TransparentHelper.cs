/*
 * Turns an 8- or 16-bit straight grayscale RawImage into a new 32-bit BGRA RawImage of the same
 * size. Each intensity is first windowed: values at or below the normalized minimum become black,
 * values at or above the maximum become full scale, and values in between are stretched linearly.
 * MakeTransparent then tints the result through a TransparentColor's byte multipliers, optionally
 * inverts it and stamps a fixed alpha, while MakeMinMax writes it as opaque gray. Every path
 * copies one source row into a managed buffer with Marshal.Copy, builds the destination row and
 * copies it back.
 */
namespace Rendario.Applications.Common.Utils
{
    using System;
    using System.Runtime.InteropServices;
    using System.Drawing;
    using Rendario.Imaging.RawImage;

    public class TransparentHelper
    {
        /// <summary>
        /// Both checks require GRAYSTRAIGHT; the bit depth then decides which branch of each
        /// converter runs.
        /// </summary>
        private bool Is8BitGray(RawImage image)
        {
            return image.Descriptor.Encoding == Encoding.GRAYSTRAIGHT && image.Descriptor.Bits == 8;
        }

        private bool Is16BitGray(RawImage image)
        {
            return image.Descriptor.Encoding == Encoding.GRAYSTRAIGHT && image.Descriptor.Bits == 16;
        }

        /// <summary>
        /// Uses the color's own alpha, which equals its byte multipliers, so opacity and tint
        /// strength match.
        /// </summary>
        public RawImage MakeTransparent(RawImage grayScaleImage, TransparentColor transparentColor, float normalizedMin, float normalizedMax)
        {
            return MakeTransparent(grayScaleImage, transparentColor, transparentColor.Alpha, normalizedMin, normalizedMax);
        }

        /// <summary>
        /// The alpha passed here is written as-is on every pixel, while the tint strength still
        /// follows the color's byte multipliers.
        /// </summary>
        public RawImage MakeTransparent(RawImage grayScaleImage, TransparentColor transparentColor, byte alpha, float normalizedMin, float normalizedMax)
        {
            // Any other encoding or depth is rejected before an output image is allocated.
            if (!Is8BitGray(grayScaleImage) && !Is16BitGray(grayScaleImage))
            {
                throw new ArgumentException("Not a grayscale image");
            }

            // Copied into locals once, so the per-pixel loop reads plain values.
            bool displayRed = transparentColor.HasRed;
            bool displayGreen = transparentColor.HasGreen;
            bool displayBlue = transparentColor.HasBlue;
            byte redMultiplier = transparentColor.RedMultiplierInt;
            byte greenMultiplier = transparentColor.GreenMultiplierInt;
            byte blueMultiplier = transparentColor.BlueMultiplierInt;
            bool invert = transparentColor.Invert;

            int width = grayScaleImage.Descriptor.Width;
            int height = grayScaleImage.Descriptor.Height;
            RawImage transparentImage = new RawImage(width, height, Encoding.BGRA, 32, Access.Modify);

            // Force intensity version for 8 bit gray scale
            if (Is8BitGray(grayScaleImage))
            {
                // Truncation applies, so min 0.1 and max 0.9 give 25 and 229. The normalized
                // values are expected in 0..1 so the products fit a byte.
                byte normMin = (byte)(255.0f * normalizedMin);
                byte normMax = (byte)(255.0f * normalizedMax);
                int sourceRowWidth = width;
                int destinationRowWidth = 4 * width;

                int sourceStride = grayScaleImage.Descriptor.StrideY;
                int destinationStride = transparentImage.Descriptor.StrideY;
                // The buffers hold a full stride, but only the pixel bytes are copied in and out,
                // so row padding in either image is not written.
                byte[] sourceBytes = new byte[sourceStride];
                byte[] destinationBytes = new byte[destinationStride];

                RawImage.ReadAccessor<byte> grayScaleReader = grayScaleImage.GetReadAccess<byte>();
                RawImage.WriteAccessor<Color> transparentWriter = transparentImage.GetWriteAccess<Color>();

                int byteSourceOffset = grayScaleImage.Descriptor.Offset;
                int byteDestinationOffset = transparentImage.Descriptor.Offset;

                // A width or height of 0 skips the loops and returns the freshly allocated image.
                for (int y = 0; y < height; y++)
                {
                    // Ptr receives a byte offset that starts at the descriptor's Offset and grows
                    // by StrideY per row.
                    IntPtr srcPtr = grayScaleReader.Ptr(byteSourceOffset);
                    IntPtr destPtr = transparentWriter.Ptr(byteDestinationOffset);

                    Marshal.Copy(srcPtr, sourceBytes, 0, sourceRowWidth);
                    // Walks the destination buffer four bytes per source pixel, in the blue,
                    // green, red, alpha order that BGRA needs.
                    int offset = 0;

                    for (int x = 0; x < sourceRowWidth; x++)
                    {
                        byte src = sourceBytes[x];

                        if (src <= normMin)
                        {
                            src = 0;
                        }
                        else if (src >= normMax)
                        {
                            src = 255;
                        }
                        else
                        {
                            // Reached only when normMin < src < normMax, so the divisor is
                            // positive even if the caller passes a min equal to or above the max.
                            // With 25 and 229, src 127 gives 255*102/204 = 127.
                            src = (byte)(255 * (src - normMin) / (normMax - normMin));
                        }

                        // Byte multiplier 127, as in a 0.5 preset, maps full-scale 255 to 127; a
                        // channel the color lacks stays 0.
                        byte blue = (byte)(displayBlue ? src * blueMultiplier / 255 : 0);
                        byte green = (byte)(displayGreen ? src * greenMultiplier / 255 : 0);
                        byte red = (byte)(displayRed ? src * redMultiplier / 255 : 0);

                        // Inversion also turns absent channels into 255, so Inverted maps 0 to 255
                        // and 255 to 128 in every channel.
                        if (invert)
                        {
                            blue = (byte)(255 - blue);
                            green = (byte)(255 - green);
                            red = (byte)(255 - red);
                        }

                        destinationBytes[offset] = blue;
                        destinationBytes[offset + 1] = green;
                        destinationBytes[offset + 2] = red;
                        // The same alpha goes on every pixel, whatever its intensity.
                        destinationBytes[offset + 3] = alpha;

                        offset = offset + 4;
                    }

                    Marshal.Copy(destinationBytes, 0, destPtr, destinationRowWidth);

                    // Offsets advance by stride rather than by row width, so padded rows are
                    // stepped over.
                    byteSourceOffset += sourceStride;
                    byteDestinationOffset += destinationStride;
                }
            }
            else
            {
                // The same window scaled to 16 bits: 0.5 gives (ushort)32767.5 = 32767.
                ushort normMin = (ushort)(65535.0f * normalizedMin);
                ushort normMax = (ushort)(65535.0f * normalizedMax);
                int sourceRowWidth = 2 * width;
                int destinationRowWidth = 4 * width;

                int sourceStride = grayScaleImage.Descriptor.StrideY;
                int destinationStride = transparentImage.Descriptor.StrideY;
                byte[] sourceBytes = new byte[sourceStride];
                byte[] destinationBytes = new byte[destinationStride];

                RawImage.ReadAccessor<ushort> grayScaleReader = grayScaleImage.GetReadAccess<ushort>();
                RawImage.WriteAccessor<Color> transparentWriter = transparentImage.GetWriteAccess<Color>();

                int byteSourceOffset = grayScaleImage.Descriptor.Offset;
                int byteDestinationOffset = transparentImage.Descriptor.Offset;

                for (int y = 0; y < height; y++)
                {
                    IntPtr srcPtr = grayScaleReader.Ptr(byteSourceOffset);
                    IntPtr destPtr = transparentWriter.Ptr(byteDestinationOffset);

                    Marshal.Copy(srcPtr, sourceBytes, 0, sourceRowWidth);
                    int offset = 0;

                    // x counts bytes and steps two per pixel, while offset still advances four per
                    // pixel.
                    for (int x = 0; x < sourceRowWidth; x += 2)
                    {
                        // Samples are read low byte first.
                        ushort src = (ushort)(sourceBytes[x + 0] + 256 * sourceBytes[x + 1]);

                        if (src <= normMin)
                        {
                            src = 0;
                        }
                        else if (src >= normMax)
                        {
                            src = 65535;
                        }
                        else
                        {
                            // The long literal keeps the product in 64 bits, since 65535 times a
                            // difference of up to 65535 overflows int.
                            src = (ushort)(65535L * (src - normMin) / (normMax - normMin));
                        }

                        // Here src spans the full 16 bits, so dividing by 65535 maps it onto
                        // 0..255 with multiplier 255; 65535*255 still fits int.
                        byte blue = (byte)(displayBlue ? src * blueMultiplier / 65535 : 0);
                        byte green = (byte)(displayGreen ? src * greenMultiplier / 65535 : 0);
                        byte red = (byte)(displayRed ? src * redMultiplier / 65535 : 0);

                        if (invert)
                        {
                            blue = (byte)(255 - blue);
                            green = (byte)(255 - green);
                            red = (byte)(255 - red);
                        }

                        destinationBytes[offset] = blue;
                        destinationBytes[offset + 1] = green;
                        destinationBytes[offset + 2] = red;
                        destinationBytes[offset + 3] = alpha;

                        offset = offset + 4;
                    }

                    Marshal.Copy(destinationBytes, 0, destPtr, destinationRowWidth);

                    byteSourceOffset += sourceStride;
                    byteDestinationOffset += destinationStride;
                }
            }

            return transparentImage;
        }

        /// <summary>
        /// Tints with all three channels; alpha/255 always lies within 0..1, so the Transparency
        /// setter never throws here. Alpha 255 gives byte multipliers of 255 and leaves the
        /// windowed gray unchanged.
        /// </summary>
        public RawImage MakeTransparent(RawImage grayScaleImage, byte alpha, float normalizedMin, float normalizedMax)
        {
            TransparentColor tempTransparentColor = new TransparentColor("Dummy", alpha / 255.0, true, true, true);
            return MakeTransparent(grayScaleImage, tempTransparentColor, alpha, normalizedMin, normalizedMax);
        }

        /// <summary>
        /// Applies the same windowing as MakeTransparent but writes equal blue, green and red with
        /// alpha 255, with no tint or inversion.
        /// </summary>
        public RawImage MakeMinMax(RawImage grayScaleImage, float normalizedMin, float normalizedMax)
        {
            if (!Is8BitGray(grayScaleImage) && !Is16BitGray(grayScaleImage))
            {
                throw new ArgumentException("Not a grayscale image");
            }

            int width = grayScaleImage.Descriptor.Width;
            int height = grayScaleImage.Descriptor.Height;
            RawImage transparentImage = new RawImage(width, height, Encoding.BGRA, 32, Access.Modify);

            // Force intensity version for 8 bit gray scale
            if (Is8BitGray(grayScaleImage))
            {
                // Same truncating conversion of the window bounds as in MakeTransparent.
                byte normMin = (byte)(255.0f * normalizedMin);
                byte normMax = (byte)(255.0f * normalizedMax);
                int sourceRowWidth = width;
                int destinationRowWidth = 4 * width;

                int sourceStride = grayScaleImage.Descriptor.StrideY;
                int destinationStride = transparentImage.Descriptor.StrideY;
                // Reused for every row; each row overwrites the same pixel bytes.
                byte[] sourceBytes = new byte[sourceStride];
                byte[] destinationBytes = new byte[destinationStride];

                RawImage.ReadAccessor<byte> grayScaleReader = grayScaleImage.GetReadAccess<byte>();
                RawImage.WriteAccessor<Color> transparentWriter = transparentImage.GetWriteAccess<Color>();

                int byteSourceOffset = grayScaleImage.Descriptor.Offset;
                int byteDestinationOffset = transparentImage.Descriptor.Offset;

                for (int y = 0; y < height; y++)
                {
                    IntPtr srcPtr = grayScaleReader.Ptr(byteSourceOffset);
                    IntPtr destPtr = transparentWriter.Ptr(byteDestinationOffset);

                    Marshal.Copy(srcPtr, sourceBytes, 0, sourceRowWidth);
                    int offset = 0;

                    for (int x = 0; x < sourceRowWidth; x++)
                    {
                        byte src = sourceBytes[x];

                        if (src <= normMin)
                        {
                            src = 0;
                        }
                        else if (src >= normMax)
                        {
                            src = 255;
                        }
                        else
                        {
                            // As in MakeTransparent, this is reached only strictly inside the
                            // window, so the division is never by zero.
                            src = (byte)(255 * (src - normMin) / (normMax - normMin));
                        }

                        destinationBytes[offset] = src;
                        destinationBytes[offset + 1] = src;
                        destinationBytes[offset + 2] = src;
                        destinationBytes[offset + 3] = 255;

                        offset = offset + 4;
                    }

                    Marshal.Copy(destinationBytes, 0, destPtr, destinationRowWidth);

                    byteSourceOffset += sourceStride;
                    byteDestinationOffset += destinationStride;
                }
            }
            else
            {
                ushort normMin = (ushort)(65535.0f * normalizedMin);
                ushort normMax = (ushort)(65535.0f * normalizedMax);
                int sourceRowWidth = 2 * width;
                int destinationRowWidth = 4 * width;

                int sourceStride = grayScaleImage.Descriptor.StrideY;
                int destinationStride = transparentImage.Descriptor.StrideY;
                byte[] sourceBytes = new byte[sourceStride];
                byte[] destinationBytes = new byte[destinationStride];

                RawImage.ReadAccessor<ushort> grayScaleReader = grayScaleImage.GetReadAccess<ushort>();
                RawImage.WriteAccessor<Color> transparentWriter = transparentImage.GetWriteAccess<Color>();

                int byteSourceOffset = grayScaleImage.Descriptor.Offset;
                int byteDestinationOffset = transparentImage.Descriptor.Offset;

                for (int y = 0; y < height; y++)
                {
                    IntPtr srcPtr = grayScaleReader.Ptr(byteSourceOffset);
                    IntPtr destPtr = transparentWriter.Ptr(byteDestinationOffset);

                    Marshal.Copy(srcPtr, sourceBytes, 0, sourceRowWidth);
                    int offset = 0;

                    // As above, two source bytes per pixel, low byte first.
                    for (int x = 0; x < sourceRowWidth; x += 2)
                    {
                        ushort src = (ushort)(sourceBytes[x + 0] + 256 * sourceBytes[x + 1]);
                        // The 16-bit path windows straight to a byte, so 255*(src-normMin) peaks
                        // near 16.7 million and int arithmetic is enough.
                        byte result;

                        if (src <= normMin)
                        {
                            result = 0;
                        }
                        else if (src >= normMax)
                        {
                            result = 255;
                        }
                        else
                        {
                            // With min 0 and max 0.5, normMax is 32767, and src 16384 yields
                            // 255*16384/32767 = 127.
                            result = (byte)(255 * (src - normMin) / (normMax - normMin));
                        }

                        destinationBytes[offset] = result;
                        destinationBytes[offset + 1] = result;
                        destinationBytes[offset + 2] = result;
                        // Opaque, as in the 8-bit branch.
                        destinationBytes[offset + 3] = 255;

                        offset = offset + 4;
                    }

                    Marshal.Copy(destinationBytes, 0, destPtr, destinationRowWidth);

                    byteSourceOffset += sourceStride;
                    byteDestinationOffset += destinationStride;
                }
            }

            return transparentImage;
        }
    }
}
