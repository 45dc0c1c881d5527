/*
 * Opens an image file and hands it out as a lazy sequence of ImageParts, each a rectangle in image
 * pixels plus a bitmap, cut so no piece exceeds MaxImageSize. OpenImageFile picks the reader from
 * the extension: TIFF files stay open through LibTiff, MRC files go to MrcFileHelper, and other
 * formats are decoded with WPF only to learn their size. GetImageParts then chooses tiles, grouped
 * strips, the whole image or cropped stripes, and the iterators report ProgressChanged as they go.
 * OpenImageFile must run before GetImageParts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;
using Rendario.Logging;

namespace Rendario.Applications.Common.Utils
{
    public partial class ImageFileHelper : IDisposable
    {
        public ImageFileHelper()
        {
            ReuseSources = false;
        }

        public ImageFileHelper(string filename)
        {
            ReuseSources = false;

            OpenImageFile(filename);
        }

        public void OpenImageFile(string filename)
        {
            // The previous file is released: its Tiff is closed and its Mrc helper dropped.
            Dispose(true);
            mrc = null;
            Progress = 0;

            this.filename = filename;

            // Lowercased so that case in the extension does not matter; StartsWith(".tif") sends
            // both .tif and .tiff to LibTiff.
            string extension = System.IO.Path.GetExtension(filename).ToLower();
            if (extension != null && extension.StartsWith(".tif"))
            {
                tiff = Tiff.Open(filename, "r");

                // Tiff.Open reports failure by returning null, which is turned into a
                // FileLoadException here.
                if (tiff == null)
                    throw new FileLoadException(
                        string.Format("Image file {0} not found.", filename));
                width = tiff.Width();
                height = tiff.Height();
                pixelFormat = tiff.PixelFormat();
            }
            else if (extension != null && extension.StartsWith(".mrc"))
            {
                mrc = new MrcFileHelper(filename);
                width = mrc.PixelWidth;
                height = mrc.PixelHeight;
                pixelFormat = mrc.PixelFormat;
                mrc.ProgressChanged += (o, e) => Progress = mrc.Progress;
            }
            else
            {
                // Frame 0 is decoded only to read width, height and pixel format, and the stream
                // is closed at the end of this block. Unknown extensions throw here, before any
                // part is requested.
                using (Stream imageStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder decoder = null;
                    BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;
                    switch (extension)
                    {
                        case ".png":
                            decoder = new PngBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                            break;
                        case ".tif":
                        case ".tiff":
                            decoder = new TiffBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                            break;
                        case ".bmp":
                            decoder = new BmpBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                            break;
                        case ".jpg":
                        case ".jpeg":
                            decoder = new JpegBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                            break;
                        default:
                            throw new Exception("Unknown image format.");
                    }

                    var bitmapSource = decoder.Frames[0];
                    width = bitmapSource.PixelWidth;
                    height = bitmapSource.PixelHeight;
                    pixelFormat = bitmapSource.Format;
                }
            }
        }
        
        // if a frameworkelement refers to an image part we have to either keep the 
        // bitmap (hence: ReuseSources = false) or we have to implement deep copy 
        // of bitmaps in the cache. In this case (ReuseSources = true) we can re-use
        // our intermediate WriteableBitmaps.
        public bool ReuseSources { get; set; }

        public int Width
        {
            get { return width; }
        }

        public int Height
        {
            get { return height; }
        }

        public PixelFormat PixelFormat
        {
            get { return pixelFormat; }
        }

        /// <summary>
        /// Fraction of the current file handed out, from 0 to 1. The setter raises ProgressChanged
        /// only when the value changes.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            private set
            {
                if (progress != value)
                {
                    progress = value;
                    OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;

        private void OnProgressChanged()
        {
            // Copies the delegate so a handler removed on another thread between the check and the
            // call cannot cause a null invocation.
            EventHandler handler = ProgressChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Compared with pixel counts in GetImageParts and CalculateStripeHeight, and with strip
        /// byte counts in GetTiffStrips.
        /// </summary>
        private const int MaxImageSize = 8388608;

        private string filename;
        private int width;
        private int height;
        private Tiff tiff;
        private PixelFormat pixelFormat;
        private double progress;
        private MrcFileHelper mrc;
        /// <summary>
        /// Last bitmap created. When ReuseSources is true it is handed out again for a part of the
        /// same size and format.
        /// </summary>
        private WriteableBitmap backBitmap;

        /// <summary>
        /// Works only after a TIFF was opened through LibTiff. Returns the tag's value at
        /// valueIndex, or null when the tag is absent or has fewer values.
        /// </summary>
        public string GetTiffTag(ushort tagIndex, int valueIndex)
        {
            TiffTag tagId = (TiffTag) tagIndex;
            FieldValue[] value = tiff.GetField(tagId);
            if (value != null && value.Length > valueIndex)
            {
                return value[valueIndex].ToString();
            }
            return null;
        }

        /// <summary>
        /// The checks run in order: tiled TIFF, then multi-strip TIFF, then a single-strip TIFF
        /// small enough to load whole, such as 3000 by 2000 = 6,000,000 pixels, and otherwise
        /// cropped stripes, as for 4000 by 3000 = 12,000,000. Each result is a lazy iterator, so
        /// the file is read during enumeration.
        /// </summary>
        public IEnumerable<ImagePart> GetImageParts()
        {
            if (tiff != null)
            {
                if (tiff.IsTiled())
                {
                    return GetTiffTiles();
                }
                if (tiff.NumberOfStrips() > 1)
                {
                    return GetTiffStrips();
                }
                if (tiff.Height() * tiff.Width() <= MaxImageSize)
                {
                    return GetWholeImage();
                }
                return GetImageInStripes();
            }
            if (mrc != null)
            {
                return mrc.GetImageStripes(0, CalculateStripeHeight(mrc.PixelWidth));
            }
            return GetImageInStripes();
        }

        private IEnumerable<ImagePart> GetImageInStripes()
        {
            // Reopens the file by its stored name, and the stream stays open until enumeration
            // ends or the enumerator is disposed.
            using (Stream imageStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder decoder = null;
                BitmapCreateOptions createOptions = BitmapCreateOptions.PreservePixelFormat;
                switch (System.IO.Path.GetExtension(filename).ToLower())
                {
                    case ".png":
                        decoder = new PngBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                        break;
                    case ".tif":
                    case ".tiff":
                        decoder = new TiffBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                        break;
                    case ".bmp":
                        decoder = new BmpBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        decoder = new JpegBitmapDecoder(imageStream, createOptions, BitmapCacheOption.Default);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }

                BitmapSource bitmapSource = decoder.Frames[0];

                int stripeHeight = CalculateStripeHeight(bitmapSource.PixelWidth);

                // With 10000 rows and 4096-row stripes this gives 3 stripes starting at rows 0,
                // 4096 and 8192, and the last one is clipped to 1808 rows.
                int stripeCount = (int) Math.Ceiling(bitmapSource.PixelHeight/(double) stripeHeight);
                for (int stripeIndex = 0; stripeIndex < stripeCount; stripeIndex++)
                {
                    Int32Rect sourceRect =
                        new Int32Rect(0, stripeIndex*stripeHeight, bitmapSource.PixelWidth, stripeHeight);

                    if (sourceRect.Y + sourceRect.Height > bitmapSource.PixelHeight)
                    {
                        sourceRect.Height = bitmapSource.PixelHeight - sourceRect.Y;
                    }

                    CroppedBitmap stripe =
                        new CroppedBitmap(bitmapSource, sourceRect);
                    // Measures how far the decoder has read into the file stream, not the share of
                    // stripes produced.
                    Progress = imageStream.Position/(double) imageStream.Length;
                    yield return
                        new ImagePart(
                            new Rectangle(sourceRect.X, sourceRect.Y, sourceRect.Width,
                                          sourceRect.Height), stripe);
                }
            }
        }

        /// <summary>
        /// Grows in 1024-row steps while one more step still stays below MaxImageSize pixels. For
        /// width 2000 it passes 2048, 3072 and 4096 (8,192,000 pixels), stops before 5120
        /// (10,240,000 pixels) and returns 4096. It never returns less than 1024, even when 1024
        /// rows of a very wide image exceed the cap.
        /// </summary>
        private int CalculateStripeHeight(int pixelWidth)
        {
            int stripeHeight = 1024;
            while ((stripeHeight + 1024)*pixelWidth < MaxImageSize)
            {
                stripeHeight += 1024;
            }
            return stripeHeight;
        }

        /// <summary>
        /// Reached only for single-strip TIFF files under the pixel cap. The first frame becomes
        /// one part and Progress jumps to 1.
        /// </summary>
        private IEnumerable<ImagePart> GetWholeImage()
        {
            using (Stream imageStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStream,
                                                                  BitmapCreateOptions.PreservePixelFormat,
                                                                  BitmapCacheOption.Default);
                BitmapSource bitmapSource = decoder.Frames[0];
                Progress = 1;
                yield return new ImagePart(new Rectangle(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight),
                                           bitmapSource);
            }
        }

        /// <summary>
        /// Reads the TIFF strip by strip into one pinned byte buffer, grouping consecutive strips
        /// into stripes whose byte size stays under MaxImageSize.
        /// </summary>
        private IEnumerable<ImagePart> GetTiffStrips()
        {
            int width = tiff.Width();
            int height = tiff.Height();
            int numberOfStrips = tiff.NumberOfStrips();
            int rowsPerStrip = tiff.RowsPerStrip();

            int stripsPerStripe = 1;
            // Adds strips while one more would stay below the cap and strips remain; it starts at
            // 1 even if a single strip is over the cap.
            while ((stripsPerStripe + 1)*tiff.StripSize() < MaxImageSize && stripsPerStripe < numberOfStrips)
            {
                stripsPerStripe++;
            }
            // Example: 100 strips of 300,000 bytes and 16 rows, 1600 rows in all. The loop stops
            // at 27 strips, since 28 × 300,000 = 8,400,000 is not below the cap. Stripes are then
            // 432 rows, numStripes is (1600 + 431) / 432 = 4, and the last stripe is 432 − (1728 −
            // 1600) = 304 rows.
            int stripeHeight = stripsPerStripe*rowsPerStrip;
            int numStripes = (height + stripeHeight - 1)/stripeHeight;
            int lastStripeHeight = stripeHeight - (numStripes*stripeHeight - height);


            Int32Rect rect = new Int32Rect(0, 0, width, stripeHeight);
            byte[] stripsData = new byte[stripsPerStripe*tiff.StripSize()];
            // Pinned so its address can go to WritePixels and the channel swap. The finally block
            // frees it when enumeration completes or the enumerator is disposed.
            GCHandle pinnedArray = GCHandle.Alloc(stripsData, GCHandleType.Pinned);

            try
            {
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                WriteableBitmap bitmap;


                // With one stripe the loop is skipped, and the whole image is read as the last
                // stripe below.
                if (numStripes > 1)
                {
                    for (int i = 0; i < numStripes - 1; i++)
                    {
                        bitmap = NewWriteableBitmap(width, stripeHeight, tiff.PixelFormat());
                        ReadStripe(tiff, stripsPerStripe, stripsData, bitmap, rect, pointer, i*stripsPerStripe);
                        // Set before each yield, so the first stripe reports 0 and only the last
                        // one reports 1.
                        Progress = i/(double) numStripes;
                        yield return
                            new ImagePart(
                                new Rectangle(0, i*stripsPerStripe*rowsPerStrip, width,
                                              stripeHeight), bitmap);
                    }
                }
                bitmap = NewWriteableBitmap(width, lastStripeHeight, tiff.PixelFormat());
                rect = new Int32Rect(0, 0, width, lastStripeHeight);
                // In the example, 3 full stripes cover 81 strips, which leaves 19 strips, or 304
                // rows, for the last one.
                int stripsDone = (numStripes - 1)*stripsPerStripe;
                int remaining = numberOfStrips - stripsDone;
                ReadStripe(tiff, remaining, stripsData, bitmap, rect, pointer, stripsDone);
                Progress = 1;
                yield return
                    new ImagePart(new Rectangle(0, stripsDone*rowsPerStrip, width, lastStripeHeight),
                                  bitmap);
            }
            finally
            {
                pinnedArray.Free();
            }
        }

        /// <summary>
        /// With ReuseSources on, a cached bitmap of matching size and format is returned as is, so
        /// the next read overwrites the previous part's image. Otherwise a new 96 dpi bitmap is
        /// created and cached.
        /// </summary>
        private WriteableBitmap NewWriteableBitmap(int bmpWidth, int bmpHeight, PixelFormat pixelFormat)
        {
            const double dpi = 96;

            if (ReuseSources && backBitmap != null)
            {
                if (backBitmap.PixelWidth != bmpWidth || backBitmap.PixelHeight != bmpHeight ||
                    backBitmap.Format != pixelFormat)
                {
                    backBitmap = null;
                }
                else return backBitmap;
            }

            try
            {
                backBitmap = new WriteableBitmap(bmpWidth, bmpHeight,
                                                    dpi, dpi, pixelFormat, null);

                return backBitmap;
            }
            catch (System.OutOfMemoryException e)
            {
                // The failure is logged and a full collection is forced before one more attempt; a
                // second failure propagates to the caller.
                Log.WriteException("OutOfMemoryException while trying to create a new WriteableBitmap",
                    "InternalError", "ImageFileHelper", e);

                System.GC.Collect();
                backBitmap = new WriteableBitmap(bmpWidth, bmpHeight,
                    dpi, dpi, tiff.PixelFormat(), null);

                return backBitmap;
            }
        }

        /// <summary>
        /// Reads the strips back to back into stripsData, each one starting where the previous one
        /// ended, then copies the bytes into destRect using the TIFF's row stride.
        /// </summary>
        private static void ReadStripe(Tiff tiff, int stripsPerStripe, byte[] stripsData, WriteableBitmap bitmap,
                                       Int32Rect destRect, IntPtr pointer, int startStripIndex)
        {
            int totalBytes = 0;
            for (int i = 0; i < stripsPerStripe; i++)
            {
                int bytes = tiff.ReadStrip(startStripIndex + i, stripsData, totalBytes);
                totalBytes += bytes;
            }
            // Bgra32 expects blue first, so the red and blue bytes of each pixel are exchanged in
            // place before the copy.
            if (bitmap.Format == PixelFormats.Bgra32)
            {
                SwapBlueRedChannels(pointer, totalBytes);
            }
            // AddDirtyRect is only allowed while the bitmap is locked, and it marks the written
            // area for WPF to redraw.
            bitmap.Lock();
            bitmap.WritePixels(destRect, pointer, totalBytes, tiff.Stride());
            bitmap.AddDirtyRect(destRect);
            bitmap.Unlock();
        }

        /// <summary>
        /// Exchanges bytes 0 and 2 of each 4-byte pixel through a raw pointer, so 10, 20, 30, 255
        /// becomes 30, 20, 10, 255. The buffer must stay pinned during the swap.
        /// </summary>
        private static unsafe void SwapBlueRedChannels(IntPtr pointer, int totalBytes)
        {
            byte* bytePointer = (byte*) pointer.ToPointer();
            for (int i = 0; i < totalBytes; i += 4)
            {
                byte blue = bytePointer[2];
                byte red = bytePointer[0];
                bytePointer[2] = red;
                bytePointer[0] = blue;
                bytePointer += 4;

            }
        }

        /// <summary>
        /// Reads the TIFF one tile at a time, row after row of tiles, and yields one part per tile
        /// clipped to the image edges.
        /// </summary>
        private IEnumerable<ImagePart> GetTiffTiles()
        {
            int width = tiff.Width();
            int height = tiff.Height();
            int tileWidth = tiff.TileWidth();
            int tileHeight = tiff.TileHeight();
            PixelFormat pixelFormat = tiff.PixelFormat();

            WriteableBitmap bitmap;
            int tileSize = tiff.TileSize();

            byte[] buffer = new byte[tileSize];

            GCHandle pinnedArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);

            try
            {
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();

                int columns = tiff.TileColumns();
                int rows = tiff.TileRows();

                Int32Rect rect = new Int32Rect(0, 0, tileWidth, tileHeight);

                // Bytes in one full tile row, used as the stride so that clipped edge tiles skip
                // the columns past the image border.
                int tileStride = tiff.TileRowSize();

                for (int row = 0; row < rows; row++)
                {
                    // Width is reset at each tile row because the last column narrowed it, while
                    // height only shrinks in the last tile row.
                    rect.Width = tileWidth;

                    int y = row*tileHeight;
                    if (y + tileHeight > height)
                    {
                        int remainingHeight = height - y;
                        rect.Height = remainingHeight;
                    }

                    for (int column = 0; column < columns; column++)
                    {
                        int x = column*tileWidth;
                        // ReadTile fills the buffer with the tile containing pixel (x, y) and
                        // returns -1 on error, which ends the enumeration with an IOException.
                        if (tiff.ReadTile(buffer, 0, x, y, 0, 0) == -1)
                        {
                            throw new IOException(string.Format("Error reading tile {0},{1}", row, column));
                        }
                        if (pixelFormat == PixelFormats.Bgra32)
                        {
                            SwapBlueRedChannels(pointer, tileSize);
                        }

                        // With an image 1000 pixels wide and 256-pixel tiles there are 4 columns,
                        // and the tile at x = 768 keeps 232 columns.
                        if (x + tileWidth > width)
                        {
                            int remainingWidth = width - x;
                            rect.Width = remainingWidth;
                        }
                        bitmap = NewWriteableBitmap(rect.Width, rect.Height, pixelFormat);

                        bitmap.Lock();
                        bitmap.WritePixels(rect, pointer, tileSize, tileStride);
                        bitmap.AddDirtyRect(rect);
                        bitmap.Unlock();
                        Progress = (row*columns + column + 1)/(double) (rows*columns);
                        yield return
                            new ImagePart(
                                new Rectangle(x, y, bitmap.PixelWidth, bitmap.PixelHeight), bitmap);
                    }
                }
            }
            finally
            {
                pinnedArray.Free();
            }
        }

        /// <summary>
        /// One piece of the image: Rect gives its place in full-image pixel coordinates, and Image
        /// holds its pixels, which may be a reused bitmap when ReuseSources is true.
        /// </summary>
        public class ImagePart
        {
            public ImagePart(Rectangle rect, BitmapSource image)
            {
                Rect = rect;
                Image = image;
            }

            public Rectangle Rect { get; private set; }

            public BitmapSource Image { get; private set; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Passes false, so the managed Tiff object is not touched during finalization.
        /// </summary>
        ~ImageFileHelper()
        {
            Dispose(false);
        }
        
        /// <summary>
        /// OpenImageFile also calls this to close the previous file. Clearing the field lets it run
        /// any number of times.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (tiff != null)
                {
                    tiff.Dispose();
                    tiff = null;
                }
            }
        }
    }
}
