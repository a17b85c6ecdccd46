// Stand-in for the fax server's rendering web services (wfrendering.asmx, wfrendering.svc and the
// page /retrievep.aspx that tells the server is online). It keeps its work in a data folder:
// renderjobs\ holds the queued jobs, each a PickAndDropJob as XmlSerializer writes it; a job that
// is handed out is moved to renderjobs\taken\. Each report is written to renderreports\jobID\ as
// N-rendering.txt or N-status.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BRIRONIX.Entity.Job;

namespace WebServices
{
    /// <summary>
    /// The SOAP 1.1 contract that RenderAgent's wfRenderingASMX client calls.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "wfRenderingSoap")]
    [XmlSerializerFormat]
    public interface wfRenderingSoap
    {
        [OperationContract(Action = "http://tempuri.org/RetrieveRenderJobQ"), XmlSerializerFormat]
        PickAndDropJob RetrieveRenderJobQ();
    }

    /// <summary>
    /// Both rendering services work on the same folders. A rendering report gets its own rendering
    /// ID (jobID-N), unless it re-renders one that it names; GetFailedRender lists the job's
    /// renderings whose latest report failed.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public class Rendering : wfRendering, wfRenderingSoap
    {
        private readonly string queueFolder;
        private readonly string takenFolder;
        private readonly string reportsFolder;

        public Rendering(string dataFolder)
        {
            this.queueFolder = Path.Combine(dataFolder, "renderjobs");
            this.takenFolder = Path.Combine(queueFolder, "taken");
            this.reportsFolder = Path.Combine(dataFolder, "renderreports");
            Directory.CreateDirectory(takenFolder);
            Directory.CreateDirectory(reportsFolder);
        }

        /// <summary>
        /// The oldest queued job, moved to taken\; null when none is queued.
        /// </summary>
        public PickAndDropJob RetrieveRenderJobQ()
        {
            FileInfo queued = new DirectoryInfo(queueFolder).GetFiles("*.xml")
                .OrderBy(file => file.LastWriteTimeUtc).ThenBy(file => file.Name).FirstOrDefault();
            if (queued == null)
            {
                return null;
            }
            string taken = Path.Combine(takenFolder, queued.Name);
            File.Delete(taken);
            queued.MoveTo(taken);
            PickAndDropJob job;
            using (FileStream stream = File.OpenRead(taken))
            {
                job = (PickAndDropJob)new XmlSerializer(typeof(PickAndDropJob)).Deserialize(stream);
            }
            Console.WriteLine("render job {0} handed out from {1}: file {2}, message {3}, user {4}, renderDoc={5}, reRender={6}, skipBlank={7}, {8} {9} {10}, error={11}",
                job.RenderJobID, queued.Name, job.XmlJobFilePath, job.MessageID, job.UserID, job.RenderDoc, job.IsReRender,
                job.SkipBlank, job.FaxReso, job.RenderType, job.PageType, job.IsError);
            return job;
        }

        public void UpdateWFRendering(string jobID, bool renderDoc, string[] xsacts, int pageCount, int size, string path, string storageID,
            int renderStatus, string errorInfo, string sourceID, string renderingID, bool isReRender)
        {
            string file = NextReport(jobID, "rendering");
            if (!isReRender || string.IsNullOrEmpty(renderingID))
            {
                renderingID = jobID + "-" + Path.GetFileName(file).Split('-')[0];
            }
            StringBuilder record = new StringBuilder();
            record.AppendLine("job: " + jobID);
            record.AppendLine("renderingID: " + renderingID);
            record.AppendLine("sourceID: " + sourceID);
            record.AppendLine("renderDoc: " + renderDoc);
            record.AppendLine("xsacts: " + string.Join(",", xsacts ?? new string[0]));
            record.AppendLine("pageCount: " + pageCount);
            record.AppendLine("size: " + size);
            record.AppendLine("path: " + path);
            record.AppendLine("storageID: " + storageID);
            record.AppendLine("renderStatus: " + renderStatus);
            record.AppendLine("errorInfo: " + errorInfo);
            record.AppendLine("isReRender: " + isReRender);
            File.WriteAllText(file, record.ToString());
            Console.WriteLine("rendering {0} of job {1}: {2}, {3} page(s), {4} bytes, status {5}{6} {7}", renderingID, jobID, sourceID,
                pageCount, size, renderStatus, isReRender ? " (re-render)" : string.Empty, errorInfo);
        }

        public void UpdateRenderJobStatus(string jobID, string error, int status)
        {
            File.WriteAllText(NextReport(jobID, "status"), string.Format("job: {0}\r\nstatus: {1}\r\nerror: {2}\r\n", jobID, status, error));
            Console.WriteLine("render job {0}: status {1} {2}", jobID, status, error);
        }

        /// <summary>
        /// "renderingID&&sourceID||..." for the job's renderings whose latest report failed.
        /// </summary>
        public string GetFailedRender(string jobID)
        {
            Dictionary<string, string[]> renderings = new Dictionary<string, string[]>();
            foreach (Dictionary<string, string> report in Reports(jobID, "rendering"))
            {
                renderings[report["renderingID"]] = new[] { report["sourceID"], report["renderStatus"] };
            }
            string failed = string.Join("||", renderings.Where(r => r.Value[1] != "0").Select(r => r.Key + "&&" + r.Value[0]));
            Console.WriteLine("failed renderings of job {0}: {1}", jobID, failed);
            return failed;
        }

        public string ServerStatus()
        {
            return "online";
        }

        /// <summary>
        /// The file of the job's next report, renderreports\jobID\N-kind.txt.
        /// </summary>
        private string NextReport(string jobID, string kind)
        {
            string folder = Path.Combine(reportsFolder, jobID);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, string.Format("{0}-{1}.txt", Directory.GetFiles(folder, "*.txt").Length + 1, kind));
        }

