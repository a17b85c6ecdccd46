using System.Collections.Generic;
using System.Drawing;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace BRIRONIX.Img.Util
{
    public static class TiffSkip
    {
        /// <summary>
        /// Writes the pages of input that are not blank to output as G4, each at its own size and
        /// resolution, and returns how many are left; output may be input. A page is blank when
        /// fewer than one pixel in 10,000 is black. When no page is left, output is deleted.
        /// </summary>
        public static int RemoveBlankPages(string input, string output)
        {
            List<BilevelPage> kept = new List<BilevelPage>();
            using (Image image = Image.FromStream(new MemoryStream(File.ReadAllBytes(input))))
            {
                foreach (Image frame in BilevelPage.Frames(image))
                {
                    BilevelPage page = BilevelPage.FromFrame(frame);
                    if (page.BlackCount() * 10000L >= (long)page.Width * page.Height)
                    {
                        kept.Add(page);
                    }
                }
            }

            if (kept.Count > 0)
            {
                File.WriteAllBytes(output, BilevelPage.Write(kept, Compression.CCITTFAX4));
            }
            else
            {
                File.Delete(output);
            }
            return kept.Count;
        }
    }
}
