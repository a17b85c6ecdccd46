/*
 * Tests the SAP gateway. Configs writes the source files into a sapdrop folder outside the work
 * tree and sets the file types taken, the images folder and the ignored type. Each test writes a
 * .sap control file into the inbox, whose FILELIST lines name those files by absolute path with a
 * print mode. The test then checks the dispatcher's record through the message number in the note
 * that Gateway.Run returns.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Xunit;

namespace Tests.GatewayAgent
{
    /// <summary>
    /// The SAP job: the 15-second poll hands each file in the inbox to FXSAP, which moves each
    /// FILELIST file into the images folder under its print mode's extension and sends them
    /// through the dispatcher's ASMX service.
    /// </summary>
    public class SapTests : IClassFixture<Dispatcher>
    {
        /// <summary>
        /// This folder lies outside work/SAP, so the deletion in Settings.For never clears it;
        /// files persist between tests and are simply overwritten.
        /// </summary>
        private static readonly string drop = ProgramDomain.BaseDirectory + "sapdrop/";
        private readonly Dispatcher dispatcher;

        public SapTests(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        /// <summary>
        /// SAP's settings, after the files (each holding its own name) were dropped in sapdrop.
        /// </summary>
        private static NameValueCollection Configs(params string[] files)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(drop);
            foreach (string file in files)
            {
                File.WriteAllText(drop + file, file);
            }
            NameValueCollection configs = Settings.For("SAP", "*.sap");
            // The types taken are separated by pipes; PDF is listed here but also named in
            // ignoreFileType below.
            configs["inputFileType"] = "TXT|PCL|PDF";
            configs["inboxImagesDirectory"] = "work\\SAP\\images";
            configs["ignoreFileType"] = "PDF";
            return configs;
        }

        /// <summary>
        /// The ASCII entry becomes a.dat.TXT and the VOID entry becomes b.dat.PCL; the XLS and PDF
        /// entries yield no document, so there is no document 3.
        /// </summary>
        [Fact]
        public void SendsTheFileListInItsPrintModesAndSkipsTheTypesNotTaken()
        {
            string note = Gateway.Run("SAP", Configs("a.dat", "b.dat", "c.dat", "d.dat"), work => File.WriteAllText(work + "inbox/job.sap",
                "REQ-ID:4712\nUSERINFO:alice\nUSERKEY:Invoice December\nADDRESS:5551234\nADDRESS:ann@example.com\n" +
                "FILELIST:" + drop + "a.dat,ASCII,0\nFILELIST:" + drop + "b.dat,VOID,0\nFILELIST:" + drop + "c.dat,XLS,0\n" +
                "FILELIST:" + drop + "d.dat,PDF,0\n"));

            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("userId: 5", message);
            // Unlike the HPDS and Oracle jobs, the subject keeps its case.
            Assert.Contains("subject: Invoice December", message);
            Assert.Contains("tracking 1: Tracking Key = 4712", message);
            Assert.Contains("recipient 2:  |  | ann@example.com | raw=False | email=True", message);
            Assert.Contains("document 1: a.dat.TXT |", message);
            Assert.Contains("document 2: b.dat.PCL |", message);
            Assert.DoesNotContain("document 3", message);
            // The bytes "b.dat" show that the file was renamed with the new extension, not
            // rewritten.
            Assert.Equal("b.dat", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "2-b.dat.PCL")));
            Assert.True(File.Exists(Path.GetDirectoryName(note) + "/a.dat.TXT"));
        }

        /// <summary>
        /// Older job.sap copies for user 7 sit in temp; only the new file's user (id 5) may be
        /// sent.
        /// </summary>
        [Fact]
        public void AnOlderFileOfTheSameNameInTempIsNotSentInPlaceOfTheNew()
        {
            string note = Gateway.Run("SAP", Configs("e.dat"), work =>
            {
                Gateway.LeaveInTemp(work, "job.sap", "USERINFO:bob\nADDRESS:5551234\nFILELIST:" + drop + "e.dat,ASCII,0\n");
                // This file is written directly, not through Drop, so its write time is not set
                // back.
                File.WriteAllText(work + "inbox/job.sap", "USERINFO:alice\nADDRESS:5551234\nFILELIST:" + drop + "e.dat,ASCII,0\n");
            });

            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }
    }
}
