/*
 * Tests TransparentColor, a named tint with a factor and channel flags, and TransparentHelper,
 * which turns 8- or 16-bit grey images into BGRA images. MakeTransparent gives a half-transparent
 * tinted image and MakeMinMax a contrast-stretched opaque grey one. The expected arrays are read
 * with TestImages.Bytes and list each pixel as B, G, R, A.
 */
using System;
using System.Drawing;
using Rendario.Applications.Common.Utils;
using Rendario.Imaging.RawImage;
using Xunit;
using static Rendario.Common.Utils.Tests.TestImages;

namespace Rendario.Common.Utils.Tests
{
    public class TransparentTests
    {
        [Fact]
        public void TransparentColorFromStringFindsOnlyListedNamesExactly()
        {
            Assert.Same(TransparentColor.Red, TransparentColor.FromString("Red"));
            // Name lookup is case-sensitive, and "None" is not a listed name.
            Assert.Null(TransparentColor.FromString("red"));
            Assert.Null(TransparentColor.FromString("None"));
            // A factor of 1.5 lies outside the accepted range and is refused in the constructor.
            Assert.Throws<ArgumentOutOfRangeException>(() => new TransparentColor("Bad", 1.5, true, true, true));
        }

        [Fact]
        public void MakeTransparentPreMultipliedScalesTheTintedChannels()
        {
            Color result = TransparentColor.Cyan.MakeTransparentPreMultiplied(Color.FromArgb(255, 200, 100, 51));

            // Cyan zeroes red, keeps green and blue reduced to 50 and 25, and sets alpha to 127.
            Assert.Equal(Color.FromArgb(127, 0, 50, 25), result);
        }

        public static TheoryData<RawImage> RedGreyPixels => new TheoryData<RawImage>
        {
            Raw(2, 1, Encoding.GRAYSTRAIGHT, 8, 0, 200),
            Raw(2, 1, Encoding.GRAYSTRAIGHT, 16, 0, 0, 200, 200)
        };

        [Theory]
        [MemberData(nameof(RedGreyPixels))]
        public void MakeTransparentTintsEachGreyDepthAlike(RawImage grey)
        {
            RawImage tinted = new TransparentHelper().MakeTransparent(grey, TransparentColor.Red, 0f, 1f);

            Assert.Equal(Encoding.BGRA, tinted.Descriptor.Encoding);
            // A red tint only fills R: the grey 200 pixel gives R 99, black stays zero, and both
            // pixels get alpha 127.
            Assert.Equal(new byte[] { 0, 0, 0, 127, 0, 0, 99, 127 }, Bytes(tinted));
        }

        [Fact]
        public void MakeTransparentInvertsAfterTinting()
        {
            RawImage grey = Raw(1, 1, Encoding.GRAYSTRAIGHT, 8, 0);

            RawImage inverted = new TransparentHelper().MakeTransparent(grey, TransparentColor.Inverted, 0f, 1f);

            // Black inverted becomes 255 in B, G and R, with the same alpha 127.
            Assert.Equal(new byte[] { 255, 255, 255, 127 }, Bytes(inverted));
        }

        public static TheoryData<RawImage> StretchedGreyPixels => new TheoryData<RawImage>
        {
            Raw(3, 1, Encoding.GRAYSTRAIGHT, 8, 10, 100, 250),
            Raw(3, 1, Encoding.GRAYSTRAIGHT, 16, 10, 10, 100, 100, 250, 250)
        };

        [Theory]
        [MemberData(nameof(StretchedGreyPixels))]
        public void MakeMinMaxClampsAndStretchesToOpaqueGrey(RawImage grey)
        {
            RawImage stretched = new TransparentHelper().MakeMinMax(grey, 0.1f, 0.9f);

            // The limits 0.1 and 0.9 of 255 are 25.5 and 229.5, so 10 clamps to 0 and 250 to 255,
            // and 100 maps to (100 - 25.5) / 204 * 255, about 93; the 16-bit pixels scale to the
            // same result.
            Assert.Equal(new byte[] { 0, 0, 0, 255, 93, 93, 93, 255, 255, 255, 255, 255 }, Bytes(stretched));
        }

        [Fact]
        public void ColourImagesAreRefused()
        {
            RawImage colour = new RawImage(1, 1, Encoding.BGRA, 32, Access.Modify);
            var helper = new TransparentHelper();

            // Both operations accept only grey input, so a BGRA image throws ArgumentException.
            Assert.Throws<ArgumentException>(() => helper.MakeMinMax(colour, 0f, 1f));
            Assert.Throws<ArgumentException>(() => helper.MakeTransparent(colour, 255, 0f, 1f));
        }
    }
}
