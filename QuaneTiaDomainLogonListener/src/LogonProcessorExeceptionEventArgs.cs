/*
 * Wrap a logon's event data with a text reason, holding no Exception object.
 */
using System;

namespace QuaneTia.DomainLogon.Listener
{
    public class LogonProcessorExeceptionEventArgs : EventArgs
    {
        public LogonEventArgs Logon { get; internal set; }
        public string Reason { get; internal set; }
    }
}