        /// <summary>
        /// The job's reports of the kind in their order, each as its "key: value" lines.
        /// </summary>
        private IEnumerable<Dictionary<string, string>> Reports(string jobID, string kind)
        {
            string folder = Path.Combine(reportsFolder, jobID);
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<Dictionary<string, string>>();
            }
            return Directory.GetFiles(folder, "*-" + kind + ".txt")
                .OrderBy(file => int.Parse(Path.GetFileName(file).Split('-')[0]))
                .Select(file => File.ReadAllLines(file).Where(line => line.Contains(": "))
                    .ToDictionary(line => line.Substring(0, line.IndexOf(": ")), line => line.Substring(line.IndexOf(": ") + 2)));
        }

        public Task<PickAndDropJob> RetrieveRenderJobQAsync()
        {
            return Task.FromResult(RetrieveRenderJobQ());
        }

        public Task UpdateRenderJobStatusAsync(string jobID, string error, int status)
        {
            return Task.Run(() => UpdateRenderJobStatus(jobID, error, status));
        }

        public Task UpdateWFRenderingAsync(string jobID, bool renderDoc, string[] xsacts, int pageCount, int size, string path, string storageID,
            int renderStatus, string errorInfo, string sourceID, string renderingID, bool isReRender)
        {
            return Task.Run(() => UpdateWFRendering(jobID, renderDoc, xsacts, pageCount, size, path, storageID, renderStatus, errorInfo, sourceID, renderingID, isReRender));
        }

        public Task<string> GetFailedRenderAsync(string jobID)
        {
            return Task.FromResult(GetFailedRender(jobID));
        }

        public Task<string> ServerStatusAsync()
        {
            return Task.FromResult(ServerStatus());
        }
    }

    /// <summary>
    /// Answers 200 to any request for /retrievep.aspx, the page whose answer tells RenderAgent that
    /// the server is online.
    /// </summary>
    public sealed class OnlinePage : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public OnlinePage(int port)
        {
            // On all addresses, as Mono's WCF hosts listen: a prefix on localhost alone would bind
            // the port a second time.
            listener.Prefixes.Add(string.Format("http://+:{0}/retrievep.aspx/", port));
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Answer, null);
            }
            catch (Exception)
            {
                // Stopped.
                return;
            }
            context.Response.StatusCode = 200;
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
