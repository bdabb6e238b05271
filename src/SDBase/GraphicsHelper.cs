using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SDBase
{
    public static class GraphicsHelper
    {
        /// <summary>
        /// An icon holding the image (PNG inside an ICO file)
        /// </summary>
        public static Icon GetIconFromImage(Image image)
        {
            MemoryStream pngStream = new MemoryStream();
            image.Save(pngStream, ImageFormat.Png);
            MemoryStream icoStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(icoStream);
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write((byte)image.Width);
            writer.Write((byte)image.Height);
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write((int)pngStream.Length);
            writer.Write(22);
            writer.Write(pngStream.ToArray());
            icoStream.Position = 0;
            return new Icon(icoStream);
        }
    }
}
