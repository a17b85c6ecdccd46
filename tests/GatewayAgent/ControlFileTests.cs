/*
 * Each test starts FileGateway on the ControlFile settings, drops a control file in its inbox, and
 * checks two things: where the note for that control file ends up (a dated complete or
 * unauthorized folder, or exception, under work) and what the shared Dispatcher fixture recorded
 * for the message named in the note. IClassFixture gives every test in the class the same
 * Dispatcher, so each test finds its own message through the text of its note rather than by its
 * position. The assertions rely on the fixture authenticating alice as 5 and bob as 7.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Xunit;

namespace Tests.GatewayAgent
{
    /// <summary>
    /// The control-file job: FileGateway hands each control file in its inbox to FXControlFile,
    /// which sends it with its attachments to the dispatcher.
    /// </summary>
    public class ControlFileTests : IClassFixture<Dispatcher>
    {
        /// <summary>
        /// Notes are checked with StartsWith against paths built from this string, so those paths
        /// must use forward slashes, as written here.
        /// </summary>
        private static readonly string work = ProgramDomain.BaseDirectory + "work/ControlFile/";
        private readonly Dispatcher dispatcher;

        public ControlFileTests(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// Starts FileGateway on configs, drops the attachments (each holding its own name) and
        /// then the control file in its inbox, and gives the path of the note that it leaves.
        /// </summary>
        private static string Send(NameValueCollection configs, string controlFile, params string[] attachments)
        {
            return Gateway.Send("FileGateway", configs, "job.ctl", controlFile, attachments);
        }

        /// <summary>
        /// Builds the dated folder from the local date as eight digits in year, month, day order,
        /// e.g. work/ControlFile/complete/ followed by those digits and a slash.
        /// </summary>
        private static string Today(string folder)
        {
            return work + folder + "/" + DateTime.Now.ToString("yyyyMMdd") + "/";
        }

        [Fact]
        public void SendsBothRecipientsAndBothAttachments()
        {
            NameValueCollection configs = Settings.For("ControlFile", "*.ctl");

            // Each repeated key adds one more entry in file order, so Ann and Ben become
            // recipients 1 and 2, and a.pdf and b.txt become documents 1 and 2.
            string note = Send(configs, "userName: alice\nsubject: Quarterly\nrecipientName: Ann\nrecipientAddress: 5551234\n" +
                "recipientName: Ben\nrecipientAddress: ben@example.com\nfilename: a.pdf\nfilename: b.txt\n", "a.pdf", "b.txt");

            Assert.StartsWith("Message create success: ", Gateway.Note(note));
            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("userId: 5", message);
            Assert.Contains("subject: Quarterly", message);
            // The two spaces between the bars are the empty company; of the two recipients, only
            // Ben's address is expected to carry the email flag.
            Assert.Contains("recipient 1: Ann |  | 5551234 | raw=False | email=False", message);
            Assert.Contains("recipient 2: Ben |  | ben@example.com | raw=False | email=True", message);
            // Each attachment holds its own name as its content, so reading "a.pdf" back from
            // 1-a.pdf shows that the right upload went to the right document slot.
            Assert.Equal("a.pdf", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "1-a.pdf")));
            Assert.Equal("b.txt", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "2-b.txt")));
            foreach (string file in new[] { "a.pdf", "b.txt" })
            {
                // After a send, each attachment must be in today's complete folder and no longer
                // in the inbox, which means it was moved, not copied.
                Assert.True(File.Exists(Today("complete") + file), file);
                Assert.False(File.Exists(work + "inbox/" + file), file);
            }
        }

        [Fact]
        public void APrinterRecipientShiftsNoEmailFlag()
        {
            string note = Send(Settings.For("ControlFile", "*.ctl"), "userName: alice\nrecipientAddress: [PRINTER]lab\n" +
                "recipientAddress: ben@example.com\nfilename: a.pdf\n", "a.pdf");

            string message = dispatcher.Message(Gateway.Note(note));
            // The printer recipient gets no email flag, and the flag stays on recipient 2 instead
            // of moving up to recipient 1.
            Assert.Contains("recipient 1:  |  | [PRINTER]lab | raw=False | email=False", message);
            Assert.Contains("recipient 2:  |  | ben@example.com | raw=False | email=True", message);
        }

        /// <summary>
        /// Traced through the rows: with allowAnonymousUsers 1, a missing user line or the unknown
        /// mallory is sent as bob (userId 7); with 0, both go to unauthorized and no message is
        /// checked; alice is found either way and is sent as 5.
        /// </summary>
        [Theory]
        [InlineData("userName: alice", "0", "complete", "userId: 5")]
        [InlineData("", "1", "complete", "userId: 7")]
        [InlineData("userName: mallory", "1", "complete", "userId: 7")]
        [InlineData("", "0", "unauthorized", null)]
        [InlineData("userName: mallory", "0", "unauthorized", null)]
        public void AnUnknownOrMissingUserIsSentAsTheDefaultUserOnlyWhenAnonymousUsersAreAllowed(string user, string allowAnonymous, string folder, string sentAs)
        {
            NameValueCollection configs = Settings.For("ControlFile", "*.ctl");
            configs["allowAnonymousUsers"] = allowAnonymous;
            configs["defaultUsername"] = "bob";

            string note = Send(configs, user + "\nrecipientAddress: 5551234\nfilename: a.pdf\n", "a.pdf");

            Assert.StartsWith(Today(folder), note);
            if (sentAs != null)
            {
                Assert.Contains(sentAs, dispatcher.Message(Gateway.Note(note)));
            }
        }

        [Fact]
        public void TheUserNamePrefixIsRemovedBeforeAuthentication()
        {
            NameValueCollection configs = Settings.For("ControlFile", "*.ctl");
            // With the prefix GW_ set, GW_alice must authenticate as alice, which userId 5
            // confirms.
            configs["userNamePrefix"] = "GW_";

            string note = Send(configs, "userName: GW_alice\nrecipientAddress: 5551234\nfilename: a.pdf\n", "a.pdf");

            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }

        [Theory]
        [InlineData("a.pdf", "complete", "Message create success")]
        [InlineData("a.txt", "exception", "File attachment not permitted.")]
        public void OnlyAttachmentsOfTheInputFileTypeAreSent(string attachment, string folder, string outcome)
        {
            NameValueCollection configs = Settings.For("ControlFile", "*.ctl");
            // Only PDF attachments pass: a.txt sends the control file to exception with the note
            // "File attachment not permitted." and no message.
            configs["inputFileType"] = "PDF";

            string note = Send(configs, "userName: alice\nrecipientAddress: 5551234\nfilename: " + attachment + "\n", attachment);

            Assert.StartsWith(work + folder, note);
            Assert.StartsWith(outcome, Gateway.Note(note));
        }

        [Fact]
        public void AMissingAttachmentSendsTheControlFileToException()
        {
            // No attachment is dropped, so missing.pdf cannot be found and the note names the path
            // it looked for.
            string note = Send(Settings.For("ControlFile", "*.ctl"), "userName: alice\nrecipientAddress: 5551234\nfilename: missing.pdf\n");

            Assert.StartsWith(work + "exception/", note);
            Assert.StartsWith("Invalid file. Does not exist: ", Gateway.Note(note));
        }

        [Fact]
        public void AnAttachmentGivenAsANetworkPathFollowsAFailedControlFileToException()
        {
            NameValueCollection configs = Settings.For("ControlFile", "*.ctl");
            string share = work + "share/";
            Directory.CreateDirectory(share);
            File.WriteAllText(share + "c.pdf", "c.pdf");
            // Under MONO_IOMAP the network path \\work\...\c.pdf is the file /work/.../c.pdf.
            string attachment = "\\" + (share + "c.pdf").Replace('/', '\\');

            // The first file exists but the second is missing, so the control file fails.
            string note = Send(configs, "userName: alice\nrecipientAddress: 5551234\nfilename: " + attachment + "\nfilename: missing.pdf\n");

            Assert.StartsWith(work + "exception/", note);
            // Even though the send failed, c.pdf is moved from the share into exception; the share
            // must no longer hold it.
            Assert.True(File.Exists(work + "exception/c.pdf"));
            Assert.False(File.Exists(share + "c.pdf"));
        }

        [Fact]
        public void ValuesThatContainColonsAreKeptWhole()
        {
            // Only the first colon on a line splits key from value, so "Re: order: 42" and "Sales:
            // North" come through whole.
            string note = Send(Settings.For("ControlFile", "*.ctl"), "userName: alice\nsubject: Re: order: 42\nsenderName: Sales: North\n" +
                "recipientName: Desk: 3\nrecipientAddress: 5551234\nfilename: a.pdf\n", "a.pdf");

            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("Re: order: 42", message);
            Assert.Contains("Sales: North", message);
            // The two spaces after "recipient 1:" show that the recorded name keeps the space that
            // followed the first colon.
            Assert.Contains("recipient 1:  Desk: 3 |", message);
        }

        /// <summary>
        /// Neither a file that is deleted while the watcher waits for it nor an older file of the
        /// same name in temp is taken for the control file dropped after it.
        /// </summary>
        [Fact]
        public void OnlyTheControlFileDroppedIsSent()
        {
            // Inside the lambda, work is the argument Gateway.Run passes in, not the static field.
            // Three things happen in order: an older job.ctl for bob is left in temp, gone.ctl is
            // dropped and then deleted, and alice's job.ctl is dropped last.
            string note = Gateway.Run("FileGateway", Settings.For("ControlFile", "*.ctl"), work =>
            {
                Gateway.LeaveInTemp(work, "job.ctl", "userName: bob\nrecipientAddress: 5551234\nfilename: a.pdf\n");
                Gateway.DropAndDelete(work, "gone.ctl");
                Gateway.Drop(work, "job.ctl", "userName: alice\nrecipientAddress: 5551234\nfilename: a.pdf\n", "a.pdf");
            });

            // userId 5 is alice; bob's stale file would have given 7.
            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }
    }
}
