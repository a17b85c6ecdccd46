using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests.GatewayAgent
{
    /// <summary>
    /// The SolbeRex job: SolbeRex hands each text file in its inbox to FXSolbeRex, which reads the
    /// ^[...^] codes that lead it and sends the rest of the text as the document through SendFax;
    /// and the Overlay job, which reads the same codes to draw the text on a template.
    /// </summary>
    public class SolbeRexTests : IClassFixture<Dispatcher>
    {
        private static readonly string work = ProgramDomain.BaseDirectory + "work/SolbeRex/";
        private readonly Dispatcher dispatcher;

        public SolbeRexTests(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        private static NameValueCollection Configs()
        {
            NameValueCollection configs = Settings.For("SolbeRex", "*.txt");
            configs["isInputFileBinary"] = "0";
            configs["binaryDataStartIndex"] = "";
            configs["preserveCodesInOutput"] = "0";
            return configs;
        }

        /// <summary>
        /// Starts SolbeRex on configs, drops text in its inbox and gives the path of the note that it
        /// leaves.
        /// </summary>
        private static string Send(NameValueCollection configs, string text)
        {
            return Gateway.Send("SolbeRex", configs, "letter.txt", text);
        }

        /// <summary>
        /// The text of the message's document, without the byte order mark that Mono's default
        /// encoding writes.
        /// </summary>
        private string Body(string note)
        {
            string file = Directory.GetFiles(dispatcher.Data + "messages/" + Gateway.Note(note).Split(':').Last().Trim(), "1-*").Single();
            return Encoding.UTF8.GetString(File.ReadAllBytes(file)).TrimStart('\uFEFF');
        }

        [Fact]
        public void SendsTheTextAfterTheCodesToBothRecipients()
        {
            string note = Send(Configs(), "^[Oalice^]^[D5551234^]^[NAnn^]^[Dben@example.com^]^[NBen^]^[SSales^]^[MQuarterly report^]" +
                "^[CCall me^]^[BACC-1^]^[K42^]\nDear customer,\nthe report follows.\n");

            Assert.StartsWith("Message create success: ", Gateway.Note(note));
            string message = dispatcher.Message(Gateway.Note(note));
            Assert.Contains("userId: 5", message);
            Assert.Contains("senderName: Sales", message);
            Assert.Contains("subject: Quarterly report", message);
            Assert.Contains("notes: Call me", message);
            Assert.Contains("billingCode: ACC-1", message);
            Assert.Contains("tracking 1: Track Key 1 = 42", message);
            Assert.Contains("recipient 1: Ann |  | 5551234 | raw=False | email=False", message);
            Assert.Contains("recipient 2: Ben |  | ben@example.com | raw=False | email=True", message);
            Assert.Equal("Dear customer,\r\nthe report follows.\r\n", Body(note));
            Assert.StartsWith(work + "complete/" + DateTime.Now.ToString("yyyyMMdd") + "/", note);
        }

        [Fact]
        public void ABinaryFileWithoutTheMarkerIsSentFromTheEndOfItsCodes()
        {
            NameValueCollection configs = Configs();
            configs["isInputFileBinary"] = "1";
            configs["binaryDataStartIndex"] = "%%BODY";

            string note = Send(configs, "^[Oalice^]^[D5551234^]\nHello\n");

            Assert.StartsWith("Message create success: ", Gateway.Note(note));
            Assert.Equal("Hello\n", Body(note));
        }

        /// <summary>
        /// Overlay cuts the text from the binaryDataStartIndex marker through the binaryDataEndIndex
        /// one that follows it, then draws the rest: under Mono it stops there, as the README says.
        /// </summary>
        [Fact]
        public void OverlayCutsTheCodesFromTheStartMarkerThroughTheLineEnd()
        {
            NameValueCollection configs = Settings.For("Overlay", "*.txt");
            configs["isInputFileBinary"] = "0";
            configs["binaryDataStartIndex"] = "^[";
            configs["preserveCodesInOutput"] = "0";
            configs["binaryDataEndIndex"] = "HEX 0A";
            configs["binaryDataPageBreak"] = "HEX 0C";
            configs["overlayFontFamily"] = "DejaVu Sans Mono";
            configs["overlayFontSize"] = "10";
            configs["overlayHMargin"] = "60";
            configs["overlayVMargin"] = "120";
            configs["templateDirectory"] = "work\\Overlay\\templates";

            string note = Gateway.Run("Overlay", configs, overlay =>
            {
                using (Bitmap form = new Bitmap(850, 1100))
                {
                    form.Save(overlay + "templates/form.tif", ImageFormat.Tiff);
                }
                File.WriteAllText(overlay + "inbox/letter.txt", "Fax for Ann ^[Oalice^]^[D5551234^]^[Xform.tif^]\nSee you.\n");
            });

            Assert.StartsWith("The requested feature is not implemented", Gateway.Note(note));
        }

        [Theory]
        [InlineData("^[Oalice^]", "0", "complete", "userId: 5")]
        [InlineData("", "1", "complete", "userId: 7")]
        [InlineData("^[Omallory^]", "1", "complete", "userId: 7")]
        [InlineData("", "0", "unauthorized", null)]
        [InlineData("^[Omallory^]", "0", "unauthorized", null)]
        public void AnUnknownOrMissingUserIsSentAsTheDefaultUserOnlyWhenAnonymousUsersAreAllowed(string user, string allowAnonymous, string folder, string sentAs)
        {
            NameValueCollection configs = Configs();
            configs["allowAnonymousUsers"] = allowAnonymous;
            configs["defaultUsername"] = "bob";

            string note = Send(configs, user + "^[D5551234^]\nHello\n");

            Assert.StartsWith(work + folder + "/", note);
            if (sentAs != null)
            {
                Assert.Contains(sentAs, dispatcher.Message(Gateway.Note(note)));
            }
        }

        [Fact]
        public void TheUserNamePrefixIsRemovedBeforeAuthentication()
        {
            NameValueCollection configs = Configs();
            configs["userNamePrefix"] = "GW_";

            string note = Send(configs, "^[OGW_alice^]^[D5551234^]\nHello\n");

            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }

        [Fact]
        public void CodesMayBeWrittenBetweenEscapes()
        {
            string note = Send(Configs(), "\x1B[Oalice\x1B]\x1B[D5551234\x1B]\nHello\n");

            Assert.Contains("recipient 1:  |  | 5551234 |", dispatcher.Message(Gateway.Note(note)));
            Assert.Equal("Hello\r\n", Body(note));
        }

        [Theory]
        [InlineData("Hello\n", "No embedded codes found.")]
        [InlineData("^[Oalice^]\nHello\n", "No fax address found.")]
        public void TextWithoutCodesOrAddressesIsSentToException(string text, string outcome)
        {
            string note = Send(Configs(), text);

            Assert.StartsWith(work + "exception/", note);
            Assert.Equal(outcome, Gateway.Note(note));
        }

        /// <summary>
        /// Neither a file that is deleted while the watcher waits for it nor an older file of the
        /// same name in temp is taken for the text dropped after it.
        /// </summary>
        [Fact]
        public void OnlyTheTextDroppedIsSent()
        {
            string note = Gateway.Run("SolbeRex", Configs(), work =>
            {
                Gateway.LeaveInTemp(work, "letter.txt", "^[Obob^]^[D5551234^]\nHello\n");
                Gateway.DropAndDelete(work, "gone.txt");
                Gateway.Drop(work, "letter.txt", "^[Oalice^]^[D5551234^]\nHello\n");
            });

            Assert.Contains("userId: 5", dispatcher.Message(Gateway.Note(note)));
        }
    }
}
