/*
 * Carry an excluded logon's event data together with a text reason.
 */
using System;

namespace QuaneTia.DomainLogon.Listener
{
    public class LogonExcludedEventArgs : EventArgs
    {
        public LogonEventArgs Logon { get; internal set; }
        public string Reason { get; internal set; }
    }
}
