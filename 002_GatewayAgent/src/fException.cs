/*
 * Serializable holder for two error strings; it derives from object rather than Exception, so it
 * cannot be thrown, and both fields start as null.
 */
using System;

namespace GatewayAgent
{
    [Serializable]
    public class fException
    {
        public string ErrorInfo
        {
            get
            {
                return _ErrorInfo;
            }
            set
            {
                _ErrorInfo = value;
            }
        }
        public string ExtendedInfo
        {
            get
            {
                return _ExtendedInfo;
            }
            set
            {
                _ExtendedInfo = value;
            }
        }

        private string _ErrorInfo;
        private string _ExtendedInfo;
    }
}
