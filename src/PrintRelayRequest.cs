/*
 * Holds a key, a path and a request time as plain get/set properties with no validation or
 * behaviour; each starts at its type's default value.
 */
using System;

namespace PrintRelay
{
    public class PrintRelayRequest
    {
        private string _Key;
        private string _Path;
        private DateTime _Requested;

        public PrintRelayRequest()
        {
        }

        public string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }

        public string Path
        {
            get { return _Path; }
            set { _Path = value; }
        }

        public DateTime Requested
        {
            get { return _Requested; }
            set { _Requested = value; }
        }
    }
}
