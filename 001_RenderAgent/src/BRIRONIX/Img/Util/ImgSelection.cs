using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace BRIRONIX.Img.Util
{
    /// <summary>
    /// The pages of a TIFF file, read once when made.
    /// </summary>
    public class ImgSelection : IDisposable
    {
        private readonly Image image;

        public ImgSelection(string path)
        {
            this.image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
        }

        /// <summary>
        /// The TIFF without the pages at the given 0-based indexes, each page left at its own size
        /// and resolution and written in the given compression.
        /// </summary>
        public Stream RemovePage(List<int> pages, EncoderValue compression)
        {
            List<BilevelPage> kept = new List<BilevelPage>();
            int index = 0;
            foreach (Image frame in BilevelPage.Frames(this.image))
            {
                if (!pages.Contains(index++))
                {
                    kept.Add(BilevelPage.FromFrame(frame));
                }
            }
            return new MemoryStream(BilevelPage.Write(kept, TiffCompression(compression)));
        }

        public void Dispose()
        {
            this.image.Dispose();
        }

        private static Compression TiffCompression(EncoderValue compression)
        {
            switch (compression)
            {
                case EncoderValue.CompressionCCITT4:
                    return Compression.CCITTFAX4;
                case EncoderValue.CompressionCCITT3:
                    return Compression.CCITTFAX3;
                case EncoderValue.CompressionLZW:
                    return Compression.LZW;
                case EncoderValue.CompressionNone:
                    return Compression.NONE;
                default:
                    return Compression.CCITTRLE;
            }
        }
    }
}
