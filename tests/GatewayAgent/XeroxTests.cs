/*
 * Drives two gateway jobs end to end through Gateway.Run and reads what they sent from the shared
 * Dispatcher fixture. The XeroxFile tests build a scan folder with pages, a DOC.DAT page list and
 * an .xst, move it into the relay folder, and check that the replacements setting decides which
 * .xst lines become the user, recipient and subject. The XeroxXST tests write .tif scans and an
 * .xst made from the Xst template into the inbox. They check recipients and documents, the
 * unauthorized and exception outcomes, and that an older file of the same name left in temp is not
 * sent instead.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Xunit;

namespace Tests.GatewayAgent
{
    /// <summary>
    /// The XeroxFile job, whose relay folder turns each scan folder into a control file for its
    /// inbox, and the XeroxXST job, which sends each .xst in its inbox through SendFax.
    /// </summary>
    public class XeroxTests : IClassFixture<Dispatcher>
    {
        /// <summary>
        /// Template for XeroxXST: SendXst replaces {user}, the two DocumentObjectName entries match
        /// the scan1.tif and scan2.tif it writes, and the two MetaDataValue entries become
        /// recipients 1 and 2 in that order.
        /// </summary>
        private const string Xst = "[service xrx_svc_file]\n{\nfile_0{\nstring UserNetworkFilingLoginName = \"{user}\";\n}\n}\nend\n" +
            "[doc_object xrx_document]\n{\ndoc_0{\nstring DocumentObjectName = \"scan1\";\n}\ndoc_1{\nstring DocumentObjectName = \"scan2\";\n}\n}\nend\n" +
            "[description xrx_dscrpt_metadata]\n{\nentry_0{\nstring MetaDataValue = \"5551234\";\n}\nentry_1{\nstring MetaDataValue = \"555-9876\";\n}\n}\nend\n";

        /// <summary>
        /// IClassFixture gives one Dispatcher to the whole class, so every test here reads its
        /// message from the same instance.
        /// </summary>
        private readonly Dispatcher dispatcher;

        public XeroxTests(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// The replacements value is a '^'-separated list of 'field|line prefix' pairs; for example
        /// 'subject|string Subject' takes the quoted value of the Subject line as the subject, and
        /// defaultUsername applies when no userName pair is given.
        /// </summary>
        private static NameValueCollection XeroxFileConfigs(string replacements)
        {
            NameValueCollection configs = Settings.For("XeroxFile", "*.ctl");
            configs["defaultUsername"] = "bob";
            configs["relayDirectory"] = "work/XeroxFile/relay";
            configs["processDirectory"] = "work\\XeroxFile\\processing";
            configs["processedDirectory"] = "work\\XeroxFile\\processed";
            configs["replacements"] = replacements;
            return configs;
        }

        /// <summary>
        /// Builds scan1 outside the work tree and moves it into relay in one step, so the job never
        /// sees the folder with only some of its files.
        /// </summary>
        private static string Relay(string xst, string replacements)
        {
            return Gateway.Run("XeroxFile", XeroxFileConfigs(replacements), work =>
            {
                string scan = ProgramDomain.BaseDirectory + "scan1/";
                Directory.CreateDirectory(scan);
                File.WriteAllText(scan + "page1.pdf", "page1");
                File.WriteAllText(scan + "page2.pdf", "page2");
                File.WriteAllText(scan + "DOC.DAT", "page1.pdf\npage2.pdf\n");
                // The prepended line names DOC, whose DOC.DAT lists both pages, so each is
                // expected in the message with 5 bytes, the length of "page1".
                File.WriteAllText(scan + "job.xst", "string DocumentObjectName = \"DOC\";\n" + xst);
                Directory.Move(scan, work + "relay/scan1");
            });
        }

        [Fact]
        public void ARelayFolderIsSentWithTheValuesItsReplacementsName()
        {
            string note = Relay("string UserName = \"alice\";\nstring FaxNumber = \"5551234\";\nstring Subject = \"Relay test\";\n",
                "userName|string UserName^recipientAddress|string FaxNumber^subject|string Subject");

            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("userId: 5", message);
            Assert.Contains("subject: Relay test", message);
            Assert.Contains("recipient 1:  |  | 5551234 |", message);
            Assert.Contains("-page1.pdf | path= | merge=False | bytes=5", message);
            Assert.Contains("-page2.pdf | path= | merge=False | bytes=5", message);
            // Sending leaves exactly one folder in processed.
            Assert.Single(Directory.GetDirectories(ProgramDomain.BaseDirectory + "work/XeroxFile/processed"));
        }

        [Fact]
        public void ARelayFolderIsSentAsTheDefaultUserWhenTheReplacementsNameNoUser()
        {
            // Only recipientAddress is mapped, so the UserName line is ignored and defaultUsername
            // is used, expected as userId 7 rather than the 5 of the test above.
            string note = Relay("string UserName = \"alice\";\nstring FaxNumber = \"5551234\";\n", "recipientAddress|string FaxNumber");

            Assert.Contains("userId: 7", dispatcher.Message(Gateway.Note(note)));
        }

        [Fact]
        public void AnOlderControlFileOfTheSameNameInTempIsNotSentInPlaceOfTheNew()
        {
            string note = Gateway.Run("XeroxFile", XeroxFileConfigs("userName|string UserName"), work =>
            {
                // The older control file names the default user, the dropped one another user; the
                // expected userId 5 shows the new file's content was read.
                Gateway.LeaveInTemp(work, "job.ctl", "userName: bob\nrecipientAddress: 5551234\nfilename: a.pdf\n");
                Gateway.Drop(work, "job.ctl", "userName: alice\nrecipientAddress: 5551234\nfilename: a.pdf\n", "a.pdf");
            });

            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }

        /// <summary>
        /// Sends scan1.xst as user, after an older one of olderUser, if given, was left in temp,
        /// and, when next is given, then next as scan3.xst in the same process; gives the last
        /// one's note.
        /// </summary>
        private static string SendXst(string user, string next = null, string olderUser = null)
        {
            NameValueCollection configs = Settings.For("XeroxXST", "*.xst");
            // Makes the job pair each DocumentObjectName with a .tif of that name, stored by the
            // dispatcher as 1-scan1.tif and 2-scan2.tif.
            configs["inputFileType"] = "tif";
            string nextNote = null;
            string note = Gateway.Run("XeroxXST", configs, work =>
            {
                if (olderUser != null)
                {
                    Gateway.LeaveInTemp(work, "scan1.xst", Xst.Replace("{user}", olderUser));
                }
                File.WriteAllText(work + "inbox/scan1.tif", "scan1");
                File.WriteAllText(work + "inbox/scan2.tif", "scan2");
                File.WriteAllText(work + "inbox/scan1.xst", Xst.Replace("{user}", user));
                // Its watcher listens for attribute changes only.
                File.SetLastWriteTime(work + "inbox/scan1.xst", DateTime.Now);
                if (next != null)
                {
                    // Waits for scan1's result before writing scan3, so the running job handles
                    // both one after another and the test checks the second's note.
                    Wait.ForFile(work, "scan1.xst.xml");
                    File.WriteAllText(work + "inbox/scan3.xst", next);
                    File.SetLastWriteTime(work + "inbox/scan3.xst", DateTime.Now);
                    nextNote = Wait.ForFile(work, "scan3.xst.xml");
                }
            });
            return nextNote ?? note;
        }

        [Fact]
        public void AnXstIsSentToEachEntryWithEachDocument()
        {
            string note = SendXst("alice");

            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("userId: 5", message);
            Assert.Contains("tracking 1: Tracking Key 1 = scan1.xst", message);
            Assert.Contains("recipient 1:  |  | 5551234 |", message);
            Assert.Contains("recipient 2:  |  | 555-9876 |", message);
            Assert.Equal("scan1", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "1-scan1.tif")));
            Assert.Equal("scan2", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "2-scan2.tif")));
        }

        [Fact]
        public void AnXstWithoutDocumentsIsNotSentWithTheDocumentsOfTheOneBefore()
        {
            // Cuts the whole [doc_object] section, from its header up to [description], keeping
            // the user and both metadata entries.
            string withoutDocuments = Xst.Substring(0, Xst.IndexOf("[doc_object")) + Xst.Substring(Xst.IndexOf("[description"));

            string note = SendXst("alice", withoutDocuments.Replace("{user}", "alice"));

            // Separators are normalized so the folder check holds on Windows and Unix alike.
            Assert.Contains("/XeroxXST/exception/", note.Replace('\\', '/'));
            // The file ends in the exception folder with this note instead of being sent with
            // scan1's documents.
            Assert.Equal("No fax number found.", Gateway.Note(note));
        }

        [Fact]
        public void AnXstOfAnUnknownUserEndsInUnauthorized()
        {
            string note = SendXst("mallory");

            Assert.Contains("/XeroxXST/unauthorized/", note.Replace('\\', '/'));
            Assert.Equal("Invalid user name. User authorization failed.", Gateway.Note(note));
        }

        [Fact]
        public void AnOlderXstOfTheSameNameInTempIsNotSentInPlaceOfTheNew()
        {
            string note = SendXst("alice", olderUser: "bob");

            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }
    }
}
