/*
 * Checks raw icon data and turns it into a Bitmap, or packs several sizes into one .ico stream.
 * Pixels decodes the Base64 and rejects wrong sizes, and both GenBitmap and SaveMultipleIcons use
 * it. IconFromRawBytes carries finished .ico bytes together with a file name made from the app
 * name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Dazzle.Model;

namespace Dazzle.PNAgent.Icons
{
    /// <summary>
    /// Turns the server's raw icon data into bitmaps and .ico files. Raw data is the Base64 of the
    /// pixels as 32-bit BGRA, top row first.
    /// </summary>
    public static class IconWriter
    {
        public class IconInfo
        {
            /// <summary>
            /// The only format the server sends icons in is raw.
            /// </summary>
            public IconInfo(string encoding, int size, int bpp, string format)
            {
                Encoding = encoding;
                Size = size;
                Bpp = bpp;
            }

            public string Encoding { get; private set; }
            public int Size { get; private set; }
            public int Bpp { get; private set; }
        }

        static byte[] Pixels(string encoding, int size, int bpp)
        {
            byte[] pixels = Convert.FromBase64String(encoding);
            // Example: a 48-pixel icon needs 48*48*4 = 9216 bytes. Any other length, or a bpp
            // other than 32, throws InvalidDataException; input that is not valid Base64 throws
            // FormatException.
            if (bpp != 32 || pixels.Length != size * size * 4)
                throw new InvalidDataException($"Raw icon data is not {size}x{size} at 32 bits per pixel");
            return pixels;
        }

        public static Bitmap GenBitmap(string encoding, int size, int bpp)
        {
            byte[] pixels = Pixels(encoding, size, bpp);
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // The copy goes row by row because the bitmap's Stride can be wider than size*4, while
            // the source rows are tightly packed.
            for (int row = 0; row < size; row++)
                Marshal.Copy(pixels, row * size * 4, data.Scan0 + row * data.Stride, size * 4);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// Writes one .ico file holding every icon: the directory, then each image as a bitmap
        /// header, its pixels bottom row first and an empty transparency mask.
        /// </summary>
        public static void SaveMultipleIcons(Stream output, IList<IconInfo> icons)
        {
            var images = new List<byte[]>();
            foreach (IconInfo icon in icons)
            {
                byte[] pixels = Pixels(icon.Encoding, icon.Size, icon.Bpp);
                // Each mask row is padded to 32 bits: size 16 gives (16+31)/32*4 = 4 bytes, and
                // size 48 gives 8.
                int maskRow = (icon.Size + 31) / 32 * 4;
                using (var image = new MemoryStream())
                using (var writer = new BinaryWriter(image))
                {
                    // This is a 40-byte bitmap info header. The height is doubled because an icon
                    // image counts its pixel rows and its mask rows together.
                    writer.Write(40);
                    writer.Write(icon.Size);
                    writer.Write(icon.Size * 2);
                    writer.Write((short)1);
                    writer.Write((short)32);
                    writer.Write(0);
                    // The image size: for 48 pixels this is 9216 + 8*48 = 9600 bytes.
                    writer.Write(pixels.Length + maskRow * icon.Size);
                    // The last four header fields, resolution and palette counts, stay zero.
                    writer.Write(new byte[16]);
                    for (int row = icon.Size - 1; row >= 0; row--)
                        writer.Write(pixels, row * icon.Size * 4, icon.Size * 4);
                    // An all-zero mask leaves transparency to the alpha channel.
                    writer.Write(new byte[maskRow * icon.Size]);
                    writer.Flush();
                    images.Add(image.ToArray());
                }
            }

            // The writer is never disposed, so the caller's stream stays open.
            var ico = new BinaryWriter(output);
            // The icon directory header: reserved 0, type 1 for icons, then the image count.
            ico.Write((short)0);
            ico.Write((short)1);
            ico.Write((short)icons.Count);
            // The first image starts after the 6-byte header and one 16-byte entry per image; with
            // two icons it starts at 38.
            int offset = 6 + 16 * icons.Count;
            for (int i = 0; i < icons.Count; i++)
            {
                // In the .ico format, a width or height byte of 0 means 256.
                ico.Write((byte)(icons[i].Size >= 256 ? 0 : icons[i].Size));
                ico.Write((byte)(icons[i].Size >= 256 ? 0 : icons[i].Size));
                ico.Write((byte)0);
                ico.Write((byte)0);
                ico.Write((short)1);
                ico.Write((short)32);
                ico.Write(images[i].Length);
                ico.Write(offset);
                offset += images[i].Length;
            }
            foreach (byte[] image in images)
                ico.Write(image);
            ico.Flush();
        }
    }

    /// <summary>
    /// An .ico file given as its bytes, written under the app's name.
    /// </summary>
    public class IconFromRawBytes : IIcon
    {
        readonly byte[] iconFileBytes;

        public IconFromRawBytes(byte[] iconFileBytes, string name)
        {
            this.iconFileBytes = iconFileBytes;
            // Characters not allowed in file names split the name, and the pieces are joined with
            // underscores, so "A:B" becomes "A_B.ico". A null name gives "icon.ico".
            Filename = string.Join("_", (name ?? "icon").Split(Path.GetInvalidFileNameChars())) + ".ico";
        }

        public string Filename { get; private set; }

        public void WriteToFile(string directory)
        {
            File.WriteAllBytes(Path.Combine(directory, Filename), iconFileBytes);
        }
    }
}
