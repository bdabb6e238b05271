/*
 * Turns an image into an Icon by copying it into a new Bitmap and wrapping that bitmap's icon
 * handle.
 */
using System.Drawing;

namespace SDBase
{
    public static class GraphicsHelper
    {
        public static Icon GetIconFromImage(Image image)
        {
            return Icon.FromHandle(new Bitmap(image).GetHicon());
        }
    }
}
