using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace LibraryImageConveter
{
    /// <summary>Writes .ico files (32-bit bitmap entries) made from an image file.</summary>
    public static class ImageConverter
    {
        private static readonly int[] DefaultSizes = { 16, 32, 48, 64 };

        public static void CreateIconFile(string sourcePath, string icoPath, int[] sizes, bool overwrite)
        {
            if (!File.Exists(sourcePath)) throw new FileNotFoundException("Source image not found.", sourcePath);
            if (File.Exists(icoPath) && !overwrite) throw new IOException("The icon file exists: " + icoPath);
            sizes = sizes == null || sizes.Length == 0 ? DefaultSizes : sizes;

            var entries = new byte[sizes.Length][];
            // All entries are built before the icon file is created, so a source that fails to
            // load leaves no file behind.
            using (var src = Image.FromFile(sourcePath))
                for (int i = 0; i < sizes.Length; i++) entries[i] = BitmapEntry(src, sizes[i]);

            using (var w = new BinaryWriter(File.Create(icoPath)))
            {
                // Reserved 0, type 1 for an icon, then the entry count.
                w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
                // The first image starts after the 6-byte header and one 16-byte entry per size,
                // so 4 sizes give offset 70.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    // An ICO directory stores 256 as 0 in its one-byte width and height fields.
                    byte dim = (byte)(sizes[i] >= 256 ? 0 : sizes[i]);
                    w.Write(dim); w.Write(dim); w.Write((byte)0); w.Write((byte)0);
                    w.Write((short)1); w.Write((short)32); w.Write(entries[i].Length); w.Write(offset);
                    offset += entries[i].Length;
                }
                foreach (var e in entries) w.Write(e);
            }
        }

        /// <summary>BITMAPINFOHEADER, bottom-up BGRA rows, then an empty AND mask.</summary>
        private static byte[] BitmapEntry(Image src, int size)
        {
            using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.Clear(Color.Transparent);
                    g.DrawImage(src, 0, 0, size, size);
                }
                var data = bmp.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var pixels = new byte[size * size * 4];
                for (int y = 0; y < size; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, pixels, (size - 1 - y) * size * 4, size * 4);
                bmp.UnlockBits(data);

                // Mask rows hold one bit per pixel padded to 32 bits, so size 48 gives 8 bytes per
                // row.
                int maskRow = ((size + 31) / 32) * 4;
                using (var ms = new MemoryStream())
                using (var w = new BinaryWriter(ms))
                {
                    // The height is doubled because an icon's BITMAPINFOHEADER describes the color
                    // image and the AND mask stacked together.
                    w.Write(40); w.Write(size); w.Write(size * 2); w.Write((short)1); w.Write((short)32);
                    // Image size counts pixels plus mask. For example, size 16 gives 1024 + 4 * 16
                    // = 1088.
                    w.Write(0); w.Write(pixels.Length + maskRow * size); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                    w.Write(pixels);
                    w.Write(new byte[maskRow * size]);
                    return ms.ToArray();
                }
            }
        }
    }
}
