using System.Drawing;

namespace Melvenor.ScanApp.Ex.Image
{
    /// <summary>
    /// Cuts a rectangle out of an image.
    /// </summary>
    public class ImageCutHelper
    {
        private readonly Rectangle range;

        public ImageCutHelper(int x, int y, int width, int height)
        {
            range = new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// A new bitmap of the rectangle, clipped to the image.
        /// </summary>
        public Bitmap ImageCut(Bitmap bitmap)
        {
            var rect = Rectangle.Intersect(range, new Rectangle(Point.Empty, bitmap.Size));
            return bitmap.Clone(rect, bitmap.PixelFormat);
        }
    }
}
