/*
 * Checks that ScreenShotHelper saves one PNG per screen into a folder. Each file is named by
 * trimming the pattern and filling {0} with the screen index, and the first file must have the
 * first screen's size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RENDARIO.Applications.Common.Utils;
using Xunit;

namespace Rendario.Common.Utils.Tests
{
    /// <summary>Needs an X display: the README runs the tests under xvfb-run.</summary>
    public class ScreenShotHelperTests
    {
        [Fact]
        public void SavesOneFileAScreenNamedFromThePattern()
        {
            // A GUID-named temporary folder per run; the finally block deletes it with its files
            // even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                var files = ScreenShotHelper.SaveAndTakeAllScreensScreenShot(folder, " shot {0}.png ");

                Screen[] screens = Screen.AllScreens;
                // The spaces around " shot {0}.png " are expected to be trimmed, and the file
                // order follows Screen.AllScreens.
                Assert.Equal(Enumerable.Range(0, screens.Length).Select(i => Path.Combine(folder, "shot " + i + ".png")), files);
                // Disposing the image releases the file before the folder is deleted.
                using (var image = Image.FromFile(files[0]))
                {
                    Assert.Equal(screens[0].Bounds.Size, image.Size);
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, image.RawFormat);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
