/*
 * Sends the text of a gateway input file as a fax, driven by control codes embedded in that file.
 * GWOverlay stores the configuration and endpoint, then BeginOverlay reads the file and finds the
 * code block by regex. ProcessEmCodes splits that block into single codes, and StripCodes maps
 * them onto sender, recipient and scheduling values. StripCodes then cuts the body into pages with
 * BreakContentPages, builds a blank multi-page TIFF with PrepareTemplate, draws each page's text
 * onto it with Overlay, authenticates the sender with ValidateControlFileUser and submits the
 * result through the static SendFax object. Configuration, endpoint, fax object and WCF channel
 * all live in static fields, so GWOverlay must run first and concurrent calls share that state. On
 * failure, the input file or generated TIFF goes to the exception directory and HandleException
 * writes an XML error record beside it.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Authentication;
using log4net;

using WelsaRix.SDK;
using GatewayAgent.FXDIS;
using System.Net.Security;
using System.Runtime.InteropServices;

namespace GatewayAgent.Processors
{
    /// <summary>
    /// Static class: every member shares one configuration, one fax object and one connection for
    /// the whole process.
    /// </summary>
    public static class FXOverlay
    {
        #region Variable Declaraiton

        private static ILog log = LogManager.GetLogger(typeof(FXOverlay));

        private static EndpointAddress endPoint;
        /// <summary>
        /// Replaced by the caller's object on each GWOverlay call; this default instance is read
        /// only if another method runs before GWOverlay.
        /// </summary>
        private static fConfig _configuration = new fConfig();
        /// <summary>
        /// Rebuilt inside OpenWCFConnection for plain-HTTP endpoints, so these initial settings are
        /// only a starting value.
        /// </summary>
        private static WSHttpBinding binding = new WSHttpBinding(SecurityMode.None, true);

        /// <summary>
        /// theClient and theFactory are created and replaced only under the wcfObj lock in
        /// OpenWCFConnection; CloseWCFConnection sets both back to null.
        /// </summary>
        private static wfDispatcherChannel theClient;
        private static ChannelFactory<wfDispatcherChannel> theFactory;
        private static object wcfObj = new object();

        /// <summary>
        /// Recreated at the start of each StripCodes call, so tracking properties, recipients and
        /// documents from one file never carry into the next.
        /// </summary>
        private static SendFax fax;
        /// <summary>
        /// Service proxy that ValidateControlFileUser calls to turn a sender name into a numeric
        /// result.
        /// </summary>
        private static wfDispatcherASMX disp = new wfDispatcherASMX();

        #endregion

        #region  Public Methods

        /// <summary>
        /// Handles one input file. Any exception from parsing, overlay, authentication or sending
        /// ends up in this catch. The file is moved to the exception directory and an XML error
        /// file is written next to it.
        /// </summary>
        public static void GWOverlay(string olFilePath, fConfig config)
        {
            // The certificate callback is process-wide, so it applies to every HTTPS connection
            // this process opens, not just the fax server endpoint.
            System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                new System.Net.Security.RemoteCertificateValidationCallback(ValidateRemoteCertificate);

            try
            {
                _configuration = config;               
                // A malformed FXServer URI makes the EndpointAddress constructor throw, which
                // sends the file to the exception directory before any parsing starts.
                endPoint = new EndpointAddress(_configuration.FXServer);                
                
                BeginOverlay(olFilePath); //start processing
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // The destination is ExceptionDirectory joined to the file name with no separator
                // added, so the configured directory must end with a path separator.
                // HandleException then names the XML file after the returned path.
                string destFile = Gateways.Overlay.MoveFile(olFilePath, _configuration.ExceptionDirectory + Path.GetFileName(olFilePath));
                HandleException(ex, destFile); //create error log for admin
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the whole file and collects its code block. It tries the caret form first; only
        /// when that finds nothing does it gather every escape-character block. It then passes the
        /// codes and the full text to StripCodes, or treats the file as an exception when there are
        /// no codes.
        /// </summary>
        private static void BeginOverlay(string path)
        {
            bool isEM = false;
            string strCodes = string.Empty;
            Encoding fileEncoding;
            string fileContent = string.Empty;
            string fileExt = string.Empty;

            // Greedy match from the first "^[" to the last "^]" on one line, because "." does not
            // cross a newline. For example, "^[D555^] hi ^[Mx^]" yields the whole span, text in
            // between included, and ProcessEmCodes later splits it.
            string strPattern = @"\^\[.*\^]";
            // Same greedy shape, but the brackets are preceded by the ESC character (0x1B) instead
            // of a caret.
            string strPattern2 = @"\x1B\[.+\x1B\]"; //Fix for the % EM codes transmitted improperly.

            log.Info("Start parsing em files. " + path);
            try
            {
                // StreamReader picks the encoding from a byte-order mark if there is one and
                // defaults to UTF-8. CurrentEncoding is read after ReadToEnd so that it reflects
                // that detection.
                using (StreamReader streamReader = new StreamReader(path))
                {
                    fileContent = streamReader.ReadToEnd();
                    fileEncoding = streamReader.CurrentEncoding;
                    log.Debug("Current file encoding: " + fileEncoding.ToString());

                    Regex regEx = new Regex(strPattern, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

                    // Only the first caret-form match is kept, so caret-form codes on a later line
                    // do not contribute when an earlier line already matched.
                    if (regEx.IsMatch(fileContent))
                        strCodes = regEx.Match(fileContent).Value;
                    else
                    {
                        regEx = new Regex(strPattern2, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

                        // Each line holding an ESC block gives one match, and they are joined with
                        // no separator. ProcessEmCodes can still split them because each block
                        // keeps its own bracket delimiters.
                        foreach (Match m in regEx.Matches(fileContent))
                        {
                            strCodes += m.Value;
                        }
                    }

                    if (!String.IsNullOrEmpty(strCodes))
                    {
                        log.Debug("Contain embedded codes");
                        isEM = true;

                        if (!String.IsNullOrEmpty(_configuration.BinaryDataStartIndex))
                        {
                            //Get binary data start position
                            int startPos = fileContent.IndexOf(_configuration.BinaryDataStartIndex);
                        }
                    }
                    else
                    {
                        log.Debug("No embedded codes found.");
                        isEM = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The prefixed message reaches GWOverlay's catch, which logs it again and writes
                // it into the XML error record.
                log.Error("ParseEmcodesErr 31: " + ex.Message);
                throw new Exception("ParseEmcodesErr 31: " + ex.Message, ex.InnerException);
            }

            // This runs outside the try above, so exceptions from StripCodes reach GWOverlay
            // without the parse-error prefix.
            if (isEM)
            {
                string result = StripCodes(ProcessEmCodes(strCodes, string.Empty), string.Empty, fileContent);

                long value = 0;
                // The input file moves to the dated complete folder only when the send result
                // parses as a whole number; otherwise this method returns and leaves it where it
                // was.
                if (long.TryParse(result, out value))
                {
                    // The dated folder exists by now because StripCodes creates it before it
                    // returns normally.
                    string outFile = Gateways.Overlay.MoveFile(path, _configuration.CompleteDirectory + "\\" + DateTime.Now.ToString("yyyyMMdd") + "\\" + Path.GetFileName(path));
                }
            }
            else
            {
                log.Warn("Unable to detect embedded codes.");
                // As in GWOverlay, ExceptionDirectory must end with a separator because the file
                // name is appended directly.
                string destFile = Gateways.Overlay.MoveFile(path, _configuration.ExceptionDirectory + Path.GetFileName(path));
                HandleException(new Exception("No embedded codes found."), destFile);
            }
        }

        /// <summary>
        /// Builds the final fax image: for page i it reads frame i of the prepared template, draws
        /// pages[i] on it, reduces it to one bit per pixel and appends it to a CCITT4 multi-frame
        /// TIFF in the temporary directory. The template must have at least pages.Length frames,
        /// which PrepareTemplate provides. Returns the path of the new TIFF.
        /// </summary>
        private static string Overlay(string templatePath, string[] pages)
        {
            Bitmap resultImage = null;
            Bitmap finalImage = null;
            //build content pages
            Bitmap[] contentPages = new Bitmap[pages.Length];
            // A GUID string is 36 characters; Remove(0, 20) keeps its last 16, which have the form
            // "xxx-xxxxxxxxxxxx". Trim('-') removes only leading and trailing hyphens, so that
            // inner hyphen stays.
            string fileName = _configuration.TemporaryDirectory + "\\" + Guid.NewGuid().ToString().Remove(0, 20).Trim('-');

            //start overlay temp file
            using (FileStream templateStream = new FileStream(templatePath, FileMode.Open))
            {
                Bitmap templateTiff = new Bitmap(templateStream);
                // FontSize, and the margins below, go through Int32.Parse, so a non-integer
                // setting throws FormatException for the whole file.
                Font font = new Font(_configuration.FontFamily, Int32.Parse(_configuration.FontSize));

                for (int i = 0; i < pages.Length; i++)
                {
                    // Selects which frame the following Clone copies. An index past the template's
                    // frame count throws, which is why the template is prepared with exactly one
                    // frame per page.
                    templateTiff.SelectActiveFrame(FrameDimension.Page, i);
                    if (finalImage != null)
                        finalImage.Dispose();
                    // The previous page's bitmap is disposed above before this one replaces it.
                    // RGB gives a 32bpp copy because Graphics.FromImage cannot draw on indexed
                    // pixel formats, which bitonal TIFF frames use.
                    using (Bitmap frame = templateTiff.Clone() as Bitmap)
                        finalImage = RGB(frame);
                    Rectangle rect = new Rectangle(0, 0, finalImage.Width, finalImage.Height);
                    StringFormat stringFormat = new StringFormat();

                    using (Graphics graphics = Graphics.FromImage(finalImage))
                    {                        
                        // Drawn at a point origin, so the text is not wrapped at the page edge;
                        // only newline characters in the page string start new lines.
                        graphics.DrawString(pages[i], font, Brushes.Black, Int32.Parse(_configuration.HorizontalMargin), Int32.Parse(_configuration.VerticalMargin));
                    }

                    // CCITT Group 4 compression in GDI+ only accepts 1bpp images, so each drawn
                    // page is thresholded before saving.
                    contentPages[i] = ConvertToBitonal(finalImage);

                    ImageCodecInfo codecInfo = GetEncoderInfo("image/tiff");
                    System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Compression;

                    // GDI+ multi-frame TIFF writing: the first frame is saved with MultiFrame to
                    // create the file, later frames are added with SaveAdd on that same Bitmap
                    // using FrameDimensionPage, and a final Flush closes the file.
                    if (i == 0) //Save and flush the contents
                    {
                        EncoderParameters firstPageParams = new EncoderParameters(2);
                        firstPageParams.Param[0] = new EncoderParameter(encoder, (long)EncoderValue.CompressionCCITT4);
                        firstPageParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                        // Saved as a clone so that the object holding the open TIFF stays
                        // independent of contentPages[0], which is disposed below.
                        resultImage = contentPages[i].Clone() as Bitmap;
                        resultImage.Save(string.Format("{0}.tif", fileName), codecInfo, firstPageParams);
                    }
                    else
                    {
                        EncoderParameters nextPageParams = new EncoderParameters(2);
                        nextPageParams.Param[0] = new EncoderParameter(encoder, (long)EncoderValue.CompressionCCITT4);
                        nextPageParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                        resultImage.SaveAdd(contentPages[i], nextPageParams);
                    }
                    // Each bitonal page is released once written, so only one page bitmap is held
                    // at a time besides the file-holding image.
                    contentPages[i].Dispose();
                }

                EncoderParameters flushParams = new EncoderParameters(1);
                flushParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.Flush);
                // Completes the multi-frame file; resultImage keeps the file open until it is
                // disposed further down.
                resultImage.SaveAdd(flushParams);

                // The template bitmap is disposed inside the using block because a Bitmap loaded
                // from a stream needs that stream open for its whole lifetime.
                templateTiff.Dispose();
                if (templateTiff != null)
                    templateTiff = null;
            }

            if (finalImage != null)
                finalImage.Dispose();
            finalImage = null;
            if (resultImage != null)
                resultImage.Dispose();
            resultImage = null;

            // Matches the name used in the first Save, where ".tif" is appended.
            return fileName + ".tif";
        }

        /// <summary>
        /// Removes one binary block bounded by the configured start and end markers, then splits
        /// the rest into pages on the page-break marker. Example: "AB&lt;s&gt;xx&lt;e&gt;CD" with
        /// markers "&lt;s&gt;" and "&lt;e&gt;" gives startIndex 2, endIndex 7 and a removal length
        /// of 7 - 2 + 3 = 8, leaving "ABCD".
        /// </summary>
        private static string[] BreakContentPages(string content)
        {
            int startIndex = 0, endIndex = 0;
            string newContent = string.Empty;
            string[] result = null;

            if (!string.IsNullOrEmpty(_configuration.BinaryDataStartIndex))
            {
                // A missing start marker gives -1, which is clamped to 0, so removal then begins
                // at the start of the content.
                startIndex = Math.Max(content.IndexOf(_configuration.BinaryDataStartIndex, 0), 0);
            }
            if (!string.IsNullOrEmpty(_configuration.BinaryEndIndex))
            {
                // The end marker is searched only from the start position on. When no end marker
                // is configured, endIndex stays 0 and nothing is removed.
                endIndex = content.IndexOf(_configuration.BinaryEndIndex, startIndex);
            }

            // An end marker found at position 0 also counts as no match here and leaves the
            // content unchanged.
            if (endIndex > 0)
            {
                newContent = content.Remove(startIndex, (endIndex - startIndex + _configuration.BinaryEndIndex.Length));
            }
            else
            {
                newContent = content;
            }

            // PageBreakIndex must not be null, because Trim is called on it. The trimmed form is
            // used only for this emptiness test; splitting uses the untrimmed marker.
            if (!string.IsNullOrEmpty(_configuration.PageBreakIndex.Trim()))
            {
                string[] splitReplacer = { _configuration.PageBreakIndex };

                if (newContent.Contains(_configuration.PageBreakIndex))
                {
                    // Empty pieces are dropped. For example, "p1|p2||p3" split on "|" gives three
                    // pages, and a leading or trailing marker adds no blank page.
                    result = newContent.Split(splitReplacer, StringSplitOptions.RemoveEmptyEntries);
                    log.Debug("Page break detected. Count: " + (result.Length).ToString());
                }
                else
                {
                    result = new string[1];
                    result[0] = newContent;
                    log.Debug("Page break not detected.");
                }
            }
            else
            {
                result = new string[1];
                result[0] = newContent;
                log.Debug("Page break index is empty");
            }

            return result;
        }

        /// <summary>
        /// Writes a TIFF containing pageCount copies of the template's first frame, CCITT4
        /// compressed, so that Overlay can select frame i for page i. Because of that compression,
        /// the template's first frame has to be 1bpp. The file takes a full GUID as its name and is
        /// deleted by StripCodes after Overlay has read it.
        /// </summary>
        private static string PrepareTemplate(int pageCount, string templatePath)
        {
            Bitmap resultImage = null;
            Bitmap finalImage = null;
            Bitmap preImage = null;
            string fileName = _configuration.TemporaryDirectory + "\\" + Guid.NewGuid().ToString();

            //start overlay temp file
            using (FileStream templateStream = new FileStream(templatePath, FileMode.Open))
            {
                Bitmap templateTiff = new Bitmap(templateStream);
                templateTiff.SelectActiveFrame(FrameDimension.Page, 0);
                // Only frame 0 is copied, so a multi-page template contributes just its first page
                // to every fax page.
                preImage = templateTiff.Clone() as Bitmap;
                ImageCodecInfo codecInfo = GetEncoderInfo("image/tiff");
                System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Compression;

                for (int i = 0; i < pageCount; i++)
                {
                    if (i == 0) //Save and flush the contents
                    {
                        EncoderParameters firstPageParams = new EncoderParameters(2);
                        firstPageParams.Param[0] = new EncoderParameter(encoder, (long)EncoderValue.CompressionCCITT4);
                        firstPageParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                        // The clone holds the open output file; the same preImage is then appended
                        // once for each further page.
                        finalImage = preImage.Clone() as Bitmap;
                        finalImage.Save(string.Format("{0}.tif", fileName), codecInfo, firstPageParams);
                    }
                    else
                    {
                        EncoderParameters nextPageParams = new EncoderParameters(2);
                        nextPageParams.Param[0] = new EncoderParameter(encoder, (long)EncoderValue.CompressionCCITT4);
                        nextPageParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                        finalImage.SaveAdd(preImage, nextPageParams);
                    }
                }

                EncoderParameters flushParams = new EncoderParameters(1);
                flushParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.Flush);
                finalImage.SaveAdd(flushParams);

                // As in Overlay, the template bitmap is released while its stream is still open.
                if (templateTiff != null)
                {
                    templateTiff.Dispose();
                    templateTiff = null;
                }

                resultImage = finalImage;
                finalImage.Dispose();
            }

            if (finalImage != null)
                finalImage = null;
            if (resultImage != null)
            {
                resultImage.Dispose();
                resultImage = null;
            }
            if (preImage != null)
            {
                preImage.Dispose();
                preImage = null;
            }

            return string.Format("{0}.tif", fileName);
        }

        /// <summary>
        /// Turns the raw code text into a list of single codes. Escape characters become '^' and
        /// every ']' becomes '[', so both "^]" and ESC] closers read as "^["; the text is then
        /// split on "^[". Example: "^[D5551234^]^[MHello^]" becomes "^[D5551234^[^[MHello^[" and
        /// splits into "D5551234" and "MHello". Text caught between blocks, such as " hi ", becomes
        /// its own entry "hi".
        /// </summary>
        private static ArrayList ProcessEmCodes(string codes, string processFilePath)
        {
            log.Info("Start rx codes...");
            ArrayList arrayList = new ArrayList();
            char escapeChar = (char)0x1B;
            char charClose = ']';
            char charOpen = '[';
            char charTrans = '^';
            // Because this is a verbatim string, Trim below strips backslash, 'r' and 'n'
            // characters from both ends of the whole code string.
            string trimStr = @"\r\n";

            // Removes every ESC '*' 'p' digits 'x' sequence before splitting, so such sequences
            // never end up inside a code value.
            string strPattern = @"\x1B\x2Ap\d+x";
            string codesString = Regex.Replace(codes, strPattern, string.Empty, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

            foreach (string s in codesString.Replace(escapeChar, charTrans).Replace(charClose, charOpen).Trim(trimStr.ToCharArray()).Split(new string[] { "^[" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Leftover closing characters and surrounding whitespace are removed, and empty
                // results are skipped. Every list entry therefore has at least one character,
                // which StripCodes needs for Substring(0, 1).
                string str = s.TrimEnd(new char[] { '^', ']' }).Trim();
                if (!string.IsNullOrEmpty(str))
                {
                    arrayList.Add(str);
                }
            }


            return arrayList;
        }

        /// <summary>
        /// Maps each code's first letter, in either case, to a field; the rest of the code is its
        /// value. D, N and G build lists that are paired by position, while single-value letters
        /// keep their last occurrence. It then builds the pages and TIFF, authenticates the sender,
        /// adds recipients and documents, and sends. Returns the Send result as a string, and
        /// throws on any failure after moving the TIFF to the exception directory.
        /// </summary>
        private static string StripCodes(ArrayList emCodes, string attachmentPath, string fileContent)
        {
            fax = new SendFax();

            log.Debug("Start stripping codes...");
            string sendResult = string.Empty,
                billingCode = string.Empty,
                sendFrom = string.Empty,
                subject = string.Empty,
                senderName = string.Empty,
                notes = string.Empty,
                senderCompany = string.Empty,
                sendWhn = DateTime.Now.ToString(),
                coverPageName = string.Empty;

            // Defaults used when no P or T code is present. sendWhn is a current-culture date
            // string, which Convert.ToDateTime parses back with the same culture.
            int priority = 60;
            // sendCoverPage starts from the configuration, so when InclSenderCoverPage is false it
            // stays false whatever a Y code says.
            bool sendCoverPage = _configuration.InclSenderCoverPage;
            bool includeSenderCoverPage = _configuration.InclSenderCoverPage;
            bool sendAsRaw = false;
            int headerIndex = 1;
            ArrayList sendFaxList = new ArrayList();
            ArrayList recipientNames = new ArrayList();
            ArrayList recipientCompanies = new ArrayList();

            string templateName = string.Empty;
            string overlayTif = string.Empty;

            try
            {
                foreach (string code in emCodes)
                {
                    string type = code.Substring(0, 1).ToUpper();
                    switch (type)
                    {
                        case "B":
                            billingCode = code.Remove(0, 1).Trim();
                            break;
                        case "C":
                            notes = code.Remove(0, 1).Trim();
                            break;
                        case "D":
                            sendFaxList.Add(code.Remove(0, 1).Trim());
                            break;
                        case "M":
                            subject = code.Remove(0, 1).Trim();
                            break;
                        case "N":
                            recipientNames.Add(code.Remove(0, 1).Trim());
                            break;
                        case "G":
                            recipientCompanies.Add(code.Remove(0, 1).Trim());
                            break;
                        case "O":
                            sendFrom = code.Remove(0, 1).Trim();
                            break;
                        case "P":
                            // A non-numeric P value throws FormatException, which the catch below
                            // passes on, so the file fails as a whole.
                            priority = Convert.ToInt32(code.Remove(0, 1).Trim());
                            break;
                        case "S":
                            senderName = code.Remove(0, 1).Trim();
                            break;
                        case "T":
                            sendWhn = code.Remove(0, 1).Trim();
                            break;
                        case "X":
                            templateName = code.Remove(0, 1).Trim();
                            break;
                        case "Y":
                            includeSenderCoverPage = Convert.ToBoolean(code.Remove(0, 1).Trim());
                            break;
                        case "Z":
                            coverPageName = code.Remove(0, 1).Trim();
                            break;
                        case "K":
                            // K codes and unrecognised letters share one counter. For example, K1,
                            // W2 and K3 produce "Track Key 1", "Track Custom 2" and "Track Key 3".
                            // These values keep their surrounding whitespace because they are not
                            // trimmed.
                            fax.SetTrackingProperty("Track Key " + headerIndex, code.Remove(0, 1));
                            headerIndex++;
                            break;
                        case "E":
                            // The E value only has to parse as a Boolean ("true" or "false" in any
                            // case); any other text throws and stops the send.
                            Convert.ToBoolean(code.Remove(0, 1).Trim());
                            break;
                        case "R":
                            // Any R code turns on raw sending for the overlay document, whatever
                            // text follows the letter.
                            sendAsRaw = true;
                            break;
                        case "Q": //v6.0.0.11 - ignore
                            break;
                        default:
                            fax.SetTrackingProperty("Track Custom " + headerIndex, code.Remove(0, 1));
                            headerIndex++;
                            break;
                    }
                }

                // Pages are counted first so that the prepared template has exactly one frame per
                // page for Overlay to select.
                string[] contentPages = BreakContentPages(fileContent);
                // ResolveTemplatePath rejects an X value that would lead outside the template
                // directory before any template file is opened.
                string preTemplate = PrepareTemplate(contentPages.Length, ResolveTemplatePath(_configuration.TemplateDirectory, templateName));

                overlayTif = Overlay(preTemplate, contentPages);

                //clean up preTemplate
                if (File.Exists(preTemplate))
                {
                    File.Delete(preTemplate);
                }

                // Catches a run that produced no pages or no TIFF path before any authentication
                // or sending takes place.
                if (contentPages.Length < 1 || string.IsNullOrEmpty(overlayTif))
                {
                    throw new Exception(string.Format("Overlay Process Error: Content count={0}; Prep Template={1}", contentPages.Length.ToString(), overlayTif));
                }

                //validate control file auth data
                //authentic user or based on default user
                long resultValidation = ValidateControlFileUser(sendFrom);

                //now fax object msg can be constructed and transmitted
                long joblog = 0;

                // ValidateControlFileUser results of 3 or more count as an authorised user id;
                // lower results, including -1 for an empty sender with anonymous use disabled, end
                // in InvalidCredentialException.
                if (resultValidation > 2)
                {
                    //set cover page
                    if (_configuration.InclSenderCoverPage)
                    {
                        sendCoverPage = includeSenderCoverPage;
                    }

                    // A Z code adds a named cover document before the overlay TIFF is attached.
                    if (!string.IsNullOrEmpty(coverPageName))
                        fax.AddDocuments(coverPageName);


                    //check if internal fax recipients persist
                    if (sendFaxList.Count > 0)
                    {
                        // Numbers are paired with names and companies by position, and missing
                        // entries become empty. For example, codes D111, D222 and Nann give 111
                        // the name "ann" and 222 an empty name.
                        for (int index = 0; index < sendFaxList.Count; index++)
                        {
                            string recNumber = string.Empty;
                            string recCompany = string.Empty;
                            string recName = string.Empty;

                            recNumber = sendFaxList[index].ToString();

                            if (recipientCompanies.Count > index)
                            {
                                recCompany = recipientCompanies[index].ToString();
                            }
                            if (recipientNames.Count > index)
                            {
                                recName = recipientNames[index].ToString();
                            }

                            // Addresses that pass IsEmail are added with fixed flags; fax numbers
                            // take their raw flag from the configuration's IsRaw.
                            if (IsEmail(recNumber))
                                fax.AddRecipients(recName, recCompany, recNumber, false, true, string.Empty);
                            else
                                fax.AddRecipients(recName, recCompany, recNumber, _configuration.IsRaw, false, string.Empty);
                        }
                    }
                    else
                    {
                        log.Debug("No fax address found.");
                        throw new Exception("No fax address found.");
                    }

                    fax.UserID = resultValidation;
                    fax.ServiceURL = _configuration.FXServer;
                    // A T value the current culture cannot read as a date throws here, after
                    // recipients are added but before anything is sent.
                    fax.SetFaxProperty(false, billingCode, Convert.ToDateTime(sendWhn), priority, sendCoverPage);
                    fax.SetSenderInfo(senderName, senderCompany, subject, notes, _configuration.InclSenderNotification, _configuration.InclSenderNotification);
                    fax.AddDocuments(sendAsRaw, overlayTif, "Overlay.TIF");
                    // Uses the second backslash-separated segment of BaseDirectory. For example,
                    // "C:\Gw\Overlay" gives "Gw"; a path with no backslash throws
                    // IndexOutOfRangeException.
                    fax.ServiceName = "SolbeRex " + _configuration.BaseDirectory.Split(new string[] { "\\" }, StringSplitOptions.None)[1];
                    sendResult = fax.Send().ToString();
                    log.Info("Fax Send result: " + fax.SDKResult);
                }
                else
                {
                    throw new InvalidCredentialException("Invalid user name. User authorization failed.");
                }

                // Success is judged by SDKResult parsing as a whole number, not by the value Send
                // returned.
                if (long.TryParse(fax.SDKResult, out joblog))
                {
                    log.Info("Send Complete: " + sendResult);
                    // Creates the dated folder that BeginOverlay later relies on when it moves the
                    // input file.
                    Gateways.Overlay.CreateWorkDirectory(Path.Combine(_configuration.CompleteDirectory, DateTime.Now.ToString("yyyyMMdd")));
                    Gateways.Overlay.MoveFile(overlayTif, Path.Combine(_configuration.CompleteDirectory, DateTime.Now.ToString("yyyyMMdd"), Path.GetFileName(overlayTif))); //v6.0.0.14
                }
                else
                {
                    log.Error("Send error: " + fax.SDKResult);
                    throw new Exception("Send error. " + fax.SDKResult);
                }
            }
            catch (Exception ex)
            {
                // Applies to every failure after the overlay exists, including authentication and
                // send errors, so the generated TIFF ends up beside the input file in the
                // exception directory.
                if (File.Exists(overlayTif))
                    Gateways.Overlay.MoveFile(overlayTif, _configuration.ExceptionDirectory + Path.GetFileName(overlayTif));

                throw ex;
            }

            return sendResult;
        }

        /// <summary>
        /// Checks that templateName stays inside templateDirectory once both paths are made
        /// absolute, and returns the joined path unchanged. For example, with "C:\T" and "..\x.tif"
        /// the full path is "C:\x.tif", which does not start with "C:\T\", so it throws.
        /// </summary>
        private static string ResolveTemplatePath(string templateDirectory, string templateName)
        {
            string templatePath = templateDirectory + "\\" + templateName;
            // The directory is normalised to end in exactly one separator, so a sibling such as
            // "C:\T2\x.tif" does not pass as lying inside "C:\T".
            string baseFull = Path.GetFullPath(templateDirectory + "\\").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(templatePath);

            // An empty X code resolves to the directory itself, which passes this check and then
            // fails when it is opened as a file.
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new Exception("Template file is outside the template directory: " + templateName);

            return templatePath;
        }

        /// <summary>
        /// Returns the dispatcher's AuthenticateGateway result for the sender, or -1 when the
        /// sender is empty and anonymous use is disabled. With anonymous use enabled, an empty
        /// sender or a failed login is retried once with DefaultUsername, and that second result is
        /// returned even if it is also below 3.
        /// </summary>
        private static long ValidateControlFileUser(string user)
        {
            long result = -1;
            string userName = user;

            try
            {
                // An empty O code, or none at all, lands here.
                if (string.IsNullOrEmpty(user))
                {
                    if (_configuration.AllowAnonymousUser)
                    {
                        userName = _configuration.DefaultUsername;
                        result = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, userName);
                    }
                }
                else
                {
                    // Removes the configured prefix once, case-sensitively. For example, prefix
                    // "gw_" turns "gw_alice" into "alice", while "GW_alice" is sent as it is.
                    if (!string.IsNullOrEmpty(_configuration.UsernamePrefix))
                    {
                        if (userName.StartsWith(_configuration.UsernamePrefix))
                        {
                            userName = userName.Remove(0, _configuration.UsernamePrefix.Length);
                        }
                    }

                    //authenticate sender
                    result = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, userName);

                    // Uses the same threshold as StripCodes: results under 3 count as a failed
                    // login.
                    if (result < 3)
                    {
                        if (_configuration.AllowAnonymousUser)
                        {
                            userName = _configuration.DefaultUsername;
                            result = disp.AuthenticateGateway((long)FAXREST.FERPA_LOGIN_TYPE.TYPE_MSG_GATEWAY, userName);

                            log.Info("allow anonymous authentication triggered.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("User validation error: " + ex.Message);
                throw;
            }

            return result;
        }

        private static bool IsEmail(string addr)
        {
            string sRegEx = "^([\\w-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([\\w-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\\]?)$";
            return Regex.IsMatch(addr, sRegEx);
        }

        /// <summary>
        /// Returns the first installed encoder whose MIME type matches exactly, or null when none
        /// does; the TIFF Save calls in Overlay and PrepareTemplate take this result.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }

            return null;
        }

        /// <summary>
        /// Copies the frame into a new 32bpp ARGB bitmap with the same DPI, so Graphics can draw on
        /// it and the page keeps its physical size. The caller owns and disposes the result.
        /// </summary>
        private static Bitmap RGB(Bitmap original)
        {
            try
            {
                Bitmap convertedImage = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
                convertedImage.SetResolution(original.HorizontalResolution, original.VerticalResolution);

                Graphics graphics = Graphics.FromImage(convertedImage);
                graphics.DrawImageUnscaled(original, 0, 0);
                graphics.Dispose();

                return convertedImage;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Thresholds an image to 1bpp. It adds up the blue, green and red bytes of each 32bpp
        /// pixel, ignores alpha, and writes a set bit (white in the default black-and-white
        /// palette) when the sum is above 500. For example, (200,200,200) sums to 600 and becomes
        /// white, while (128,128,128) sums to 384 and becomes black.
        /// </summary>
        public static Bitmap ConvertToBitonal(Bitmap original)
        {
            Bitmap source = null;

            // If original bitmap is not already in 32 BPP, ARGB format, then convert
            if (original.PixelFormat != PixelFormat.Format32bppArgb)
            {
                // Other formats are first drawn onto a 32bpp ARGB copy, so the loop below can
                // always step 4 bytes per pixel.
                source = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
                source.SetResolution(original.HorizontalResolution, original.VerticalResolution);
                using (Graphics g = Graphics.FromImage(source))
                {
                    g.DrawImageUnscaled(original, 0, 0);
                }
            }
            else
            {
                source = original;
            }

            // Lock source bitmap in memory
            BitmapData sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // Copy image data to binary array
            int imageSize = sourceData.Stride * sourceData.Height;
            // The whole locked block is copied, stride padding included, so that row offsets
            // computed from Stride line up with the buffer.
            byte[] sourceBuffer = new byte[imageSize];
            Marshal.Copy(sourceData.Scan0, sourceBuffer, 0, imageSize);

            // Unlock source bitmap
            source.UnlockBits(sourceData);

            // Create destination bitmap
            Bitmap destination = new Bitmap(source.Width, source.Height, PixelFormat.Format1bppIndexed);
            // The same DPI is kept so the 1bpp page prints at the same physical size as the
            // source.
            destination.SetResolution(source.HorizontalResolution, source.VerticalResolution);

            // Lock destination bitmap in memory
            BitmapData destinationData = destination.LockBits(new Rectangle(0, 0, destination.Width, destination.Height),
                ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

            // Create destination buffer
            imageSize = destinationData.Stride * destinationData.Height;
            byte[] destinationBuffer = new byte[imageSize];

            int sourceIndex = 0;
            int destinationIndex = 0;
            int pixelTotal = 0;
            byte destinationValue = 0;
            // The bit mask starts at 128, so the leftmost pixel of each group of eight goes into
            // the byte's high bit.
            int pixelValue = 128;
            int height = source.Height;
            int width = source.Width;
            int threshold = 500;

            // Iterate lines
            for (int y = 0; y < height; y++)
            {
                // Each row starts from Stride rather than from width, because the 1bpp rows are
                // padded to a multiple of 4 bytes.
                sourceIndex = y * sourceData.Stride;
                destinationIndex = y * destinationData.Stride;
                destinationValue = 0;
                pixelValue = 128;

                // Iterate pixels
                for (int x = 0; x < width; x++)
                {
                    // Compute pixel brightness (i.e. total of Red, Green, and Blue values)
                    pixelTotal = sourceBuffer[sourceIndex] + sourceBuffer[sourceIndex + 1] + sourceBuffer[sourceIndex + 2];
                    if (pixelTotal > threshold)
                    {
                        destinationValue += (byte)pixelValue;
                    }
                    // After eight pixels the mask has shifted down to 1, so the full byte is
                    // stored and packing restarts at the next byte.
                    if (pixelValue == 1)
                    {
                        destinationBuffer[destinationIndex] = destinationValue;
                        destinationIndex++;
                        destinationValue = 0;
                        pixelValue = 128;
                    }
                    else
                    {
                        pixelValue >>= 1;
                    }
                    sourceIndex += 4;
                }
                // Writes a partly filled last byte. For example, with width 10 the final two
                // pixels go into the high two bits of the row's second byte.
                if (pixelValue != 128)
                {
                    destinationBuffer[destinationIndex] = destinationValue;
                }
            }

            // Copy binary image data to destination bitmap
            Marshal.Copy(destinationBuffer, 0, destinationData.Scan0, imageSize);

            // Unlock destination bitmap
            destination.UnlockBits(destinationData);

            // Dispose of source if not originally supplied bitmap
            if (source != original)
            {
                // Only the temporary 32bpp copy is disposed; the caller's bitmap is left for the
                // caller to release.
                source.Dispose();
            }

            // Return
            return destination;
        }

        /// <summary>
        /// Records the exception's message and full text as XML. For example, a file moved to
        /// "X\in.txt" gets its record written to "X\in.txt.xml".
        /// </summary>
        private static void HandleException(Exception ex, string path)
        {
            fException exceptionData = new fException();
            exceptionData.ErrorInfo = ex.Message;
            exceptionData.ExtendedInfo = ex.ToString();

            string exceptionFile = string.Format("{0}.xml", path);

            XmlSerializer exceptionFileFormatter = new XmlSerializer(typeof(fException));
            // StreamWriter opened by path overwrites any existing record of the same name instead
            // of appending to it.
            StreamWriter exceptionFileWriter = new StreamWriter(exceptionFile);
            exceptionFileFormatter.Serialize(exceptionFileWriter, exceptionData);
            exceptionFileWriter.Flush();
            exceptionFileWriter.Close();
        }

        /// <summary>
        /// Returns true when the shared channel is already open. Otherwise it closes what is there
        /// and builds a new factory for the FXServer scheme: HTTPS with a custom binding, net.tcp,
        /// or WSHttpBinding for anything else, all without message security and with 3-minute
        /// timeouts. It then opens a new channel. Returns false if building or opening throws.
        /// </summary>
        private static bool OpenWCFConnection()
        {
            bool status = false;

            lock (wcfObj)
            {
                // A faulted or closed channel fails this test, so it gets rebuilt rather than
                // reused.
                if (theClient == null || theClient.State != CommunicationState.Opened)
                {
                    if (theClient != null)
                        log.DebugFormat("connection state: {0} - {1}", theClient.State.ToString(), DateTime.Now.ToString());

                    // Clears the old client and factory first, so a failure below leaves both null
                    // rather than pointing at stale objects.
                    CloseWCFConnection();

                    try
                    {
                        //if use https
                        if (_configuration.FXServer.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Uses a custom binding so that HTTPS transport can be combined with a
                            // reliable session and anonymous authentication.
                            CustomBinding hcBinding = new CustomBinding();
                            hcBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            hcBinding.SendTimeout = TimeSpan.FromMinutes(3);
                            hcBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            hcBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            
                            hcBinding.Elements.Add(new System.ServiceModel.Channels.TextMessageEncodingBindingElement());
                            hcBinding.Elements.Add(new System.ServiceModel.Channels.ReliableSessionBindingElement());
                            System.ServiceModel.Channels.HttpsTransportBindingElement httpsTransport = new System.ServiceModel.Channels.HttpsTransportBindingElement();
                            httpsTransport.AuthenticationScheme = System.Net.AuthenticationSchemes.Anonymous;
                            // The transport element is added last, as a WCF custom binding
                            // requires.
                            hcBinding.Elements.Add(httpsTransport);
                            theFactory = new ChannelFactory<wfDispatcherChannel>(hcBinding, endPoint);
                        }
                        else if (_configuration.FXServer.StartsWith("net.tcp:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // The second argument turns on a reliable session, and Ordered keeps
                            // messages in send order.
                            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None, true);
                            tcpBinding.SendTimeout = TimeSpan.FromMinutes(3);
                            tcpBinding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            tcpBinding.OpenTimeout = TimeSpan.FromMinutes(3);
                            tcpBinding.CloseTimeout = TimeSpan.FromMinutes(3);
                            tcpBinding.ReliableSession.Ordered = true;
                            tcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;

                            theFactory = new ChannelFactory<wfDispatcherChannel>(tcpBinding, endPoint);
                        }
                        else
                        {
                            // The field binding is replaced on every rebuild, so settings from an
                            // earlier connection do not carry over.
                            binding = new WSHttpBinding(SecurityMode.None, true);
                            binding.CloseTimeout = TimeSpan.FromMinutes(3);
                            binding.OpenTimeout = TimeSpan.FromMinutes(3);
                            binding.SendTimeout = TimeSpan.FromMinutes(3);
                            binding.ReceiveTimeout = TimeSpan.FromMinutes(3);
                            binding.ReliableSession.Ordered = true;
                            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;

                            theFactory = new ChannelFactory<wfDispatcherChannel>(binding, endPoint);
                        }

                       
                        // The channel is opened right away, so connection errors show up here and
                        // not on the first service call.
                        theClient = theFactory.CreateChannel();
                        theClient.Open();
                        log.DebugFormat("connection is open: {0} | state: {1}", endPoint.Uri.AbsoluteUri, theClient.State.ToString());

                    }
                    catch (Exception ex)
                    {
                        log.Error("open conn error: " + ex.Message);
                        status = false;
                        return status;
                    }
                }
                else
                {
                    status = true;
                    return status;
                }
            }

            // Reached only after a new channel was built; reports whether Open actually left it in
            // the Opened state.
            if (theClient == null)
                return false;
            else
                return (theClient.State == CommunicationState.Opened);
        }

        /// <summary>
        /// Close the WCF connection in a fail-safe way using try-catch
        /// </summary>
        private static void CloseWCFConnection()
        {
            // Close is called only on an Opened channel; in any other state the reference is
            // simply dropped.
            if (theClient != null)
            {
                try
                {
                    if (theClient.State == CommunicationState.Opened)
                    {
                        theClient.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("closing connection error: " + ex.Message);
                }

                // Both references end up null whatever Close does, so the next OpenWCFConnection
                // always builds a new factory.
                theClient = null;
            }

            if (theFactory != null)
            {
                try
                {
                    theFactory.Close();
                }
                catch (Exception ex)
                {
                    log.Error("factory closing error: " + ex.Message);
                }

                theFactory = null;
            }
        }
     
        /// <summary>
        /// Accepts a server certificate only when the SSL policy check reports no errors; any
        /// chain, name or missing-certificate problem fails the connection.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors policyError)
        {
            return policyError == SslPolicyErrors.None;
        }
        #endregion
    }
}
