using System.Collections.Generic;

namespace BRIRONIX.Entity.Job
{
    /// <summary>
    /// A render job as its job file holds it (XmlSerializer, one element per property). OutputFile
    /// and each document's Path are storage strings, plain or encrypted with the message's ID.
    /// </summary>
    public class RenderJob
    {
        public string OutputFile { get; set; } = string.Empty;
        public string SID { get; set; } = string.Empty;
        /// <summary>
        /// "flag||token" when a document is merged per recipient: a nonzero flag means the
        /// page-count token is to be replaced. Empty otherwise.
        /// </summary>
        public string Properties { get; set; } = string.Empty;
        public List<RenderDoc> InputFiles { get; set; } = new List<RenderDoc>();
        public List<RenderRecp> Recipients { get; set; } = new List<RenderRecp>();
    }

    /// <summary>
    /// One input document of a job.
    /// </summary>
    public class RenderDoc
    {
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// "postfix||extension||flag" for a document merged per recipient. Empty otherwise.
        /// </summary>
        public string Properties { get; set; } = string.Empty;
        /// <summary>
        /// "flag": nonzero removes the document's first page.
        /// </summary>
        public string AdditionalProperties { get; set; } = string.Empty;
        public int Seq { get; set; }
    }

    /// <summary>
    /// One recipient of a job and the name of its rendered TIFF.
    /// </summary>
    public class RenderRecp
    {
        public string ID { get; set; } = string.Empty;
        public string OutputFileName { get; set; } = string.Empty;
    }

    /// <summary>
    /// A job's document as the agent works on it: its storage string and what its properties say.
    /// </summary>
    public class RenderInputFile
    {
        public string InputPath { get; set; } = string.Empty;
        public string OutputPath { get; set; } = string.Empty;
        public bool IsMerge { get; set; }
        public string MergeFileName { get; set; } = string.Empty;
        public string MergeFileExt { get; set; } = string.Empty;
        public bool Remove1stPage { get; set; }
        public bool HasPCToken { get; set; }
    }

    /// <summary>
    /// One failed rendering that a re-render replaces.
    /// </summary>
    public class WFRender
    {
        public string RenderingID { get; set; } = string.Empty;
        public string SourceID { get; set; } = string.Empty;
        public bool HasRender { get; set; }
    }
}
