/*
 * Carry the outcome of sending a logon to an API host to event handlers. One class holds a thrown
 * exception with a message, the other the HTTP response received; only this assembly can set them.
 */
using System;
using System.Net.Http;

namespace QuaneTia.DomainLogon.Listener
{
    public class LogonAPIExceptionEventArgs : EventArgs
    {
        public LogonEventArgs LogonEvent { get; internal set; }
        public Exception Exception { get; internal set; }
        public string APIHost { get; internal set; }
        public string Message { get; internal set; }
    }

    public class LogonAPIResponseEventArgs : EventArgs
    {
        public LogonEventArgs LogonEvent { get; internal set; }
        public HttpResponseMessage Response { get; internal set; }
        public string APIHost { get; internal set; }
    }
}
