using System.Collections.Generic;
using System.Drawing;
using System.IO;
using BRIRONIX.Entity.Job;

namespace BRIRONIX.Img.Util
{
    /// <summary>
    /// Joins images into a job's final TIFF.
    /// </summary>
    public class TiffMgr
    {
        public RenderOutputType OutputType { get; set; }
        public RenderPaperSize PaperSize { get; set; }
        public RenderResolution Resolution { get; set; }

        /// <summary>
        /// Writes all frames of all images, in order, as one TIFF in OutputType. With manipulate each
        /// frame is fitted to a page of PaperSize at Resolution; without, it keeps its own size and
        /// resolution.
        /// </summary>
        public void JoinTiff(Image[] images, string output, bool manipulate)
        {
            SizeF paper = BilevelPage.Papers[(int)this.PaperSize];
            int dpi = BilevelPage.Dpis[(int)this.Resolution];
            List<BilevelPage> pages = new List<BilevelPage>();
            foreach (Image image in images)
            {
                foreach (Image frame in BilevelPage.Frames(image))
                {
                    pages.Add(manipulate ? BilevelPage.FromFrame(frame, (int)(paper.Width * dpi), (int)(paper.Height * dpi), dpi, dpi) : BilevelPage.FromFrame(frame));
                }
            }
            File.WriteAllBytes(output, BilevelPage.Write(pages, BilevelPage.Compressions[(int)this.OutputType]));
        }
    }
}
