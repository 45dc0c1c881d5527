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
    public partial class ImageFileHelper
    {
        public static BitmapSource RemoveAlphaAndConvertFormat(BitmapSource image, PixelFormat format)
        {
            // Drawing onto an opaque Bgr32 layer drops the alpha channel before any format
            // conversion.
            WriteableBitmap bottomLayer =
                new WriteableBitmap(
                    image.PixelWidth,
                    image.PixelHeight, image.DpiX, image.DpiY, PixelFormats.Bgr32, null);
            // PasteBitmap requires equal formats, so the source is brought to Bgr32 first, which
            // drops its alpha.
            ImageUtilities.PasteBitmap(bottomLayer, new FormatConvertedBitmap(image, PixelFormats.Bgr32, null, 0.0), new System.Drawing.Point(0, 0));
            if (format != PixelFormats.Bgr32)
            {
                return new FormatConvertedBitmap(bottomLayer, format, null, 0.0);
            }
            else
            {
                return bottomLayer;
            }    
        }
    }
}
