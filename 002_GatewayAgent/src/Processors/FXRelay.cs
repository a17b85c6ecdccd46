/*
 * Turns a folder holding one or more .xst scripts into a control file in the inbox. Each .xst file
 * is searched for declared values, and the .DAT list it names is used to copy the matching
 * attachments into the inbox under GUID-prefixed names. All key:value lines are collected in the
 * shared static builder. RelayProcessor resets that builder and runs ProcessFolder, which calls
 * GatherAttachments and ExtractXST, and ExtractXST calls CreateCTLObj. It then adds a default
 * userName line when none was written, writes the builder to a GUID-named file and moves the
 * folder to the processed directory. Any failure moves the folder to the exception directory and
 * writes an XML error record beside it.
 */
using System;
using System.IO;
using System.Text;
using log4net;
using System.Xml.Serialization;

using System.ServiceModel;

using GatewayAgent;
using GatewayAgent.Gateways;
using System.Text.RegularExpressions;

namespace GatewayAgent.Processors
{
    public static class FXRelay
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FXRelay));

        /// <summary>
        /// Replaced by the config passed to each RelayProcessor call; the helpers and the catch
        /// block read it.
        /// </summary>
        private static fConfig _configuration = new fConfig();
        private static GatewayObject objCtl = new GatewayObject();
        private static string[] _attachments = new string[] { };
        /// <summary>
        /// Collects the control-file lines (filename:, recipientAddress:, userName:, subject:) for
        /// one folder; GatherAttachments and CreateCTLObj append to it and RelayProcessor writes it
        /// out.
        /// </summary>
        private static StringBuilder _ctlFileBuilder = new StringBuilder();

        public static void RelayProcessor(string dirPath, fConfig config)
        {
            DirectoryInfo dirXTO = new DirectoryInfo(dirPath);
            // Reset before anything else so lines from the previous folder do not end up in this
            // folder's control file.
            _ctlFileBuilder = new StringBuilder();

            try
            {
                _configuration = config;

                //Process the folder to get the necessary files 
                ProcessFolder(dirXTO, config.Replacements);
                //Create the CTL file

                if (_ctlFileBuilder.Length > 0)
                {
                    // With Multiline, ^ matches at every line start, so the default user is added
                    // only when no collected line begins with userName:.
                    if (!Regex.IsMatch(_ctlFileBuilder.ToString(), "^userName:", RegexOptions.Multiline))
                        _ctlFileBuilder.AppendLine("userName:" + _configuration.DefaultUsername);

                    // Built from the inbox path, a new GUID and the file mask with leading
                    // asterisks removed; a mask of *.ctl gives <inbox>\<guid>.ctl. Nothing is
                    // written when no line was collected.
                    using (StreamWriter sw = new StreamWriter(config.InboxDirectory + "\\" + Guid.NewGuid().ToString() + config.ProcessFileMask.TrimStart('*')))
                    {
                        sw.Write(_ctlFileBuilder.ToString());
                        log.Debug("CTL create: " + _ctlFileBuilder.ToString());
                    }
                }

                // Reached only when every step above succeeded; the folder keeps its name under
                // the processed directory.
                dirXTO.MoveTo(_configuration.ProcessedDirectory + "\\" + dirXTO.Name);
            }
            catch (Exception exc)
            {
                log.Error("FXRelay Error 17: " + exc.Message);
                // MoveTo repoints dirXTO at its new location, so the error record is written as
                // <exception dir>\<folder name>.xml next to the moved folder.
                dirXTO.MoveTo(_configuration.ExceptionDirectory + "\\" + dirXTO.Name);
                HandleException(exc, _configuration.ExceptionDirectory + "\\" + dirXTO.Name);
            }
        }

        /// <summary>
        /// Handles each file whose extension ends in XST, ignoring case. It reads the file whole,
        /// finds the string DocumentObjectName declaration that names the attachment list, copies
        /// the attachments on that list, then extracts the configured header values. Several .xst
        /// files in one folder all add lines to the same builder.
        /// </summary>
        private static void ProcessFolder(DirectoryInfo dirXSM, string replacements)
        {
            string attachFilename = "DOC.DAT";
            string paramSearchType = "string";
            string paramSearchFor = "DocumentObjectName";

            try
            {
                //get the files in the folder 
                FileInfo[] arrFiles = dirXSM.GetFiles();

                //get a reference to the .xst file
                foreach (FileInfo fi in arrFiles)
                {
                    if (fi.Extension.ToUpper().EndsWith("XST"))
                    {
                        using (StreamReader sr = fi.OpenText())
                        {
                            string sContents = sr.ReadToEnd();

                            // Matches a declaration of the form <type> <name> = <value>; with one
                            // whitespace character on each side of the name and of '=', and allows
                            // Unicode symbol characters around the value. For string
                            // DocumentObjectName = "REPORT1"; the ParamValue group is "REPORT1"
                            // with its quotes, which the next step trims to give REPORT1.DAT.
                            string searchAttach = string.Format(@"({0})\s({1})\s=\s\p{{S}}*(?<ParamValue>(\p{{S}}*.*\d*\s*""*))\p{{S}}*;", paramSearchType, paramSearchFor);
                            // A failed match yields an empty group value, so the name becomes just
                            // .DAT.
                            attachFilename = Regex.Match(sContents, searchAttach, RegexOptions.IgnoreCase).Groups["ParamValue"].Value.Trim('"') + ".DAT";

                            // Only the first file whose name equals the computed name exactly
                            // (ordinal, case-sensitive) is used.
                            for (int j = 0; j < arrFiles.Length; j++)
                            {
                                if (arrFiles[j].Name.Equals(attachFilename))
                                {
                                    GatherAttachments(arrFiles[j]);
                                    break;
                                }
                            }

                            //Get dispatch information from the .xst file
                            ExtractXST(sContents, replacements);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Only the original message is kept; RelayProcessor catches this and files the
                // folder as an exception.
                throw new Exception("Process Folder Error: 53" + exc.Message);
            }
        }

        /// <summary>
        /// Maps a replacement header, trimmed and compared ignoring case, to a control-file key.
        /// RECIPIENTADDRESS, USERNAME and SUBJECT become recipientAddress:, userName: and subject:
        /// lines, and other headers are dropped. An empty value still writes a line such as
        /// subject:.
        /// </summary>
        private static void CreateCTLObj(string value, string header)
        {
            switch (header.Trim().ToUpper())
            {
                case "RECIPIENTADDRESS":
                    _ctlFileBuilder.AppendLine(string.Format("{0}:{1}", "recipientAddress", value));
                    break;
                case "USERNAME":
                    _ctlFileBuilder.AppendLine(string.Format("{0}:{1}", "userName", value));
                    break;
                case "SUBJECT":
                    _ctlFileBuilder.AppendLine(string.Format("{0}:{1}", "subject", value));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Treats each line of the list file as a search pattern in the list file's own folder, so
        /// a wildcard can match several files. Each match is copied into the inbox as
        /// &lt;guid&gt;-&lt;name&gt; and recorded as filename:&lt;copy name&gt;. The source files
        /// stay put and later move with the folder.
        /// </summary>
        private static void GatherAttachments(FileInfo att)
        {
            string fn = "filename";

            try
            {
                //Get the attached values
                using (StreamReader attSr = att.OpenText())
                {
                    while (attSr.Peek() > 0)
                    {

                        string filename = attSr.ReadLine();

                        foreach (FileInfo file in att.Directory.GetFiles(filename))
                        {
                            string inboxDir = _configuration.InboxDirectory + "\\";
                            string copyName = Guid.NewGuid().ToString() + "-" + file.Name;

                            file.CopyTo(inboxDir + copyName);
                            _ctlFileBuilder.AppendLine(string.Format("{0}:{1}", fn, copyName));

                        }
                    }
                }

            }
            catch (Exception exc)
            {
                throw new Exception("GatherAttach Error 101: " + exc.Message);
            }
        }

        /// <summary>
        /// replacements holds entries separated by ^, each in the form &lt;header&gt;|&lt;type&gt;
        /// &lt;name&gt;. For RecipientAddress|string FaxNumber, the script is searched for string
        /// FaxNumber = ...; and the value goes to CreateCTLObj under RecipientAddress. An entry
        /// with no part after |, or whose second part has no space, makes the indexing throw, and
        /// the whole extraction fails with the wrapped message.
        /// </summary>
        private static void ExtractXST(string xst, string replacements)
        {
            string paramSearchType = string.Empty;
            string paramSearchFor = string.Empty;
            char[] dels = { '^' };
            char[] headers = { '|' };
            char[] trimDels = { ' ' };

            try
            {


                string[] strReplacements = replacements.Split(dels, StringSplitOptions.RemoveEmptyEntries);

                foreach (string rep in strReplacements)
                {
                    string[] replace = rep.Split(headers, StringSplitOptions.RemoveEmptyEntries);


                    //get the replacement param
                    paramSearchType = replace[1].Split(trimDels)[0];
                    //get the search for param
                    paramSearchFor = replace[1].Split(trimDels)[1];

                    // Same declaration pattern as in ProcessFolder, built from this entry's type
                    // and name; a missing declaration gives an empty value.
                    string search = string.Format(@"({0})\s({1})\s=\s\p{{S}}*(?<ParamValue>(\p{{S}}*.*\d*\s*""*))\p{{S}}*;", paramSearchType, paramSearchFor);

                    CreateCTLObj(Regex.Match(xst,
                        search, RegexOptions.IgnoreCase).Groups["ParamValue"].Value.Trim('"'), replace[0]);


                }
            }
            catch (Exception exc)
            {
                throw new Exception("Extract EXT Error 133: " + exc.Message);
            }
        }

        /// <summary>
        /// Writes the exception message and the full ToString text as an XML-serialised fException
        /// to &lt;path&gt;.xml, overwriting any file of that name.
        /// </summary>
        private static void HandleException(Exception ex, string path)
        {
            fException exception = new fException();
            exception.ErrorInfo = ex.Message;
            exception.ExtendedInfo = ex.ToString();

            string errorfile = string.Format("{0}.xml", path);
            XmlSerializer xs = new XmlSerializer(typeof(fException));
            StreamWriter sw = new StreamWriter(errorfile);
            xs.Serialize(sw, exception);
            sw.Flush();
            sw.Close();

        }

        private static void ProcessCTL(string ctlFilePath)
        {

        }
    }
}
