using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace RenderAgent
{
    /// <summary>
    /// Puts values in place of tokens in a cover page document.
    /// </summary>
    public class Helper
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(Helper));

        /// <summary>
        /// The PDF with each token replaced where it stands as plain text (an uncompressed content
        /// stream). A shorter value is padded with spaces to the token's length, so that stream
        /// lengths and cross-reference offsets stay right. Null when the bytes can't be read.
        /// </summary>
        public byte[] PDFCoverPage(byte[] bytes, List<KeyValuePair<string, string>> tokens, ref bool success)
        {
            success = false;
            try
            {
                // Latin-1 maps each byte to one char and back, so binary parts come through unchanged.
                Encoding latin1 = Encoding.GetEncoding(28591);
                string pdf = latin1.GetString(bytes);
                foreach (KeyValuePair<string, string> token in tokens)
                {
                    pdf = pdf.Replace(token.Key, token.Value.PadRight(token.Key.Length));
                }
                success = true;
                return latin1.GetBytes(pdf);
            }
            catch (Exception ex)
            {
                log.Error("[PDFCoverPage]", ex);
                return null;
            }
        }

        /// <summary>
        /// The DOCX with each token replaced in its XML parts (body, headers, footers), where
        /// Word keeps the token's text in one run. Null when the bytes are no zip archive.
        /// </summary>
        public byte[] DOCXCoverPage(byte[] bytes, List<KeyValuePair<string, string>> tokens, ref bool success)
        {
            success = false;
            try
            {
                MemoryStream output = new MemoryStream();
                using (ZipArchive source = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                using (ZipArchive target = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    foreach (ZipArchiveEntry entry in source.Entries)
                    {
                        using (Stream from = entry.Open())
                        using (Stream to = target.CreateEntry(entry.FullName).Open())
                        {
                            if (!entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            {
                                from.CopyTo(to);
                                continue;
                            }

                            string xml = new StreamReader(from).ReadToEnd();
                            foreach (KeyValuePair<string, string> token in tokens)
                            {
                                xml = xml.Replace(SecurityElement.Escape(token.Key), SecurityElement.Escape(token.Value));
                            }
                            byte[] part = new UTF8Encoding(false).GetBytes(xml);
                            to.Write(part, 0, part.Length);
                        }
                    }
                }
                success = true;
                return output.ToArray();
            }
            catch (Exception ex)
            {
                log.Error("[DOCXCoverPage]", ex);
                return null;
            }
        }
    }
}
