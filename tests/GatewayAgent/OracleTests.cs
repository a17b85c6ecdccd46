/*
 * Tests the Oracle gateway. Each test writes a report of {{KEY value}} tokens and attachment files
 * into the inbox; Drop sets the report's write time back a minute to raise the attribute change
 * this watcher waits for. The returned note path shows where the job filed the report: complete,
 * unauthorized or exception, under a yyyyMMdd folder for the current day. The message number in
 * the note leads to the dispatcher's record and documents. The tests cover field casing, recipient
 * pairing, the fallback to a default user, attachment rules, cover pages, and older or vanished
 * files.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Xunit;

namespace Tests.GatewayAgent
{
    /// <summary>
    /// The Oracle job: Oracle hands each report file in its inbox, once its attributes change, to
    /// FXOracle, which sends its upper-cased {{KEY value}} tokens and the attachments they name to
    /// the dispatcher.
    /// </summary>
    public class OracleTests : IClassFixture<Dispatcher>
    {
        /// <summary>
        /// This matches the baseDirectory that Settings.For("Oracle") sets, written with slashes
        /// the way Gateway.Run builds it.
        /// </summary>
        private static readonly string work = ProgramDomain.BaseDirectory + "work/Oracle/";
        private readonly Dispatcher dispatcher;

        public OracleTests(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Starts Oracle on configs, drops the attachments (each holding its own name) and then the
        /// report in its inbox, touches the report, and gives the path of the note that it leaves.
        /// </summary>
        private static string Send(NameValueCollection configs, string report, params string[] attachments)
        {
            // Each attachment is written holding its own name before the report, so it is already
            // in the inbox when the report is handled.
            return Gateway.Send("Oracle", configs, "report.txt", report, attachments);
        }

        [Fact]
        public void SendsBothRecipientsAndBothAttachments()
        {
            // Each {{COMPANY}} follows a {{FAX}} and pairs with it, so recipient 1 gets ACME and
            // recipient 2 gets BETA; the values come back upper-cased.
            string note = Send(Settings.For("Oracle", "*.txt"), "{{BEGIN}}\n{{USERID alice}}\n{{SUBJECT Quarterly report}}\n" +
                "{{FAX 5551234}}\n{{COMPANY Acme}}\n{{FAX 5555678}}\n{{COMPANY Beta}}\n{{OWNER Sales}}\n{{COMMENT Call me}}\n" +
                "{{TRACKING inv-42}}\n{{ATTACH a.pdf}}\n{{ATTACH b.pdf}}\n{{END}}\n", "A.PDF", "B.PDF");

            // A successful send leaves a note whose text begins with this prefix and ends with the
            // message number.
            Assert.StartsWith("Message create success: ", Gateway.Note(note));
            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("userId: 5", message);
            Assert.Contains("senderName: SALES", message);
            Assert.Contains("subject: QUARTERLY REPORT", message);
            Assert.Contains("notes: CALL ME", message);
            Assert.Contains("tracking 1: Tracking Key = INV-42", message);
            Assert.Contains("recipient 1:  | ACME | 5551234 | raw=False | email=False", message);
            Assert.Contains("recipient 2:  | BETA | 5555678 | raw=False | email=False", message);
            Assert.Equal("A.PDF", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "1-A.PDF")));
            Assert.Equal("B.PDF", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "2-B.PDF")));
            // The complete folder is dated with today's date, and the attachments move there
            // beside the note.
            string complete = work + "complete/" + DateTime.Now.ToString("yyyyMMdd") + "/";
            Assert.StartsWith(complete, note);
            Assert.True(File.Exists(complete + "A.PDF") && File.Exists(complete + "B.PDF"));
        }

        /// <summary>
        /// A known user is always sent as itself (id 5). A missing or unknown user is sent as
        /// defaultUsername (id 7) when allowAnonymousUsers is 1, and otherwise the report goes to
        /// unauthorized.
        /// </summary>
        [Theory]
        [InlineData("{{USERID alice}}", "0", "complete", "userId: 5")]
        [InlineData("", "1", "complete", "userId: 7")]
        [InlineData("{{USERID mallory}}", "1", "complete", "userId: 7")]
        [InlineData("", "0", "unauthorized", null)]
        [InlineData("{{USERID mallory}}", "0", "unauthorized", null)]
        public void AnUnknownOrMissingUserIsSentAsTheDefaultUserOnlyWhenAnonymousUsersAreAllowed(string user, string allowAnonymous, string folder, string sentAs)
        {
            NameValueCollection configs = Settings.For("Oracle", "*.txt");
            configs["allowAnonymousUsers"] = allowAnonymous;
            configs["defaultUsername"] = "bob";

            string note = Send(configs, user + "\n{{FAX 5551234}}\n{{ATTACH a.pdf}}\n", "A.PDF");

            Assert.StartsWith(work + folder + "/" + DateTime.Now.ToString("yyyyMMdd") + "/", note);
            // The attachment moves with the report even when the report is filed as unauthorized.
            Assert.True(File.Exists(Path.GetDirectoryName(note) + "/A.PDF"));
            if (sentAs != null)
            {
                Assert.Contains(sentAs, dispatcher.Message(Gateway.Note(note)));
            }
        }

        /// <summary>
        /// Rows: a PDF that matches inputFileType is sent; a .doc under a PDF-only setting is
        /// refused; a relative path climbing out of the inbox is refused even with no type set; a
        /// missing file is reported as not existing.
        /// </summary>
        [Theory]
        [InlineData("A.PDF", "a.pdf", "PDF", "complete", "Message create success: ")]
        [InlineData("A.DOC", "a.doc", "PDF", "exception", "File attachment not permitted.")]
        [InlineData("A.PDF", "../a.pdf", "", "exception", "File attachment not permitted.")]
        [InlineData("A.PDF", "missing.pdf", "", "exception", "Invalid file. Does not exist: ")]
        public void OnlyAttachmentsInTheInboxOfTheInputFileTypeAreSent(string file, string attach, string inputFileType, string folder, string outcome)
        {
            NameValueCollection configs = Settings.For("Oracle", "*.txt");
            configs["inputFileType"] = inputFileType;

            string note = Send(configs, "{{USERID alice}}\n{{FAX 5551234}}\n{{ATTACH " + attach + "}}\n", file);

            // Only the folder prefix is checked here, not the dated subfolder.
            Assert.StartsWith(work + folder, note);
            Assert.StartsWith(outcome, Gateway.Note(note));
        }

        /// <summary>
        /// The share holds a file of the same name but different content, so the document bytes
        /// show which copy was sent.
        /// </summary>
        [Fact]
        public void AnAttachmentGivenAsANetworkPathOutsideTheInboxIsTakenFromTheInbox()
        {
            // The path is upper-cased, so the share is an upper-case folder of the root; under
            // MONO_IOMAP the network path \\GWSHARE...\A.PDF is the file /GWSHARE.../A.PDF.
            string share = "/GWSHARE" + Guid.NewGuid().ToString("N").ToUpper() + "/";
            Directory.CreateDirectory(share);
            try
            {
                // The content "share" differs from the inbox copy's "A.PDF", which is what the
                // assertion below tells apart.
                File.WriteAllText(share + "A.PDF", "share");

                string note = Send(Settings.For("Oracle", "*.txt"), "{{USERID alice}}\n{{FAX 5551234}}\n{{ATTACH \\" +
                    (share + "A.PDF").Replace('/', '\\') + "}}\n", "A.PDF");

                Assert.Equal("A.PDF", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "1-A.PDF")));
            }
            finally
            {
                // The share is at the filesystem root, so it is removed even when the assertion
                // fails.
                Directory.Delete(share, true);
            }
        }

        [Fact]
        public void ACoverPageIsSentFirstAndMerged()
        {
            string note = Send(Settings.For("Oracle", "*.txt"), "{{USERID alice}}\n{{FAX 5551234}}\n{{ATTACH a.pdf}}\n{{COVERPAGE memo}}\n", "A.PDF");

            string message = dispatcher.Message(Gateway.Note(note));
            // The cover page comes first with merge=True and no bytes; the attachment's 5 bytes
            // are the length of "A.PDF" written into it.
            Assert.Contains("document 1: MEMO | path= | merge=True | bytes=0", message);
            Assert.Contains("document 2: A.PDF | path= | merge=False | bytes=5", message);
        }

        /// <summary>
        /// Neither a file that is deleted while the watcher waits for it nor an older file of the
        /// same name in temp is taken for the report dropped after it.
        /// </summary>
        [Fact]
        public void OnlyTheReportDroppedIsSent()
        {
            // The order matters: older temp copies for user 7 go first, then a file held open and
            // deleted, then the real report. The id 5 proves that only the dropped report was
            // sent.
            string note = Gateway.Run("Oracle", Settings.For("Oracle", "*.txt"), work =>
            {
                Gateway.LeaveInTemp(work, "report.txt", "{{USERID bob}}\n{{FAX 5551234}}\n{{ATTACH a.pdf}}\n");
                Gateway.DropAndDelete(work, "gone.txt");
                Gateway.Drop(work, "report.txt", "{{USERID alice}}\n{{FAX 5551234}}\n{{ATTACH a.pdf}}\n", "A.PDF");
            });

            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }
    }
}
