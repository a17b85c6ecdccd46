/*
 * Holds one client's fax-import settings as plain read/write properties with defaults and no
 * validation. It covers directories, file selection, user handling, retries, font and margin
 * values and the dispatcher URL. Several numeric-looking values (buffer size, margins, font size,
 * binary indexes) are stored as strings, so this class does no parsing or range checking.
 */
namespace GatewayAgent
{
	/// <summary>
    /// Contains settings specific to a client fax import
	/// </summary>
	public class fConfig
	{
        private string _exeBase = string.Empty;
        private string _baseDir = string.Empty;
        private string _fileMask = string.Empty;
        private string _inFileType = string.Empty;
        private string _usernamePrefix = string.Empty;
        private string _defaultUsername = string.Empty;
        /// <summary>
        /// Every boolean setting in this class defaults to false.
        /// </summary>
        private bool _allowAnonymous = false;
        /// <summary>
        /// No retries by default, with a one-second interval; the setters accept negative values as
        /// given.
        /// </summary>
        private int _retry = 0;
        private int _retryIntervalSec = 1;
        private string _dirTemp = string.Empty;
        private string _dirComplete = string.Empty;
        private string _dirException = string.Empty;
        private string _dirUnauthorised = string.Empty;
        private bool _inclSenderNotify = false;
        private bool _inclSenderCoverPage = false;
        private bool _isRaw = false;
        private bool _isInputBinary = false;
        private string _dateFormat = string.Empty;
        private string _binaryStartIndex = string.Empty;
        private bool _isPreserveCodesInOutput = false;
        private string _dirProcessing = string.Empty;
        private string _dirImages = string.Empty;
        private string _dirRelay = string.Empty;
        private string _dirProcessed = string.Empty;
        private string _replacements = string.Empty;
        /// <summary>
        /// Stored as the text "8192" rather than a number, so any numeric use needs a conversion
        /// from text.
        /// </summary>
        private string _bufferSize = "8192";
        private string _inboxDir = string.Empty;
        private string _templateDir = string.Empty;
        /// <summary>
        /// Margins and font size default to the text "0", and the font family defaults to Courier
        /// New.
        /// </summary>
        private string _hMargin = "0";
        private string _vMargin = "0";
        private string _fontSize = "0";
        private string _fontFamily = "Courier New";
        /// <summary>
        /// The binary start and end indexes and the page break start empty, not "0", which
        /// distinguishes them from the margin defaults.
        /// </summary>
        private string _binaryEndIndex = string.Empty;
        private string _pageBreak = string.Empty;
        /// <summary>
        /// The default dispatcher URL uses port 2374, whereas SendFax falls back to port 2372. A
        /// value set through FXServer replaces it.
        /// </summary>
        private string _server = "http://localhost:2374/webservices/wfdispatcher.svc";

        /// <summary>
        /// Auto-properties with initializers: the interval is 30 minutes and the ignored type is
        /// empty unless configuration sets them.
        /// </summary>
        public int BackUpProcessorIntervalMin { get; set; } = 30;

        public string IgnoreFileType { get; set; } = string.Empty;

        /// <summary>
        /// Each property from here on passes straight through to its backing field with no side
        /// effects, so setting one never changes another.
        /// </summary>
        public string ExeBaseDirectory
        {
            get { return this._exeBase; }
            set { this._exeBase = value; }
        }
        public string BaseDirectory
        {
            get { return this._baseDir; }
            set { this._baseDir = value; }
        }
        public string TemporaryDirectory
        {
            get { return this._dirTemp; }
            set { this._dirTemp = value; }
        }   
        public string CompleteDirectory
        {
            get { return this._dirComplete; }
            set { this._dirComplete = value; }
        }
        public string ExceptionDirectory
        {
            get { return this._dirException; }
            set { this._dirException = value; }
        }
        public string UnauthorisedDirectory
        {
            get { return this._dirUnauthorised; }
            set { this._dirUnauthorised = value; }
        }
        public bool InclSenderNotification
        {
            get { return this._inclSenderNotify; }
            set { this._inclSenderNotify = value; }
        }
        public bool InclSenderCoverPage
        {
            get { return this._inclSenderCoverPage; }
            set { this._inclSenderCoverPage = value; }
        }
        public bool IsRaw
        {
            get { return this._isRaw; }
            set { this._isRaw = value; }
        }
        public int RetryAttempt
        {
            get { return this._retry; }
            set { this._retry = value; }
        }
        public int RetryIntervalSec
        {
            get { return this._retryIntervalSec; }
            set { this._retryIntervalSec = value; }
        }
        public string ProcessFileMask
        {
            get { return this._fileMask; }
            set { this._fileMask = value; }
        }
        public string InputFileType
        {
            get { return this._inFileType; }
            set { this._inFileType = value; }
        }
        public string UsernamePrefix
        {
            get { return this._usernamePrefix; }
            set { this._usernamePrefix = value; }
        }
        public string DefaultUsername
        {
            get { return this._defaultUsername; }
            set { this._defaultUsername = value; }
        }
        public bool AllowAnonymousUser
        {
            get { return this._allowAnonymous; }
            set { this._allowAnonymous = value; }
        }
        public bool IsInputFileBinary
        {
            get { return this._isInputBinary; }
            set { this._isInputBinary = value; }
        }
        public string DateFormat
        {
            get { return this._dateFormat; }
            set { this._dateFormat = value; }
        }
        public string BinaryDataStartIndex
        {
            get { return this._binaryStartIndex; }
            set { this._binaryStartIndex = value; }
        }
        public bool IsPreserveCodesInOutput
        {
            get { return this._isPreserveCodesInOutput; }
            set { this._isPreserveCodesInOutput = value; }
        }
        public string ProcessingDirectory
        {
            get { return this._dirProcessing; }
            set { this._dirProcessing = value; }
        }
        public string ImageDirectory
        {
            get { return this._dirImages; }
            set { this._dirImages = value; }
        }
        public string ProcessedDirectory
        {
            get { return this._dirProcessed; }
            set { this._dirProcessed = value; }
        }
        public string RelayDirectory
        {
            get { return this._dirRelay; }
            set { this._dirRelay = value; }
        }
        public string Replacements
        {
            get { return this._replacements; }
            set { this._replacements = value; }
        }
        public string BufferSize
        {
            get { return this._bufferSize; }
            set { this._bufferSize = value; }
        }
        public string InboxDirectory
        {
            get { return this._inboxDir; }
            set { this._inboxDir = value; }
        }
        public string TemplateDirectory
        {
            get { return this._templateDir; }
            set { this._templateDir = value; }
        }
        public string HorizontalMargin
        {
            get { return this._hMargin; }
            set { this._hMargin = value; }
        }
        public string VerticalMargin
        {
            get { return this._vMargin; }
            set { this._vMargin = value; }
        }
        public string FontSize
        {
            get { return this._fontSize; }
            set { this._fontSize = value; }
        }
        public string FontFamily
        {
            get { return this._fontFamily; }
            set { this._fontFamily = value; }
        }
        public string BinaryEndIndex
        {
            get { return this._binaryEndIndex; }
            set { this._binaryEndIndex = value; }
        }
        public string PageBreakIndex
        {
            get { return this._pageBreak; }
            set { this._pageBreak = value; }
        }
        public string FXServer
        {
            get { return this._server; }
            set { this._server = value; }
        }
	}
}
