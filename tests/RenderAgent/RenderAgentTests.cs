/*
 * Runs the RenderAgent service inside a ProgramDomain set up from its exe.config and drives it
 * through files only: a RenderJob XML in a data folder, a PickAndDropJob queued in renderjobs, and
 * the reports it writes under renderreports/<RenderJobID>. Service is made in the program's
 * domain, so its appender sees the agent's log4net events, and Logged polls them. Each job test
 * rebuilds its data folder, starts the agent, waits for a status report while a StandIn over that
 * folder is open, stops the agent, and then reads the reports and the output TIFF.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BRIRONIX.Entity.Job;
using BRIRONIX.Img.Util;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using WebServices;
using Xunit;

namespace Tests.RenderAgent
{
    public class RenderAgentTests
    {
        /// <summary>
        /// Derives from MarshalByRefObject so that, made by ProgramDomain.Create, it runs in the
        /// program's domain and the test calls it through a proxy.
        /// </summary>
        public class Service : MarshalByRefObject
        {
            private readonly global::RenderAgent.RenderAgent agent = new global::RenderAgent.RenderAgent();
            private readonly MemoryAppender log = new MemoryAppender();

            /// <summary>
            /// The appender joins the root of the repository for the agent's assembly before the
            /// start, so messages logged while starting are caught too.
            /// </summary>
            public void Start()
            {
                ((Hierarchy)log4net.LogManager.GetRepository(agent.GetType().Assembly)).Root.AddAppender(log);
                agent.OnStartConsole(new string[0]);
            }

            public void Stop()
            {
                agent.Stop();
            }

            /// <summary>
            /// Whether message is logged, waiting up to 10 seconds for it.
            /// </summary>
            public bool Logged(string message)
            {
                // Polls every 100 ms for at most 100 tries, then checks once more so a message
                // logged during the last sleep still counts.
                for (int i = 0; i < 100 && !log.GetEvents().Any(e => e.RenderedMessage == message); i++)
                {
                    Thread.Sleep(100);
                }
                return log.GetEvents().Any(e => e.RenderedMessage == message);
            }
        }

        [Fact]
        public void StartsOfflineThenRendersTheQueuedMessageJob()
        {
            string jobInProc = ProgramDomain.BaseDirectory + "JobInProc.xml";
            // Removed so the JobInProc.xml read below must have been written by this start.
            File.Delete(jobInProc);
            string data = ProgramDomain.BaseDirectory + "rendering/";
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
            Directory.CreateDirectory(data + "out");
            // A cover page merged for recipient 17 and a three-page document whose first page goes.
            File.WriteAllText(data + "17_cp.txt", "Pages: ##PC##");
            using (Bitmap page = new Bitmap(850, 1100))
            {
                page.SetResolution(100, 100);
                new TiffMgr().JoinTiff(new Image[] { page, page, page }, data + "doc.tif", false);
            }
            // The job's Properties name ##PC## as the token that is filled with the page count,
            // which the cover text holds.
            RenderJob job = new RenderJob { OutputFile = data + "out/", SID = "s1", Properties = "1||##PC##" };
            // A folder path with cp||txt||1 merges a cover page read from the recipient's ID plus
            // _cp.txt in that folder, here 17_cp.txt, with its page-count token filled.
            job.InputFiles.Add(new RenderDoc { Path = data, Properties = "cp||txt||1" });
            // AdditionalProperties 1 sets Remove1stPage, so two of the three pages remain.
            job.InputFiles.Add(new RenderDoc { Path = data + "doc.tif", AdditionalProperties = "1" });
            job.Recipients.Add(new RenderRecp { ID = "17", OutputFileName = "m1-17" });
            Write(data + "job.xml", job);

            using (ProgramDomain program = new ProgramDomain("RenderAgent.exe"))
            {
                Service service = program.Create<Service>();
                service.Start();
                using (FileStream stream = File.OpenRead(jobInProc))
                {
                    global::RenderAgent.CurrentJob current = (global::RenderAgent.CurrentJob)new XmlSerializer(typeof(global::RenderAgent.CurrentJob)).Deserialize(stream);
                    // An empty JobID means no job was in progress when the agent started.
                    Assert.Equal(string.Empty, current.JobID);
                }

                // The agent polls every Timer (3) seconds.
                Assert.True(service.Logged("Server isn't online"));

                // Queued only after the offline log, so a later poll picks it up; RenderJobID 9
                // names the reports folder checked below.
                Write(data + "renderjobs/1.xml", new PickAndDropJob { RenderJobID = "9", MessageID = 1, XmlJobFilePath = data + "job.xml" });
                using (new StandIn(data, 2374))
                {
                    // Waits at most 300 × 100 ms, 30 seconds, for the status report.
                    for (int i = 0; i < 300 && !File.Exists(data + "renderreports/9/2-status.txt"); i++)
                    {
                        Thread.Sleep(100);
                    }
                    // Stopped while the StandIn is still open.
                    service.Stop();
                }
            }

            Assert.Contains("status: 0", File.ReadAllText(data + "renderreports/9/2-status.txt"));
            // Three pages: the document's two kept pages and the cover, which is why the token in
            // 17_cp.txt reads 3 and the output TIFF has three frames.
            Assert.Contains("pageCount: 3", File.ReadAllText(data + "renderreports/9/1-rendering.txt"));
            Assert.Equal("Pages: 3", File.ReadAllText(data + "17_cp.txt"));
            using (Image tiff = Image.FromFile(data + "out/m1-17.tif"))
            {
                Assert.Equal(3, tiff.GetFrameCount(FrameDimension.Page));
            }
        }

        [Fact]
        public void ReadsTheJobFileOfAnEncryptedStorageUnderItsEncName()
        {
            string data = ProgramDomain.BaseDirectory + "rendering-enc/";
            // The job's storage is encrypted, so its file is kept under the ".enc" name.
            string reports = RunOnePageJob(data, "job.xml.enc", data + "job.xml||1", data + "out/");

            // The status file's name is not fixed here, so the single *-status.txt in the folder
            // is read.
            Assert.Contains("status: 0", File.ReadAllText(Directory.GetFiles(reports, "*-status.txt").Single()));
            Assert.True(File.Exists(data + "out/m2-17.tif"));
        }

        [Fact]
        public void ReportsARecipientWhoseTiffCannotBeStoredAsFailed()
        {
            string data = ProgramDomain.BaseDirectory + "rendering-unstored/";
            // Output goes to missing/, which this test never creates, so storing the recipient's
            // TIFF fails.
            string reports = RunOnePageJob(data, "job.xml", data + "job.xml", data + "missing/");

            // The rendering report and the status report both carry 1 for the failed recipient.
            Assert.Contains("renderStatus: 1", File.ReadAllText(reports + "/1-rendering.txt"));
            Assert.Contains("status: 1", File.ReadAllText(reports + "/2-status.txt"));
        }

        [Fact]
        public void LogsAChangeOfItsConfigFile()
        {
            string config = ProgramDomain.BaseDirectory + "RenderAgent.exe.config";
            using (ProgramDomain program = new ProgramDomain("RenderAgent.exe"))
            {
                Service service = program.Create<Service>();
                service.Start();
                // Written in place, as the README says: a replacement through a rename raises no event.
                File.WriteAllText(config, File.ReadAllText(config));
                Assert.True(service.Logged("config file change detected"));
                service.Stop();
            }
        }

        /// <summary>
        /// Renders, through the stand-in in data, a job of one recipient and one single-page TIFF,
        /// its job file written as jobFile in data and queued under jobPath; gives its reports' folder.
        /// </summary>
        private static string RunOnePageJob(string data, string jobFile, string jobPath, string output)
        {
            // Deleted first so that reports or outputs from an earlier run can't satisfy the wait.
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
            Directory.CreateDirectory(data + "out");
            using (Bitmap page = new Bitmap(850, 1100))
            {
                page.SetResolution(100, 100);
                new TiffMgr().JoinTiff(new Image[] { page }, data + "doc.tif", false);
            }
            RenderJob job = new RenderJob { OutputFile = output, SID = "s1" };
            job.InputFiles.Add(new RenderDoc { Path = data + "doc.tif" });
            job.Recipients.Add(new RenderRecp { ID = "17", OutputFileName = "m2-17" });
            Write(data + jobFile, job);
            // jobPath is what the agent reads and may differ from jobFile: with the '||1' storage
            // suffix, the job is read from the .enc file.
            Write(data + "renderjobs/1.xml", new PickAndDropJob { RenderJobID = "10", MessageID = 2, XmlJobFilePath = jobPath });
            string reports = data + "renderreports/10";

            using (ProgramDomain program = new ProgramDomain("RenderAgent.exe"))
            using (new StandIn(data, 2374))
            {
                Service service = program.Create<Service>();
                service.Start();
                // Waits at most 30 seconds for the reports folder to hold any *-status.txt.
                for (int i = 0; i < 300 && !(Directory.Exists(reports) && Directory.GetFiles(reports, "*-status.txt").Any()); i++)
                {
                    Thread.Sleep(100);
                }
                service.Stop();
            }
            return reports;
        }

        private static void Write<T>(string path, T value)
        {
            // The parent is created first because folders such as renderjobs/ don't exist after
            // the data folder is rebuilt.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }
}
