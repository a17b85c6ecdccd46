// A plain stand-in for the document renderer (BRIRONIX.DocumentFactory.Render), which is not
// rebuilt here: the real one renders through Aspose or Ghostscript. This one takes the engines'
// names but does without them: a TIFF or other image gives its frames as pages, .txt and .html
// their text drawn on pages of the set page type, and .pdf is handed to Ghostscript (`gs`).
// Pages are written at the set resolution as G4 or MR TIFF. Any other type, or an input that
// fails, gives 0 pages and no file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using BRIRONIX.Img.Util;

namespace BRIRONIX.DocumentFactory
{
    public enum PageTypes
    {
        Letter,
        Legal,
        ISO_A4
    }

    public enum TIFEncodingModes
    {
        Tif_G4,
        Tif_MR
    }

    public enum OutputResolutions
    {
        Fax200dpi,
        Fax400dpi
    }

    public class Render
    {
        private static readonly string[] gsPapers = { "letter", "legal", "a4" };
        private static readonly string[] images = { ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

        public string PDFRenderEngine { get; set; } = "Aspose";
        public string DOCRenderEngine { get; set; } = "Aspose";
        public string XLSRenderEngine { get; set; } = "Aspose";
        public TIFEncodingModes TIFEncodingMode { get; set; }
        public OutputResolutions OutputResolution { get; set; }
        public PageTypes PageType { get; set; }

        /// <summary>
        /// Seconds that Ghostscript may take for one PDF.
        /// </summary>
        public int JobTimeout { get; set; }

        /// <summary>
        /// The page type of the rendered pages: the stand-in draws every page at PageType.
        /// </summary>
        public PageTypes DetectPageSize
        {
            get { return this.PageType; }
        }

        /// <summary>
        /// The real renderer starts its conversion server here; the stand-in has none.
        /// </summary>
        public void StartServerProcess()
        {
        }

        /// <summary>
        /// Renders input to the TIFF output and returns its page count.
        /// </summary>
        public int ConvertDoc(string input, string output)
        {
            return ConvertDocs(new string[] { input }, output);
        }

        /// <summary>
        /// Renders the inputs, in order, to one TIFF output and returns its page count.
        /// </summary>
        public int ConvertDocs(string[] inputs, string output)
        {
            List<BilevelPage> pages = new List<BilevelPage>();
            try
            {
                foreach (string input in inputs)
                {
                    pages.AddRange(Pages(input));
                }
            }
            catch (Exception)
            {
                return 0;
            }

            File.WriteAllBytes(output, BilevelPage.Write(pages, BilevelPage.Compressions[(int)this.TIFEncodingMode]));
            return pages.Count;
        }

        /// <summary>
        /// Joins the pages of the TIFF inputs, each at its own size and resolution, as one TIFF.
        /// </summary>
        public void MergeTiff(string[] inputs, string output)
        {
            List<BilevelPage> pages = new List<BilevelPage>();
            foreach (string input in inputs)
            {
                using (Image image = Load(input))
                {
                    foreach (Image frame in BilevelPage.Frames(image))
                    {
                        pages.Add(BilevelPage.FromFrame(frame));
                    }
                }
            }
            File.WriteAllBytes(output, BilevelPage.Write(pages, BilevelPage.Compressions[(int)this.TIFEncodingMode]));
        }

        private List<BilevelPage> Pages(string input)
        {
            string ext = Path.GetExtension(input).ToLowerInvariant();
            if (ext == ".txt")
            {
                return TextPages(File.ReadAllText(input));
            }
            if (ext == ".html" || ext == ".htm")
            {
                return TextPages(HtmlText(File.ReadAllText(input)));
            }
            if (ext == ".pdf")
            {
                return PdfPages(input);
            }
            if (Array.IndexOf(images, ext) < 0)
            {
                throw new NotSupportedException(ext);
            }
            return ImagePages(input);
        }

        private List<BilevelPage> ImagePages(string input)
        {
            List<BilevelPage> pages = new List<BilevelPage>();
            using (Image image = Load(input))
            {
                foreach (Image frame in BilevelPage.Frames(image))
                {
                    pages.Add(BilevelPage.FromFrame(frame, PageWidth, PageHeight, Dpi, Dpi));
                }
            }
            return pages;
        }

        private int Dpi
        {
            get { return BilevelPage.Dpis[(int)this.OutputResolution]; }
        }

        private int PageWidth
        {
            get { return (int)(BilevelPage.Papers[(int)this.PageType].Width * Dpi); }
        }

        private int PageHeight
        {
            get { return (int)(BilevelPage.Papers[(int)this.PageType].Height * Dpi); }
        }

        private static Image Load(string path)
        {
            return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
        }

        /// <summary>
        /// The text of an HTML page: no head, script or style; a line break for br and the end of a
        /// block; entities decoded.
        /// </summary>
        private static string HtmlText(string html)
        {
            string text = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"\s*(<br\b[^>]*>|</(p|div|tr|li|h\d|table)\s*>)\s*", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty)).Trim();
        }

        /// <summary>
        /// The text drawn in 10 point monospace within one-inch margins, on as many pages as it
        /// takes.
        /// </summary>
        private List<BilevelPage> TextPages(string text)
        {
            List<BilevelPage> pages = new List<BilevelPage>();
            RectangleF area = new RectangleF(Dpi, Dpi, PageWidth - 2 * Dpi, PageHeight - 2 * Dpi);
            // In pixels: libgdiplus sizes points at 96 dpi, whatever the sheet's resolution.
            using (Font font = new Font(FontFamily.GenericMonospace, 10f * Dpi / 72f, GraphicsUnit.Pixel))
            using (StringFormat format = new StringFormat(StringFormatFlags.LineLimit))
            using (Bitmap sheet = new Bitmap(PageWidth, PageHeight))
            {
                sheet.SetResolution(Dpi, Dpi);
                int fitted;
                do
                {
                    using (Graphics g = Graphics.FromImage(sheet))
                    {
                        int lines;
                        g.Clear(Color.White);
                        g.MeasureString(text, font, area.Size, format, out fitted, out lines);
                        g.DrawString(text.Substring(0, fitted), font, Brushes.Black, area, format);
                        text = text.Substring(fitted);
                    }
                    pages.Add(BilevelPage.FromFrame(sheet, PageWidth, PageHeight, Dpi, Dpi));
                }
                while (fitted > 0 && text.Length > 0);
            }
            return pages;
        }

        /// <summary>
        /// The PDF's pages as Ghostscript renders them to G4 at the set resolution and paper size.
        /// gs is handed the path with the separators of this system: Mono (MONO_IOMAP) takes
        /// backslashes as separators only in its own file calls.
        /// </summary>
        private List<BilevelPage> PdfPages(string input)
        {
            string tiff = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tif");
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("gs", string.Format(
                    "-q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=tiffg4 -dAdjustWidth=0 -r{0} -sPAPERSIZE={1} -dFIXEDMEDIA -dPDFFitPage -sOutputFile=\"{2}\" \"{3}\"",
                    Dpi, gsPapers[(int)this.PageType], tiff, input.Replace('\\', Path.DirectorySeparatorChar)));
                start.UseShellExecute = false;
                using (Process gs = Process.Start(start))
                {
                    if (!gs.WaitForExit(this.JobTimeout * 1000))
                    {
                        gs.Kill();
                        throw new TimeoutException(input);
                    }
                    if (gs.ExitCode != 0)
                    {
                        throw new InvalidOperationException("gs exit code " + gs.ExitCode);
                    }
                }
                return ImagePages(tiff);
            }
            finally
            {
                File.Delete(tiff);
            }
        }
    }
}
