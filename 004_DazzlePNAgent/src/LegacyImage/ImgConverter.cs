using System;
using System.Drawing;
using System.IO;

namespace Dazzle.PNAgent.LegacyImage
{
    public static class ImgConverter
    {
        /// <summary>
        /// The image of an older server's Icon element: the Base64 of an .ico file, or of a bitmap
        /// in another image format.
        /// </summary>
        public static Bitmap ConvertImage(string encodedImage)
        {
            byte[] bytes = Convert.FromBase64String(encodedImage);
            using (var stream = new MemoryStream(bytes))
            {
                if (bytes.Length > 4 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0)
                    using (var icon = new Icon(stream))
                        return icon.ToBitmap();
                using (var image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
        }
    }
}
