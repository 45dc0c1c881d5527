// Stand-in for the maker's image pyramid (Rendario.Applications.Common.Pyramid), which the library's
// caller hands in: it only declares the drawing call that ImagePyramidExtensions makes.
using System.Drawing;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common.Pyramid
{
    public abstract class ImagePyramid
    {
        public abstract void DrawImage(BitmapSource image, Rectangle destRect);
    }
}
