using System;
using System.Windows.Media;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// These are typed wrappers over GetField and SetField for the current directory. Every getter
    /// except Compression reads value[0] with no null check, so the tag must be present.
    /// </summary>
    public static class TiffExtensions
    {
        /// <summary>
        /// Gest the bits per sample.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int BitsPerSample(this Tiff image)
        {
            // Only the first BITSPERSAMPLE entry is read, so all samples are taken to share one
            // depth.
            FieldValue[] value = image.GetField(TiffTag.BITSPERSAMPLE);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the bits per sample - c.f. bpp.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="bitsPerSample">The bits per sample.</param>
        public static void SetBitsPerSample(this Tiff image, int bitsPerSample)
        {
            image.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
        }

        /// <summary>
        /// Gets the number of samples per pixel - spp.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int SamplesPerPixel(this Tiff image)
        {
            FieldValue[] value = image.GetField(TiffTag.SAMPLESPERPIXEL);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the number of samples per pixel - spp.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="samplesPerPixel">The samples per pixel.</param>
        public static void SetSamplesPerPixel(this Tiff image, int samplesPerPixel)
        {
            image.SetField(TiffTag.SAMPLESPERPIXEL, samplesPerPixel);
        }

        /// <summary>
        /// Gets the width of the image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int Width(this Tiff image)
        {
            FieldValue[] value = image.GetField(TiffTag.IMAGEWIDTH);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the width of the image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="width">The width.</param>
        public static void SetWidth(this Tiff image, int width)
        {
            image.SetField(TiffTag.IMAGEWIDTH, width);
        }

        /// <summary>
        /// Gets the height of the image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int Height(this Tiff image)
        {
            FieldValue[] value = image.GetField(TiffTag.IMAGELENGTH);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the height of the image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="height">The height.</param>
        public static void SetHeight(this Tiff image, int height)
        {
            image.SetField(TiffTag.IMAGELENGTH, height);
        }

        /// <summary>
        /// Gets the width of the tile.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int TileWidth(this Tiff image)
        {
            // TILEWIDTH and TILELENGTH exist only in tiled files, so on a stripped image this
            // getter, TileColumns and TileRows cannot work.
            FieldValue[] value = image.GetField(TiffTag.TILEWIDTH);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the width of the tile.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="tileWidth">Width of the tile.</param>
        public static void SetTileWidth(this Tiff image, int tileWidth)
        {
            image.SetField(TiffTag.TILEWIDTH, tileWidth);
        }

        /// <summary>
        /// Gets the height of the tile.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int TileHeight(this Tiff image)
        {
            FieldValue[] value = image.GetField(TiffTag.TILELENGTH);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the height of the tile.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="tileHeight">Height of the tile.</param>
        public static void SetTileHeight(this Tiff image, int tileHeight)
        {
            image.SetField(TiffTag.TILELENGTH, tileHeight);
        }

        /// <summary>
        /// Gets the compression.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>BitMiracle.LibTiff.Classic.Compression.</returns>
        public static Compression Compression(this Tiff image)
        {
            FieldValue[] value = image.GetField(TiffTag.COMPRESSION);

            // A missing COMPRESSION tag is treated as uncompressed, which is the TIFF default.
            if (value != null)
            {
                return (Compression)value[0].ToInt();
            }

            return BitMiracle.LibTiff.Classic.Compression.NONE;
        }

        /// <summary>
        /// Sets the compression.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="compression">The compression.</param>
        public static void SetCompression(this Tiff image, Compression compression)
        {
            image.SetField(TiffTag.COMPRESSION, compression);
        }

        /// <summary>
        /// Gets the rows per strip.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int RowsPerStrip(this Tiff image)
        {
            // Unlike Compression, there is no fallback here when the tag is absent.
            FieldValue[] value = image.GetField(TiffTag.ROWSPERSTRIP);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the rows per strip.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="rowsPerStrip">The rows per strip.</param>
        public static void SetRowsPerStrip(this Tiff image, int rowsPerStrip)
        {
            image.SetField(TiffTag.ROWSPERSTRIP, rowsPerStrip);
        }

        /// <summary>
        /// Gets the horizontal DPI resolution.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int HorizontalResolution(this Tiff image)
        {
            FieldValue[] value = image.GetField(TiffTag.XRESOLUTION);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the horizontal DPI resolution.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="resolution">The resolution in DPI.</param>
        public static void SetHorizontalResolution(this Tiff image, int resolution)
        {
            image.SetField(TiffTag.XRESOLUTION, resolution);
        }

        /// <summary>
        /// Gets the vertial DPI resolution.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int VerticalResolution(this Tiff image)
        {
            FieldValue[] value = image.GetField(TiffTag.YRESOLUTION);
            return value[0].ToInt();
        }

        /// <summary>
        /// Sets the verital DPI resolution.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="resolution">The resolution in DPI.</param>
        public static void SetVerticalResolution(this Tiff image, int resolution)
        {
            image.SetField(TiffTag.YRESOLUTION, resolution);
        }

        /// <summary>
        /// Gets the tiles columns = TilesAcross = Columns.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int TileColumns(this Tiff image)
        {
            // Ceiling division, so 1000 px with 256 px tiles gives (1000 + 255) / 256 = 4 columns,
            // the last one partly filled.
            return (image.Width() + (image.TileWidth() - 1)) / image.TileWidth();
        }

        /// <summary>
        /// Gets the tiles rows = TilesDown = Rows.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int TileRows(this Tiff image)
        {
            // Rows are derived from the total tile count, not from the height, so a single grid of
            // tiles is assumed. 12 tiles over 4 columns give 3 rows.
            return image.NumberOfTiles() / image.TileColumns();
        }

        /// <summary>
        /// Stride = Pitch of the image
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>System.Int32.</returns>
        public static int Stride(this Tiff image)
        { 
            // Gives unpadded bytes per row, multiplying before dividing by 8. 1000 px × 3 samples
            // × 16 bits gives 6000, and 1-bit at 1001 px gives 125.
            return image.Width() * image.SamplesPerPixel() * image.BitsPerSample() / 8;
        }

        /// <summary>
        /// Gets the PixelFormat of the image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <returns>PixelFormat.</returns>
        /// <exception cref="NotSupportedException"></exception>
        public static PixelFormat PixelFormat(this Tiff image)
        {
            // Only 1, 3 or 4 samples at 8 or 16 bits map to a WPF format. Any other pair, such as
            // 1-bit or 32-bit samples, throws NotSupportedException.
            int spp = image.SamplesPerPixel();
            int bps = image.BitsPerSample();

            if (spp == 1)
            {
                if (bps == 8)
                {
                    return PixelFormats.Gray8;
                }
                if (bps == 16)
                {
                    return PixelFormats.Gray16;
                }
            }
            else if (spp == 3)
            {
                if (bps == 8)
                {
                    return PixelFormats.Rgb24;
                }
                if (bps == 16)
                {
                    return PixelFormats.Rgb48;
                }
            }
            else if (spp == 4)
            {
                if (bps == 8)
                {
                    return PixelFormats.Bgra32;
                }
                if (bps == 16)
                {
                    return PixelFormats.Rgba64;
                }
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets the pixel format of the image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="pixelFormat">The pixel format.</param>
        /// <exception cref="NotSupportedException"></exception>
        public static void SetPixelFormat(this Tiff image, PixelFormat pixelFormat)
        {
            // Sets samples, bits and PHOTOMETRIC together so that PixelFormat reads back the same
            // format. Width, height and compression are set separately.
            if (pixelFormat == PixelFormats.Gray8)
            {
                image.SetSamplesPerPixel(1);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            }
            else if (pixelFormat == PixelFormats.Gray16)
            {
                image.SetSamplesPerPixel(1);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            }
            else if (pixelFormat == PixelFormats.Rgb24)
            {
                image.SetSamplesPerPixel(3);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Rgb48)
            {
                image.SetSamplesPerPixel(3);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Bgra32)
            {
                image.SetSamplesPerPixel(4);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Rgba64)
            {
                image.SetSamplesPerPixel(4);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads a strip.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="stripNumber">The strip number.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <returns>System.Int32.</returns>
        public static int ReadStrip(this Tiff image, int stripNumber, byte[] buffer, int offset)
        {
            // Reads at most the space left after offset, decoded and byte-swapped to the machine's
            // order, and returns the number of bytes read, or -1 on error.
            return image.ReadEncodedStrip(stripNumber, buffer, offset, buffer.Length - offset);
        }
    }
}
