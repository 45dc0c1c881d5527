/*
 * Tests TIFF reading and writing through LibTiff.Net: the Tiff accessors for geometry,
 * compression, resolution and strides, strip reads, tiled layouts, and RendarioMetaDataAccess
 * storing metadata in a TIFF tag. Each test runs in a new instance whose constructor creates a
 * temporary folder and whose Dispose, called by xUnit after the test, deletes it.
 */
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Rendario.Applications.Common.Utils;
using Rendario.Common.Metadata;
using Xunit;

namespace Rendario.Common.Utils.Tests
{
    public class TiffTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes into a fresh folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public TiffTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes every file the test wrote.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a 16-bit grey 5x4 image in strips of 2 rows, each pixel x + 10 * y; mode "wb"
        /// writes it big-endian.
        /// </summary>
        private string WriteStrippedTiff(Compression compression, string mode = "w")
        {
            // The compression and mode in the file name keep the theory cases' files apart.
            string path = Path.Combine(folder, compression + mode + ".tif");
            using (Tiff tiff = Tiff.Open(path, mode))
            {
                tiff.SetWidth(5);
                tiff.SetHeight(4);
                tiff.SetSamplesPerPixel(1);
                tiff.SetBitsPerSample(16);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetCompression(compression);
                tiff.SetRowsPerStrip(2);
                tiff.SetHorizontalResolution(300);
                tiff.SetVerticalResolution(150);
                for (int y = 0; y < 4; y++)
                {
                    var row = new byte[10];
                    for (int x = 0; x < 5; x++)
                        BitConverter.GetBytes((ushort)(x + 10 * y)).CopyTo(row, 2 * x);
                    tiff.WriteScanline(row, y);
                }
            }
            return path;
        }

        [Theory]
        [InlineData(Compression.NONE, "w")]
        [InlineData(Compression.DEFLATE, "w")]
        [InlineData(Compression.NONE, "wb")]
        public void StrippedTiffGeometryAndReadStrip(Compression compression, string mode)
        {
            using (Tiff tiff = Tiff.Open(WriteStrippedTiff(compression, mode), "r"))
            {
                Assert.Equal(5, tiff.Width());
                Assert.Equal(4, tiff.Height());
                Assert.Equal(1, tiff.SamplesPerPixel());
                Assert.Equal(16, tiff.BitsPerSample());
                Assert.Equal(compression, tiff.Compression());
                Assert.Equal(2, tiff.RowsPerStrip());
                // Stride 10 is 5 pixels times 2 bytes of one 16-bit sample per row.
                Assert.Equal(10, tiff.Stride());
                Assert.Equal(300, tiff.HorizontalResolution());
                Assert.Equal(150, tiff.VerticalResolution());

                var buffer = new byte[40];
                // Each strip is 2 rows of 10 bytes, so 20 bytes; the second read starts at offset
                // first, so the buffer holds all 40 bytes in row order.
                int first = tiff.ReadStrip(0, buffer, 0);
                int second = tiff.ReadStrip(1, buffer, first);

                Assert.Equal(20, first);
                Assert.Equal(20, second);
                Assert.Equal(0, BitConverter.ToUInt16(buffer, 0));
                // Offset 18 is the last pixel of row 1 (10 + 2 * 4), which holds 4 + 10 = 14;
                // offset 38 is the last pixel of row 3, which holds 4 + 30 = 34.
                Assert.Equal(14, BitConverter.ToUInt16(buffer, 18));
                Assert.Equal(34, BitConverter.ToUInt16(buffer, 38));
            }
        }

        [Fact]
        public void TiledTiffCountsPartialTiles()
        {
            string path = Path.Combine(folder, "tiled.tif");
            using (Tiff tiff = Tiff.Open(path, "w"))
            {
                tiff.SetWidth(40);
                tiff.SetHeight(20);
                tiff.SetSamplesPerPixel(3);
                tiff.SetBitsPerSample(8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                tiff.SetTileWidth(16);
                tiff.SetTileHeight(16);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                // One zeroed buffer of TileSize, 16 * 16 * 3 = 768 bytes, is written for every
                // tile.
                var tile = new byte[tiff.TileSize()];
                // Tiles start at x 0, 16 and 32 and at y 0 and 16, so six tiles are written, and
                // the right and bottom ones reach past the image.
                for (int y = 0; y < 20; y += 16)
                    for (int x = 0; x < 40; x += 16)
                        tiff.WriteTile(tile, x, y, 0, 0);
            }

            using (Tiff tiff = Tiff.Open(path, "r"))
            {
                Assert.True(tiff.IsTiled());
                Assert.Equal(16, tiff.TileWidth());
                Assert.Equal(16, tiff.TileHeight());
                // 40 / 16 rounds up to 3 columns and 20 / 16 rounds up to 2 rows.
                Assert.Equal(3, tiff.TileColumns());
                Assert.Equal(2, tiff.TileRows());
                // Stride counts the image's width, not the tile's: 40 pixels times 3 bytes = 120.
                Assert.Equal(120, tiff.Stride());
            }
        }

        [Fact]
        public void CompressionDefaultsToNoneWhenTheTagIsMissing()
        {
            // A new in-memory TIFF on which no compression tag has been set.
            using (Tiff tiff = Tiff.ClientOpen("memory", "w", new MemoryStream(), new TiffStream()))
            {
                Assert.Equal(Compression.NONE, tiff.Compression());
            }
        }

        [Fact]
        public void RendarioMetadataTagIsWrittenAndReadBack()
        {
            string path = WriteStrippedTiff(Compression.NONE);
            var metadata = new MetadataQuantified();
            metadata.Entries["Magnification"] = "5000";
            metadata.Entries["HighTension"] = "15 kV";

            RendarioMetaDataAccess.SetRendarioTiffTagXml(path, metadata);
            MetadataQuantified copy = RendarioMetaDataAccess.GetRendarioTiffTagXml(path);

            // The entries must round-trip unchanged, and reopening the file afterwards shows the
            // image data is still readable.
            Assert.Equal(metadata.Entries, copy.Entries);
            using (Tiff tiff = Tiff.Open(path, "r"))
            {
                Assert.Equal(5, tiff.Width());
            }
        }

        [Fact]
        public void MissingRendarioMetadataTagThrows()
        {
            string path = WriteStrippedTiff(Compression.NONE);

            // A file written without the metadata tag makes the read throw
            // TiffTagNotFoundException.
            Assert.Throws<TiffTagNotFoundException>(() => RendarioMetaDataAccess.GetRendarioTiffTagXml(path));
        }
    }
}
