/*
 * Checks that a new LogonProcessor's listener raises Logon for a successful sign-in written to a
 * fresh log, with domain and user joined. It raises nothing for the 4625 event written first.
 */
using System.Collections.Concurrent;
using QuaneTia.DomainLogon.Listener;
using Xunit;

namespace Tests
{
    public class ListenerTests
    {
        [Fact]
        public void SuccessfulLogonRaisesLogonWithDomainUserAndAddress()
        {
            // A saved default settings file, so the processor starts from known settings.
            Helpers.Config().Save();
            var log = Helpers.NewEventLog();
            var logons = new BlockingCollection<LogonEventArgs>();
            using (var processor = new LogonProcessor())
            {
                processor.LogonListener.Logon += (sender, e) => logons.Add(e);

                Helpers.WriteEvent(log, 4625, "CORP", "mallory", "10.0.0.6");
                Helpers.WriteEvent(log, 4624, "CORP", "alice", "10.0.0.5");

                var logon = Helpers.Only(logons);
                Assert.Equal("CORP\\alice", logon.Username);
                Assert.Equal("10.0.0.5", logon.IPAddress);
            }
        }
    }
}
