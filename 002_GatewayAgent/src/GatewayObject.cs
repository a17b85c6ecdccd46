/*
 * Holds the settings of one gateway job as plain get/set properties with no logic of their own.
 * Single values cover the subject, notes, sender, billing, cover page, user, priority and
 * schedule. ArrayList collections hold the recipients, files, document data, per-document flags
 * and notification settings. Each property reads or replaces its backing field directly, so
 * callers can fill the lists in place through the getters or swap in whole lists through the
 * setters. Nothing here checks values or keeps the lists the same length, so pairing entries by
 * index is left to the code that fills and reads them.
 */
using System.Collections;
using System.Web;
using System.Web.Services;

namespace GatewayAgent
{
    public class GatewayObject
    {
        /// <summary>
        /// The login type that a gateway passes to the dispatcher's AuthenticateGateway.
        /// </summary>
        public enum GatewaySource
        {
            /// <summary>
            /// Explicitly numbered, so converting this member to int gives 2 rather than the 0 an
            /// unnumbered first member would get; renumbering it changes that integer.
            /// </summary>
            Oracle = 2
        }

        #region "Private Members"

        public string Subject
        {
            get
            {
                return _subject;
            }
            set
            {
                _subject = value;
            }
        }

        public string Notes
        {
            get
            {
                return _notes;
            }
            set
            {
                _notes = value;
            }
        }

        public string TrackingKey
        {
            get
            {
                return _trackingkey;
            }
            set
            {
                _trackingkey = value;
            }
        }

        /// <summary>
        /// Starts at 60 from the field initializer; no range is enforced, so any int assigned here
        /// is kept as is, negatives included.
        /// </summary>
        public int Priority
        {
            get
            {
                return _priority;
            }
            set
            {
                _priority = value;
            }
        }

        public string SenderName
        {
            get
            {
                return _sendername;
            }
            set
            {
                _sendername = value;
            }
        }


        public string SenderCompany
        {
            get
            {
                return _sendercompany;
            }
            set
            {
                _sendercompany = value;
            }
        }

        public string SenderAddress
        {
            get
            {
                return _senderaddress;
            }
            set
            {
                _senderaddress = value;
            }
        }

        public string BillingCode
        {
            get
            {
                return _billingcode;
            }
            set
            {
                _billingcode = value;
            }
        }

        public string CoverPageName
        {
            get
            {
                return _coverpagename;
            }
            set
            {
                _coverpagename = value;
            }
        }

        public string UserName
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
            }
        }

        /// <summary>
        /// False by default, so a fresh object leaves the cover-page flag off until set.
        /// </summary>
        public bool NoCover
        {
            get
            {
                return _nocover;
            }
            set
            {
                _nocover = value;
            }
        }


        /// <summary>
        /// The getter returns the stored list itself, not a copy, so Add or Clear on the result
        /// changes this object; the setter also accepts null, after which the getter returns null.
        /// </summary>
        public ArrayList RecipientName
        {
            get
            {
                return _recipientname;
            }
            set
            {
                _recipientname = value;
            }
        }

        public ArrayList RecipientCompany
        {
            get
            {
                return _recipientcompany;
            }
            set
            {
                _recipientcompany = value;
            }
        }

        public ArrayList RecipientAddress
        {
            get
            {
                return _recipientaddress;
            }
            set
            {
                _recipientaddress = value;
            }
        }

        public ArrayList FileName
        {
            get
            {
                return _filename;
            }
            set
            {
                _filename = value;
            }
        }

        public ArrayList Notification
        {
            get
            {
                return _notification;
            }
            set
            {
                _notification = value;
            }
        }

        /// <summary>
        /// Backed by the field named _data; ArrayList stores object, so nothing here fixes the
        /// element type and readers must cast each entry.
        /// </summary>
        public ArrayList DataBinary
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        public ArrayList DocPath
        {
            get
            {
                return _docPath;
            }
            set
            {
                _docPath = value;
            }
        }

        public ArrayList IsDocMerge
        {
            get
            {
                return _isDocMerge;
            }
            set
            {
                _isDocMerge = value;
            }
        }

        /// <summary>
        /// Like the other flag lists, entries come back as object, and no index link to FileName or
        /// DataBinary is enforced here.
        /// </summary>
        public ArrayList IsRaw  // is for open by app
        {
            get
            {
                return _isRaw;
            }
            set
            {
                _isRaw = value;
            }
        }

        public ArrayList IsEmail //  is for PCT
        {
            get
            {
                return _isEmail;
            }
            set
            {
                _isEmail = value;
            }
        }

        /// <summary>
        /// Kept in its own list apart from Notification and MSSNotification; assigning one of them
        /// leaves the others unchanged.
        /// </summary>
        public ArrayList MSFNotification 
        {
          get
            {
                return _msfNotify;
            }
            set
            {
                _msfNotify = value;
            }
        }

        public ArrayList MSSNotification
        {
            get
            {
                return _mssNotify;
            }
            set
            {
                _mssNotify = value;
            }
        }

        /// <summary>
        /// Independent of the single TrackingKey string; setting either one never updates the
        /// other.
        /// </summary>
        public ArrayList TrackingKeys
        {
            get
            {
                return _trackingkeys;
            }
            set
            {
                _trackingkeys = value;
            }
        }
        /// <summary>
        /// Job schedule date to be included from notifications(0.,1,2..)
        /// </summary>
        public string ScheduleDate
        {
            get
            {
                return _scheduleDate;
            }
            set
            {
                _scheduleDate = value;
            }
        }

        /// <summary>
        /// Every string field starts as string.Empty and every list as a new empty ArrayList, so a
        /// fresh object returns no null from any getter until a setter assigns null.
        /// </summary>
        private string _subject = string.Empty;
        private string _notes = string.Empty;
        private string _trackingkey = string.Empty;
        private ArrayList _trackingkeys = new ArrayList();
        private int _priority = 60;
        private string _sendername = string.Empty;
        private string _sendercompany = string.Empty;
        private string _senderaddress = string.Empty;
        private string _billingcode = string.Empty;
        private string _coverpagename = string.Empty;
        private string _username = string.Empty;
        /// <summary>
        /// Kept as text with no date parsing or checks, so its format is set only by whatever code
        /// writes and reads it.
        /// </summary>
        private string _scheduleDate = string.Empty;
        
        private bool   _nocover = false;

        private ArrayList _recipientname = new ArrayList();
        private ArrayList _recipientcompany = new ArrayList();
        private ArrayList _recipientaddress = new ArrayList();
        private ArrayList _filename = new ArrayList();
        private ArrayList _notification = new ArrayList();
        private ArrayList _data = new ArrayList();

        /// <summary>
        /// Each object gets its own list instances, so two GatewayObject values never share these
        /// collections unless a setter assigns the same list to both.
        /// </summary>
        private ArrayList _isRaw = new ArrayList();
        private ArrayList _isEmail = new ArrayList();
        private ArrayList _isDocMerge = new ArrayList();            
        private ArrayList _docPath = new ArrayList();
        private ArrayList _mssNotify = new ArrayList();
        private ArrayList _msfNotify = new ArrayList();
        #endregion
    }
}
