using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// This object assist in loading images from files. It allow to load the subsequent parts
    /// of the image, possibly removing alpha and converting pixel format.
    /// </summary>
    public class ImageFileHelper : IDisposable
    {
        public class ImagePart
        {
            public BitmapSource Image;
            public Rectangle Rect;

            public ImagePart(BitmapSource image, Rectangle rect)
            {
                Image = image;
                Rect = rect;
            }
        }

        private bool disposed;

        private int totalWidth;
        public int Width
        {
            get
            {
                if (disposed) throw new ObjectDisposedException("Object has already been disposed");
                return totalWidth;
            }
        }
        private int totalHeight;
        public int Height
        {
            get
            {
                if (disposed) throw new ObjectDisposedException("Object has already been disposed");
                return totalHeight;
            }
        }
        private PixelFormat totalFormat;
        public PixelFormat PixelFormat
        {
            get
            {
                if (disposed) throw new ObjectDisposedException("Object has already been disposed");
                return totalFormat;
            }
        }


        private Stream stream;
        private BitmapDecoder decoder;
        private int partCount;
        private int pixelWidth;
        private int pixelHeight;


        public ImageFileHelper(string filename)
        {
            stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            partCount = decoder.Frames.Count;
            pixelWidth = decoder.Frames[0].PixelWidth;
            pixelHeight = decoder.Frames[0].PixelHeight;
            totalFormat = decoder.Frames[0].Format;
            // Bgr32 is reported as Bgra32 because every part is converted to this format by
            // RemoveAlphaAndConvertFormat.
            if (totalFormat == System.Windows.Media.PixelFormats.Bgr32)
            {
                totalFormat = System.Windows.Media.PixelFormats.Bgra32;
            }
            // Frames are laid side by side, so the total width is one frame width times the frame
            // count, and all frames are taken to share the first frame's size.
            totalWidth = pixelWidth * partCount;
            totalHeight = pixelHeight;
        }

        /// <summary>
        /// Enumerates the image parts.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ImagePart> GetImageParts()
        {
            if (disposed) throw new ObjectDisposedException("Object has already been disposed");
            // Frames are decoded lazily, one per iteration, so the helper must not be disposed
            // while enumerating.
            for (int partIndex=0; partIndex<partCount; ++partIndex)
            {
                BitmapFrame bitmapFrame = decoder.Frames[partIndex];
                BitmapSource bottomLayer = RemoveAlphaAndConvertFormat(bitmapFrame, this.totalFormat);
                Rendario.Applications.Common.Utils.ImageFileHelper.ImagePart part = new ImageFileHelper.ImagePart(
                    bottomLayer, new Rectangle(pixelWidth * partIndex, 0, pixelWidth, pixelHeight));
                yield return part;
            }
        }

        public static BitmapSource RemoveAlphaAndConvertFormat(BitmapSource image, PixelFormat format)
        {
            // Drawing onto an opaque Bgr32 layer drops the alpha channel before any format
            // conversion.
            WriteableBitmap bottomLayer =
                new WriteableBitmap(
                    image.PixelWidth,
                    image.PixelHeight, image.DpiX, image.DpiY, PixelFormats.Bgr32, null);
            // PasteBitmap requires equal formats, so the source must already be Bgr32 or it
            // throws.
            Rendario.Applications.Common.Utils.ImageUtilities.PasteBitmap(bottomLayer, image, new System.Drawing.Point(0, 0));
            if (format != PixelFormats.Bgr32)
            {
                return new FormatConvertedBitmap(bottomLayer, format, null, 0.0);
            }
            else
            {
                return bottomLayer;
            }    
        }
 

        #region IDisposable Members

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                // Only the stream is released; the decoder cannot be used after this.
                stream.Dispose();
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
