using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace BRIRONIX.Img.Util
{
    /// <summary>
    /// One fax page: its rows packed eight pixels a byte, 1 for black, as a bilevel TIFF holds them.
    /// libgdiplus reads TIFF but writes neither multi-page nor G4, so pages are written with LibTiff.
    /// </summary>
    internal class BilevelPage
    {
        /// <summary>
        /// Letter, Legal and A4 in inches, in the order of the paper size enums.
        /// </summary>
        public static readonly SizeF[] Papers = { new SizeF(8.5f, 11f), new SizeF(8.5f, 14f), new SizeF(8.27f, 11.69f) };

        /// <summary>
        /// In the order of the resolution enums.
        /// </summary>
        public static readonly int[] Dpis = { 200, 400 };

        /// <summary>
        /// G4 and MR (2D Group 3), in the order of the output type enums.
        /// </summary>
        public static readonly Compression[] Compressions = { Compression.CCITTFAX4, Compression.CCITTFAX3 };

        public int Width { get; private set; }
        public int Height { get; private set; }
        public float DpiX { get; private set; }
        public float DpiY { get; private set; }
        public byte[] Bits { get; private set; }
        private int Stride { get { return (Width + 7) / 8; } }

        /// <summary>
        /// Makes each frame of the image its active frame in turn.
        /// </summary>
        public static IEnumerable<Image> Frames(Image image)
        {
            FrameDimension dimension = new FrameDimension(image.FrameDimensionsList[0]);
            int count = image.GetFrameCount(dimension);
            for (int i = 0; i < count; i++)
            {
                image.SelectActiveFrame(dimension, i);
                yield return image;
            }
        }

        /// <summary>
        /// The image's active frame at its own size and resolution.
        /// </summary>
        public static BilevelPage FromFrame(Image frame)
        {
            return FromFrame(frame, frame.Width, frame.Height, frame.HorizontalResolution, frame.VerticalResolution);
        }

        /// <summary>
        /// The image's active frame scaled to fit a page of width by height pixels at dpiX by dpiY,
        /// from its top left corner; pixels darker than mid-grey become black.
        /// </summary>
        public static BilevelPage FromFrame(Image frame, int width, int height, float dpiX, float dpiY)
        {
            BilevelPage page = new BilevelPage { Width = width, Height = height, DpiX = dpiX, DpiY = dpiY };
            page.Bits = new byte[page.Stride * height];
            float frameWidth = frame.Width * dpiX / frame.HorizontalResolution;
            float frameHeight = frame.Height * dpiY / frame.VerticalResolution;
            float scale = System.Math.Min(width / frameWidth, height / frameHeight);

            using (Bitmap canvas = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.White);
                    g.DrawImage(frame, 0, 0, frameWidth * scale, frameHeight * scale);
                }

                BitmapData data = canvas.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] row = new int[width];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                    for (int x = 0; x < width; x++)
                    {
                        int c = row[x];
                        if (((c >> 16) & 0xFF) * 299 + ((c >> 8) & 0xFF) * 587 + (c & 0xFF) * 114 < 128000)
                        {
                            page.Bits[y * page.Stride + x / 8] |= (byte)(0x80 >> (x % 8));
                        }
                    }
                }
                canvas.UnlockBits(data);
            }

            return page;
        }

        public int BlackCount()
        {
            int count = 0;
            foreach (byte b in Bits)
            {
                for (int v = b; v != 0; v &= v - 1)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The pages as one TIFF, each page compressed as given.
        /// </summary>
        public static byte[] Write(IList<BilevelPage> pages, Compression compression)
        {
            MemoryStream stream = new MemoryStream();
            using (Tiff tiff = Tiff.ClientOpen("pages", "w", stream, new TiffStream()))
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    BilevelPage page = pages[i];
                    tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    tiff.SetField(TiffTag.IMAGEWIDTH, page.Width);
                    tiff.SetField(TiffTag.IMAGELENGTH, page.Height);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                    tiff.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
                    tiff.SetField(TiffTag.COMPRESSION, compression);
                    if (compression == Compression.CCITTFAX3)
                    {
                        tiff.SetField(TiffTag.GROUP3OPTIONS, Group3Opt.ENCODING2D);
                    }
                    tiff.SetField(TiffTag.XRESOLUTION, page.DpiX);
                    tiff.SetField(TiffTag.YRESOLUTION, page.DpiY);
                    tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, page.Height);
                    tiff.SetField(TiffTag.PAGENUMBER, i, pages.Count);
                    for (int y = 0; y < page.Height; y++)
                    {
                        tiff.WriteScanline(page.Bits, y * page.Stride, y, 0);
                    }
                    tiff.WriteDirectory();
                }
            }
            return stream.ToArray();
        }
    }
}
