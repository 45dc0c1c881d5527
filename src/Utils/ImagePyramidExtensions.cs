/*
 * Draws a TIFF file into an ImagePyramid in pieces, so that no single bitmap handed to the pyramid
 * is much larger than MaxImageSize. DrawImage opens the file with LibTiff and picks one of four
 * paths: small images are decoded whole by WPF, tiled files are read tile by tile, multi-strip
 * files are read in groups of strips, and large single-strip files are decoded by WPF and cropped
 * into horizontal bands. Every piece is drawn at its own offset inside the destination rectangle.
 * The tiled and strip paths read into a pinned byte buffer, and pass its address to
 * SwapBlueRedChannels and WriteableBitmap.WritePixels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common.Pyramid;
using BitMiracle.LibTiff.Classic;
using Math = System.Math;
using Rectangle = System.Drawing.Rectangle;

namespace Rendario.Applications.Common.Utils
{
    public static class ImagePyramidExtensions
    {
        /// <summary>
        /// Compared with pixel counts (width times height) in DrawImage and DrawImageInStripes, but
        /// with strip byte sizes in DrawStrippedImage.
        /// </summary>
        private const int MaxImageSize = 8388608;

        public static void DrawImage(this ImagePyramid imagePyramid, string filename)
        {
            // An empty rectangle makes the overload below use the image's own size at the origin.
            imagePyramid.DrawImage(filename, Rectangle.Empty);
        }

        public static void DrawImage(this ImagePyramid imagePyramid, string filename, Rectangle destRect)
        {
            var ext = Path.GetExtension(filename);
            // The prefix check is case-sensitive: ".tif" and ".tiff" pass, while ".TIF" or a file
            // with no extension reaches the NotSupportedException.
            if (ext != null && (ext.StartsWith(".tif")))
            {
                using (var tiff = Tiff.Open(filename, "r"))
                {
                    if (tiff == null)
                    {
                        // A null handle from Tiff.Open is reported as FileLoadException, whatever
                        // the reason the open failed.
                        throw new FileLoadException(string.Format("Image file {0} not found.", filename));
                    }

                    if (destRect.IsEmpty)
                    {
                        destRect = new Rectangle(0, 0, tiff.Width(), tiff.Height());
                    }

                    // The long cast keeps the product from overflowing int. For example, 50000 by
                    // 50000 is 2.5 billion, which is above int.MaxValue.
                    if ((long)tiff.Height()*tiff.Width() <= MaxImageSize)
                    {
                        DrawWholeImage(filename, imagePyramid, destRect);
                    }
                    else if (tiff.IsTiled())
                    {
                        // Tiling is tested before the strip count, so a tiled file never reaches
                        // the strip paths.
                        DrawTiledTiff(tiff, imagePyramid, destRect);
                    }
                    else if (tiff.NumberOfStrips() > 1)
                    {
                        DrawStrippedImage(tiff, imagePyramid, destRect);
                    }
                    else
                    {
                        // A large image stored as one strip cannot be split by LibTiff reads, so
                        // it goes through the WPF decoder and is cropped into bands.
                        DrawImageInStripes(filename, imagePyramid, destRect);
                    }
                }
            }
            else
            {
                throw new NotSupportedException("Only TIFF images are supported right now.");
            }
        }

        private static void DrawImageInStripes(string filename, ImagePyramid imagePyramid, Rectangle wholeDestRect)
        {
            using (Stream fs = new FileStream(filename, FileMode.Open, FileAccess.Read,
                                              FileShare.Read))
            {
                var decoder = new TiffBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                var original = decoder.Frames[0];

                // Grows the band height in steps of 1024 rows while the next height times the
                // width stays below the limit. For a width of 4000, 2048 rows give 8,192,000
                // pixels, so 2048 is kept and 3072 is rejected. The height starts at 1024 even
                // when that alone exceeds the limit.
                var stripeHeight = 1024;
                for (; (stripeHeight + 1024)*original.PixelWidth < MaxImageSize; stripeHeight += 1024)
                {
                }
                var destRect = new Rectangle
                                   {
                                       Height = stripeHeight,
                                       Width = original.PixelWidth,
                                       X = wholeDestRect.X
                                   };
                // Rounds up so a partial last band is included. A height of 5000 with 2048-row
                // bands gives 3 iterations, and the last one starts at row 4096.
                var iterations = (int) Math.Ceiling(1d*original.PixelHeight/stripeHeight);
                for (int i = 0; i < iterations; i++)
                {
                    destRect.Y = wholeDestRect.Y + i * stripeHeight;

                    var stripRect = new Int32Rect(0, i * stripeHeight, original.PixelWidth, stripeHeight);
                    // Clips the last band to the image. In the example above it becomes 904 rows,
                    // so the CroppedBitmap rectangle stays inside the frame.
                    if (stripRect.Y + stripRect.Height > original.PixelHeight)
                    {
                        stripRect.Height = original.PixelHeight - stripRect.Y;
                        destRect.Height = original.PixelHeight - stripRect.Y;
                    }

                    var croppedImage = new CroppedBitmap(original, stripRect);
                    imagePyramid.DrawImage(croppedImage, destRect);
                }
            }
        }

        private static void DrawWholeImage(string filename, ImagePyramid imagePyramid, Rectangle destRect)
        {
            using (Stream fs = new FileStream(filename, FileMode.Open, FileAccess.Read,
                                              FileShare.Read))
            {
                var decoder = new TiffBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                var original = decoder.Frames[0];

                // The decoded first frame is drawn in one call, scaled or placed as destRect says.
                imagePyramid.DrawImage(original, destRect);
            }   
        }

        private static void DrawStrippedImage(Tiff tiff, ImagePyramid imagePyramid, Rectangle wholeDestRect)
        {
            int width = tiff.Width();
            int height = tiff.Height();
            int numberOfStrips = tiff.NumberOfStrips();
            int stripHeight = tiff.RowsPerStrip();
            var stripSize = tiff.StripSize();
            int  stripsPerStripe = 1;
            // Grows the group one strip at a time while the next group's byte size stays below
            // MaxImageSize, and never past the file's strip count. stripsPerStripe stays at least 1
            // even when a single strip is already larger than the limit.
            for (; (stripsPerStripe + 1)*stripSize < MaxImageSize && stripsPerStripe < numberOfStrips; stripsPerStripe++)
            {
            }
            var superStripHeight = stripsPerStripe*stripHeight;
            // This is an integer ceiling division, giving the number of bands including a shorter
            // last one.
            var iterations = (height + superStripHeight - 1)/superStripHeight;
            // Equals the height minus all full bands, which is the row count of the last band.
            // With height 1000, 16 rows per strip and 20 strips per group, the band is 320 rows,
            // there are 4 bands, and the last band has 40 rows. An exact multiple of the band
            // height gives a full band.
            var superStripMod = superStripHeight - (iterations*superStripHeight - height);
            // The same bitmap is rewritten for every full band. The last band gets its own bitmap
            // below.
            var bitmap = new WriteableBitmap(width, superStripHeight, 96, 96, tiff.PixelFormat(), null);
            var destRect = new Int32Rect(0, 0, width, superStripHeight);
            var wholeBitmapDestRect = new Rectangle
            {
                Height = superStripHeight,
                Width = tiff.Width(),
                X = wholeDestRect.X
            };

            var stripsData = new byte[stripsPerStripe * tiff.StripSize()];
            // The array is pinned so that its address stays fixed while the channel swap and
            // WritePixels use the raw pointer.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(stripsData,
                System.Runtime.InteropServices.GCHandleType.Pinned);
            var pointer = handle.AddrOfPinnedObject();
            // Runs one fewer time than the band count, because the last band may be shorter and is
            // read after the loop.
            for (int i = 0; i < iterations - 1; i++)
            {
                ReadStripe(tiff, stripsPerStripe, stripsData, bitmap, destRect, pointer, i*stripsPerStripe);
                wholeBitmapDestRect.Y = wholeDestRect.Y + i * superStripHeight;
                imagePyramid.DrawImage(bitmap, wholeBitmapDestRect);
            }
            bitmap = new WriteableBitmap(width, superStripMod, 96, 96, tiff.PixelFormat(), null);
            destRect = new Int32Rect(0, 0, width, superStripMod);
            // First strip of the last band. In the example above this is strip 60, and the band
            // starts at row 60 times 16, which is 960.
            var startStrip = (iterations - 1) * stripsPerStripe;
            // Strip count for the last band. It can be smaller than stripsPerStripe, so the buffer
            // sized for a full group always holds it.
            var remainingStrips = numberOfStrips - startStrip;
            ReadStripe(tiff, remainingStrips, stripsData, bitmap, destRect, pointer, startStrip);
            wholeBitmapDestRect.Y = wholeDestRect.Y + startStrip*stripHeight;
            wholeBitmapDestRect.Height = superStripMod;
            imagePyramid.DrawImage(bitmap, wholeBitmapDestRect);
            // The handle is freed only after the last band has been drawn, because both ReadStripe
            // calls use the pointer.
            handle.Free();
        }

        private static void ReadStripe(Tiff tiff, int stripsPerStripe, byte[] stripsData, WriteableBitmap bitmap,
            Int32Rect destRect, IntPtr pointer, int startStripIndex)
        {
            // Strips are appended back to back into stripsData, and each ReadStrip result moves
            // the write offset forward. currentIndex therefore ends as the total byte count for
            // the band.
            int currentIndex = 0;
            for (int i = 0; i < stripsPerStripe; i++)
            {
                var read = tiff.ReadStrip(startStripIndex + i, stripsData, currentIndex);
                currentIndex += read;
            }

            // The swap runs only for Bgra32 bitmaps. It goes over just the bytes read, not the
            // whole buffer.
            if (bitmap.Format == PixelFormats.Bgra32)
            {
                SwapBlueRedChannels(pointer, currentIndex);
            }
            
            bitmap.Lock();
            // The band is copied from the pinned buffer using the file's row stride, with the byte
            // count that was read as the buffer size.
            bitmap.WritePixels(destRect, pointer, currentIndex, tiff.Stride());
            bitmap.AddDirtyRect(destRect);
            bitmap.Unlock();
        }

        private static unsafe void SwapBlueRedChannels(IntPtr pointer, int totalBytes)
        {
            // Works in place on 4-byte pixels from the start of the buffer. Bytes 0 and 2 of each
            // pixel are exchanged, which turns R,G,B,A order into the B,G,R,A order of Bgra32.
            byte* bitmapPointer = (byte*)(pointer.ToPointer());
            int pos = 0;
            while (pos < totalBytes)
            {
                byte blue = bitmapPointer[2];
                byte red = bitmapPointer[0];
                bitmapPointer[2] = red;
                bitmapPointer[0] = blue;
                pos += 4;
                bitmapPointer += 4;
            }
        }


        private static void DrawTiledTiff(Tiff tiff, ImagePyramid imagePyramid, Rectangle wholeDestRect)
        {
            var width = tiff.Width();
            var height = tiff.Height();
            var tileWidth = tiff.TileWidth();
            var tileHeight = tiff.TileHeight();
            var pixelFormat = tiff.PixelFormat();
            // Starts at one full tile. The bitmap is recreated whenever an edge tile needs a
            // smaller size.
            var bitmap = new WriteableBitmap(tileWidth, tileHeight, 90, 90, pixelFormat, null);

            
            var destRect = new Rectangle
            {
                Height = tileHeight,
                Width = tileWidth
            };

            var tileSize = tiff.TileSize();
            // One buffer of TileSize bytes, pinned once, is reused for every tile.
            var buffer = new byte[tileSize];
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            var pointer = handle.AddrOfPinnedObject();

            var tilesInRow = tiff.TileColumns();
            var rows = tiff.TileRows();
            var bitmapRect = new Int32Rect(0, 0, tileWidth, tileHeight);
            

            // Stride of one tile row. It lets WritePixels take a narrower rectangle from a
            // full-width tile buffer and skip the padding columns.
            var rowStride = tiff.TileRowSize();

            for (int rowIndex = 0; rowIndex < rows; rowIndex++)
            {
                // The width is reset because the last column of the previous tile row may have
                // narrowed it.
                bitmapRect.Width = tileWidth;
                var positionY = rowIndex*tileHeight;
                // The bottom tile row may reach past the image. It gets a bitmap with only the
                // remaining rows, for example 1000 minus 768 gives 232 rows for 256-row tiles.
                if (positionY + tileHeight > height)
                {
                    var restRows = height - positionY;
                    bitmapRect.Height = restRows;
                    bitmap = new WriteableBitmap(bitmapRect.Width, bitmapRect.Height, 90, 90, pixelFormat, null);
                }
                else if (bitmap.PixelWidth < tileWidth)
                {
                    bitmap = new WriteableBitmap(bitmapRect.Width, bitmapRect.Height, 90, 90, pixelFormat, null);
                }
                for (int columnIndex = 0; columnIndex < tilesInRow; columnIndex++)
                {
                    var positionX = columnIndex*tileWidth;

                    // ReadTile is given pixel coordinates, not tile indices. A result of -1 frees
                    // the handle and throws with the tile's row and column.
                    var readResult = tiff.ReadTile(buffer, 0, positionX, positionY, 0, 0);
                    if (readResult == -1)
                    {
                        handle.Free();
                        throw new IOException(string.Format("Error reading tile {0},{1}", rowIndex, columnIndex));
                    }

                    if (bitmap.Format == PixelFormats.Bgra32)
                    {
                        // The whole tile buffer is swapped, padding included, before it is
                        // cropped.
                        SwapBlueRedChannels(pointer, tileSize);
                    }

                    // Right-edge tiles are narrowed to the columns that remain. For an image width
                    // of 1000 and 256-wide tiles, the tile at x 768 keeps 232 columns.
                    if (positionX + tileWidth > width)
                    {
                        var restColumns = width - positionX;
                        bitmapRect.Width = restColumns;
                        bitmap = new WriteableBitmap(bitmapRect.Width, bitmapRect.Height, 90, 90, pixelFormat, null);
                    }
                    bitmap.Lock();

                    bitmap.WritePixels(bitmapRect, pointer, tileSize, rowStride);
                    bitmap.AddDirtyRect(bitmapRect);

                    bitmap.Unlock();

                    
                    
                    // The tile's offset in the image is shifted by the destination origin, and the
                    // size matches the possibly clipped tile.
                    destRect.X = wholeDestRect.X + positionX;
                    destRect.Y = wholeDestRect.Y + positionY;
                    destRect.Width = bitmapRect.Width;
                    destRect.Height = bitmapRect.Height;

                    imagePyramid.DrawImage(bitmap, destRect);
                    
                    
                }
            }
            handle.Free();
        }
    }
}
