/*
 * Calls the render agent's library classes directly to pin down the rules it relies on: decrypting
 * and parsing storage strings, joining TIFF pages and removing blank or chosen pages, and filling
 * cover-page tokens in PDF and DOCX bytes. It also checks how GetInputList, reached by reflection
 * on an uninitialized RenderAgent, reads each document's property strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using BRIRONIX.BL.UT.Parser;
using BRIRONIX.Entity.Job;
using BRIRONIX.Img.Util;
using BRIRONIX.Secure;
using global::RenderAgent;
using Xunit;

namespace Tests.RenderAgent
{
    public class RenderRulesTests
    {
        [Fact]
        public void StorageStringsDecryptWithTheirIDAndSetFilePathKeepsTheFolder()
        {
            // Fields split by '||': the file path, 1 for an encrypted storage, then login name,
            // domain and password, as the asserts below read them.
            string storage = "/srv/out/job.xml||1||fax||CORP||pw";
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                // The key is the SHA-256 of the ID, 32 bytes, and the IV goes before the cipher
                // ahead of Base64, the layout FXCDecrypt is expected to read.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes("42"));
                byte[] plain = Encoding.UTF8.GetBytes(storage);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                string encrypted = Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                Assert.Equal(storage, InfoSecure.FXCDecrypt(encrypted, "42"));
                // Decrypted with another ID, the result holds no '||', so it can't parse as a
                // storage string.
                Assert.DoesNotContain("||", InfoSecure.FXCDecrypt(encrypted, "43"));
            }
            // A string not in that Base64 layout decrypts to empty.
            Assert.Equal(string.Empty, InfoSecure.FXCDecrypt(storage, "42"));

            ExtPathParser parser = new ExtPathParser(storage);
            Assert.True(parser.IsValid && parser.IsEncrypted);
            Assert.Equal(new[] { "fax", "CORP", "pw" }, new[] { parser.LoginName, parser.LoginDomain, parser.LoginPwd });
            // Keeps the folder /srv/out and replaces only the name and extension.
            parser.SetFilePath("17_cp", "html");
            Assert.Equal(Path.Combine("/srv/out", "17_cp.html"), parser.FilePath);
            Assert.False(new ExtPathParser("||0").IsValid);
        }

        [Fact]
        public void JoinRemovePageAndSkipBlankKeepTheRightPages()
        {
            string tiff = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tif");
            using (Bitmap text = Page(true))
            using (Bitmap blank = Page(false))
            {
                // Legal paper at 200 dpi is 8.5 × 14 inches × 200 = 1700 × 2800 pixels, so the 850
                // × 1100 pages at 100 dpi are scaled to that size.
                TiffMgr join = new TiffMgr { OutputType = RenderOutputType.G4, PaperSize = RenderPaperSize.PaperTypeLegal, Resolution = RenderResolution.Fax200dpi };
                join.JoinTiff(new Image[] { text, blank, text }, tiff, true);
            }
            using (Image joined = Image.FromFile(tiff))
            {
                Assert.Equal(new Size(1700, 2800), joined.Size);
                Assert.Equal(3, joined.GetFrameCount(FrameDimension.Page));
            }

            // The blank middle page is dropped and 2 is the count kept; removing page 0 from those
            // leaves 1.
            Assert.Equal(2, TiffSkip.RemoveBlankPages(tiff, tiff));
            using (ImgSelection selection = new ImgSelection(tiff))
            using (MemoryStream left = (MemoryStream)selection.RemovePage(new List<int> { 0 }, EncoderValue.CompressionRle))
            {
                Assert.Equal(1, ImgConvert.GetFrameCount(left.ToArray()));
            }
            File.Delete(tiff);
        }

        [Fact]
        public void CoverPageTokensAreReplacedInPdfTextAndDocxXml()
        {
            List<KeyValuePair<string, string>> tokens = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("<<PC>>", "3") };
            bool success = false;
            byte[] pdf = Encoding.ASCII.GetBytes("BT (Pages: <<PC>>) Tj ET");
            // The one-character '3' is padded with five spaces to the six characters of <<PC>>, so
            // the PDF's byte length and offsets don't change.
            Assert.Equal("BT (Pages: 3     ) Tj ET", Encoding.ASCII.GetString(new Helper().PDFCoverPage(pdf, tokens, ref success)));
            Assert.True(success);

            MemoryStream docx = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(docx, ZipArchiveMode.Create, true))
            using (StreamWriter part = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            {
                // Inside the DOCX part the token is XML-escaped, and the replacement still finds
                // it.
                part.Write("<w:t>Pages: &lt;&lt;PC&gt;&gt;</w:t>");
            }
            success = false;
            byte[] replaced = new Helper().DOCXCoverPage(docx.ToArray(), tokens, ref success);
            using (ZipArchive zip = new ZipArchive(new MemoryStream(replaced)))
            using (StreamReader part = new StreamReader(zip.GetEntry("word/document.xml").Open()))
            {
                Assert.Equal("<w:t>Pages: 3</w:t>", part.ReadToEnd());
            }
            Assert.True(success);
        }

        [Fact]
        public void DocumentPropertiesMarkTheMergedCoverPageAndTheFirstPageToRemove()
        {
            // Made without running the constructor, since only GetInputList is needed; that method
            // is private, so it is invoked through reflection.
            object agent = FormatterServices.GetUninitializedObject(typeof(global::RenderAgent.RenderAgent));
            MethodInfo getInputList = agent.GetType().GetMethod("GetInputList", BindingFlags.NonPublic | BindingFlags.Instance);
            List<RenderDoc> docs = new List<RenderDoc>
            {
                new RenderDoc { Path = "/srv/docs/", Properties = "cp||html||1" },
                new RenderDoc { Path = "/srv/docs/report.pdf", AdditionalProperties = "1" },
                new RenderDoc { Path = "/srv/docs/terms.pdf", Properties = "tc||txt||0", AdditionalProperties = "0" },
            };
            List<RenderInputFile> files = (List<RenderInputFile>)getInputList.Invoke(agent, new object[] { docs, 5L });

            Assert.Equal(new[] { "/srv/docs/", "/srv/docs/report.pdf", "/srv/docs/terms.pdf" }, files.Select(f => f.InputPath));
            // 'cp||html||1' merges as _cp with extension html and its third field 1 marks a
            // page-count token; 'tc||txt||0' merges without one, and AdditionalProperties 1 marks
            // removing the first page.
            Assert.Equal(new[] { true, false, true }, files.Select(f => f.IsMerge));
            Assert.Equal(new[] { "_cp|html", "|", "_tc|txt" }, files.Select(f => f.MergeFileName + "|" + f.MergeFileExt));
            Assert.Equal(new[] { true, false, false }, files.Select(f => f.HasPCToken));
            Assert.Equal(new[] { false, true, false }, files.Select(f => f.Remove1stPage));
            docs[0].Properties = "cp||html";
            // With two fields instead of three the parse fails, and reflection wraps the thrown
            // exception in TargetInvocationException.
            Assert.Throws<TargetInvocationException>(() => getInputList.Invoke(agent, new object[] { docs, 5L }));
        }

        /// <summary>
        /// Unmarked pages stay all white, the kind RemoveBlankPages drops.
        /// </summary>
        private static Bitmap Page(bool marked)
        {
            Bitmap page = new Bitmap(850, 1100);
            page.SetResolution(100, 100);
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                if (marked)
                {
                    g.FillRectangle(Brushes.Black, 100, 100, 400, 50);
                }
            }
            return page;
        }
    }
}
