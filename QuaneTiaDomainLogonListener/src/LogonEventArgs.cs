/*
 * Pair a raw Windows event log record with username and IP address strings; only this assembly can
 * set them.
 */
using QuaneTia.DomainLogon.Config;
using System;
using System.Diagnostics.Eventing.Reader;

namespace QuaneTia.DomainLogon.Listener
{
    public class LogonEventArgs : EventArgs
    {
        public EventRecord Original { get; internal set; }
        public string Username { get; internal set; }
        public string IPAddress { get; internal set; }
    }
}
