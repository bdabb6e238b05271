/*
 * Loads an embedded PNG strip and cuts it into square images of 16 or 32 pixels. Each property
 * read builds a new ImageList from the resource, so a caller gets a fresh list every time it reads
 * one.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SDImages
{
    /// <summary>
    /// The add-in's images, cut from the embedded image strips (placeholder art)
    /// </summary>
    public static class ImageLoader
    {
        public static ImageList GetImageList16
        {
            get { return LoadStrip("ImageStrip16.png", 16); }
        }

        public static ImageList GetImageList32
        {
            get { return LoadStrip("ImageStrip32.png", 32); }
        }

        public static object GetImageFromList(ImageList imageList, int iIndex)
        {
            // There is no range check here; an index past the strip's images throws.
            return imageList.Images[iIndex];
        }

        private static ImageList LoadStrip(string sResourceName, int iSize)
        {
            ImageList imageList = new ImageList { ImageSize = new Size(iSize, iSize), ColorDepth = ColorDepth.Depth32Bit };
            using (var stream = typeof(ImageLoader).Assembly.GetManifestResourceStream(sResourceName))
            {
                // AddStrip splits the strip by the ImageSize width, so the strip's width must be a
                // multiple of it and its height must equal it.
                imageList.Images.AddStrip(Image.FromStream(stream));
            }
            return imageList;
        }
    }
}
