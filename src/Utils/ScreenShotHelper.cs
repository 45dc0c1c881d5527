/*
 * Captures every attached screen into its own 32-bit ARGB bitmap and saves each one to saveFolder.
 * It returns the paths in the order Screen.AllScreens lists the screens. Each file name comes from
 * string.Format on the pattern with a counter starting at 0, and the pattern's extension picks the
 * image encoder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace RENDARIO.Applications.Common.Utils
{
    public static class ScreenShotHelper
    {
        /// <summary>
        /// Used when the caller passes null or empty; the {0} slot receives the screen counter.
        /// </summary>
        private const string defaultFilePattern = "screenshot ({0}).tif";

        /// <summary>
        /// The screenshot function takes one screenshot per screen and uses fileNamePattern in string.Format to compute the filename.
        /// It supports bmp, png, jpeg and tiff file name extensions.
        /// If no pattern is defined it will be default to <code>screenshot ({0}).tif</code>
        /// </summary>
        /// <param name="saveFolder">The folder to save into.</param>
        /// <param name="fileNamePattern">The file name pattern.</param>
        /// <returns>List&lt;System.String&gt;.</returns>
        public static List<string> SaveAndTakeAllScreensScreenShot(string saveFolder, string fileNamePattern = "")
        {
            List<string> result = new List<string>();

            if (string.IsNullOrEmpty(fileNamePattern))
            {
                fileNamePattern = defaultFilePattern;
            }

            // Incremented once per screen after formatting, so with the default pattern two
            // screens give "screenshot (0).tif" and "screenshot (1).tif".
            int formatParameter = 0;

            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle screenSize = screen.Bounds;

                using (Bitmap bitmap = new Bitmap(screenSize.Width, screen.Bounds.Height, PixelFormat.Format32bppArgb))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // Bounds are in virtual-screen coordinates, so X or Y can be negative for a
                    // monitor left of or above the primary one; the copied pixels land at the
                    // bitmap's origin.
                    graphics.CopyFromScreen(screen.Bounds.X, screen.Bounds.Y, 0, 0, screen.Bounds.Size, CopyPixelOperation.SourceCopy);

                    fileNamePattern = fileNamePattern.Trim();
                    string filename = Path.Combine(saveFolder, String.Format(fileNamePattern, formatParameter++)); 

                    if (fileNamePattern.Length > 0)
                    {
                        // The extension is taken from the pattern, not the formatted name, and
                        // lower-cased, so "shot{0}.PNG" saves as PNG.
                        switch (Path.GetExtension(fileNamePattern).ToLower())
                        {
                            case ".png":
                                bitmap.Save(filename, ImageFormat.Png);
                                break;
                            case ".tif":
                            case ".tiff":
                                bitmap.Save(filename, ImageFormat.Tiff);
                                break;
                            case ".bmp":
                                bitmap.Save(filename, ImageFormat.Bmp);
                                break;
                            case ".jpg":
                            case ".jpeg":
                                bitmap.Save(filename, ImageFormat.Jpeg);
                                break;
                            // Any other extension leaves the encoder choice to the Save overload
                            // that takes no format.
                            default:
                                bitmap.Save(filename);
                                break;
                        }
                    }
                    result.Add(filename);
                }
            }
            return result;
        }
    }
}
