using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using QuaneTia.DomainLogon.Listener;
using Xunit;

namespace Tests
{
    public class ListenerTests
    {
        /// <summary>
        /// Points the event-log stand-in at a new folder, so each processor watches its own log.
        /// </summary>
        public static string NewEventLog()
        {
            var root = Path.Combine(Path.GetTempPath(), "eventlog-tests", Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("EVENTLOG_DIR", root);
            return Path.Combine(root, "Security");
        }

        public static void WriteEvent(string log, int eventID, string domain, string user, string ip)
        {
            File.WriteAllText(Path.Combine(log, Guid.NewGuid() + ".xml"),
                "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\">" +
                $"<System><EventID>{eventID}</EventID></System><EventData>" +
                $"<Data Name=\"TargetUserName\">{user}</Data><Data Name=\"TargetDomainName\">{domain}</Data>" +
                $"<Data Name=\"IpAddress\">{ip}</Data></EventData></Event>");
        }

        public static T Next<T>(BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out T next, TimeSpan.FromSeconds(20)), "no event came");
            return next;
        }

        [Fact]
        public void SuccessfulLogonRaisesLogonWithDomainUserAndAddress()
        {
            ConfigTests.Config().Save();
            var log = NewEventLog();
            var logons = new BlockingCollection<LogonEventArgs>();
            using (var processor = new LogonProcessor())
            {
                processor.LogonListener.Logon += (sender, e) => logons.Add(e);

                WriteEvent(log, 4625, "CORP", "mallory", "10.0.0.6");
                WriteEvent(log, 4624, "CORP", "alice", "10.0.0.5");

                var logon = Next(logons);
                Assert.Equal("CORP\\alice", logon.Username);
                Assert.Equal("10.0.0.5", logon.IPAddress);
                Thread.Sleep(500);
                Assert.Empty(logons);
            }
        }
    }
}
