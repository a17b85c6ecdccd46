/*
 * Types that describe an outbound message: its recipients with their addresses and the addresses
 * told of each result, its documents with their bytes or source path, and its tracking label and
 * value pairs.
 */
namespace BRIRONIX.Entity.Msg
{
    /// <summary>
    /// How a recipient's address is delivered.
    /// </summary>
    public enum AddressTypes
    {
        Fax,
        Email,
        Mobile
    }

    public enum DocTypes
    {
        StandardDoc
    }

    /// <summary>
    /// One address that is told of a recipient's result.
    /// </summary>
    public class OBNotify
    {
        public string CanonicalAddress { get; set; } = string.Empty;
        public string DisplayAddress { get; set; } = string.Empty;
    }

    public class OBRecipient
    {
        public string Name { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string DisplayAddr { get; set; } = string.Empty;
        public string CanonicalAddr { get; set; } = string.Empty;
        public int AddressType { get; set; }
        public int ContactTypeID { get; set; }
        public bool IsRRFOn { get; set; }
        public bool IsRRSOn { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null, so a recipient with no notify addresses can
        /// be looped over as it is.
        /// </summary>
        public OBNotify[] NotifyList { get; set; } = new OBNotify[0];
    }

    public class OBDocument
    {
        public long DocumentID { get; set; }
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// Has no default, so it stays null until bytes are set; AttachSourcePath is the other way
        /// a document can be given.
        /// </summary>
        public byte[] FileBytes { get; set; }
        public bool IsMerge { get; set; }
        public DocTypes DocType { get; set; }
        public bool Remove1stPage { get; set; }
        public string AttachSourcePath { get; set; } = string.Empty;
    }

    public class TrackRec
    {
        public string DisplayLabel { get; set; } = string.Empty;
        public string TrackValue { get; set; } = string.Empty;
    }
}
