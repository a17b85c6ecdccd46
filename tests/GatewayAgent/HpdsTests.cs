/*
 * Tests the HPDS gateway from start to finish. Each test writes a header of ##KEY value lines,
 * plus image files, into the inbox through Gateway.Send and gets back the path of the XML note the
 * job leaves. The last colon-separated part of the note's text is the message number, which leads
 * to the record and documents the dispatcher stored.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Xunit;

namespace Tests.GatewayAgent
{
    /// <summary>
    /// The HPDS job: the 5-second sweep hands each header file in the inbox to FXHpds, which
    /// uploads its images and sends it through the dispatcher's WCF service.
    /// </summary>
    public class HpdsTests : IClassFixture<Dispatcher>
    {
        /// <summary>
        /// This is the shared class fixture; it knows two users, with ids 5 and 7.
        /// </summary>
        private readonly Dispatcher dispatcher;

        public HpdsTests(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        private static string Send(string header, params string[] images)
        {
            // These are the common settings, with the mask *.hpds; Settings.For also wipes
            // work/HPDS, so every send starts from empty folders.
            NameValueCollection configs = Settings.For("HPDS", "*.hpds");
            configs["inputFileType"] = "tif";
            return Gateway.Send("HPDS", configs, "job.hpds", header, images);
        }

        [Fact]
        public void SendsTheHeadersRecipientsAndUploadedImages()
        {
            string note = Send("##USERNAME alice\n##DIAL 5551234\n##DIAL ann@example.com\n##FILENAME scan1.tif\n" +
                "##FILENAME scan2.tif\n##DESCRIPTION Quarterly report\n##REQ-ID 4711\n", "SCAN1.TIF", "SCAN2.TIF");

            // Gateway.Note pulls out the ErrorInfo text, and Message reads
            // messages/<number>/message.txt.
            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("userId: 5", message);
            Assert.Contains("subject: QUARTERLY REPORT", message);
            Assert.Contains("tracking 1: Tracking Key = 4711", message);
            // Each ##DIAL line becomes a recipient in order, and only the address with an @ is
            // flagged email=True.
            Assert.Contains("recipient 1:  |  | 5551234 | raw=False | email=False", message);
            Assert.Contains("recipient 2:  |  | ANN@EXAMPLE.COM | raw=False | email=True", message);
            // Documents are stored under a 1-based index prefix, and each holds its own name
            // because Drop writes every attachment that way.
            Assert.Equal("SCAN1.TIF", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "1-SCAN1.TIF")));
            Assert.Equal("SCAN2.TIF", Encoding.ASCII.GetString(dispatcher.Document(Gateway.Note(note), "2-SCAN2.TIF")));
            // The image is moved into the same folder as the note.
            Assert.True(File.Exists(Path.GetDirectoryName(note) + "/SCAN1.TIF"));
        }

        /// <summary>
        /// A guest header is sent as the user its ##SCANNERNAME names (id 5), while an unknown user
        /// is filed as unauthorized and no message is read.
        /// </summary>
        [Theory]
        [InlineData("##USERNAME guest\n##SCANNERNAME alice\n", "complete", "userId: 5")]
        [InlineData("##USERNAME mallory\n", "unauthorized", null)]
        public void AGuestIsSentAsItsScannerAndAnUnknownUserNotAtAll(string user, string folder, string sentAs)
        {
            string note = Send(user + "##DIAL 5551234\n##FILENAME scan1.tif\n", "SCAN1.TIF");

            // Backslashes are turned into slashes so the folder check holds with either separator.
            Assert.Contains("/HPDS/" + folder + "/", note.Replace('\\', '/'));
            if (sentAs != null)
            {
                Assert.Contains(sentAs, dispatcher.Message(Gateway.Note(note)));
            }
        }
    }
}
