/*
 * Drives a LogonProcessor end to end against the gateway program. Each test saves settings, writes
 * one sign-in event and checks which of the five subscribed outcome events fires and what the
 * gateway recorded. Tests in the collection share that gateway, so each one takes what it expects
 * from Recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using QuaneTia.DomainLogon.Config;
using QuaneTia.DomainLogon.Listener;
using Xunit;

namespace Tests
{
    [Collection("Gateway")]
    public class ProcessorTests
    {
        private readonly GatewayFixture gateway;

        public ProcessorTests(GatewayFixture gateway)
        {
            this.gateway = gateway;
        }

        /// <summary>
        /// Saves the settings, starts a processor as the console program does, writes one sign-in to
        /// its log and returns the first outcome, by the name of the event that raised it.
        /// </summary>
        private static (string Name, EventArgs Args) Outcome(DomainLogonConfigData config, string user = "alice", string ip = "10.0.0.5")
        {
            // The settings are saved before the processor is built, because the processor reads
            // them when constructed.
            config.Save();
            // The new event folder is set before the processor is built, so its watcher sees only
            // this test's event.
            var log = Helpers.NewEventLog();
            var outcomes = new BlockingCollection<(string Name, EventArgs Args)>();
            var processor = new LogonProcessor();
            processor.LogonAPISuccess += (sender, e) => outcomes.Add(("LogonAPISuccess", e));
            processor.LogonAPIError += (sender, e) => outcomes.Add(("LogonAPIError", e));
            processor.LogonAPIException += (sender, e) => outcomes.Add(("LogonAPIException", e));
            processor.LogonExcluded += (sender, e) => outcomes.Add(("LogonExcluded", e));
            processor.LogonProcessorException += (sender, e) => outcomes.Add(("LogonProcessorException", e));

            Helpers.WriteEvent(log, 4624, "CORP", user, ip);

            // Only fails if a second outcome follows within half a second, so one event must bring
            // exactly one outcome.
            return Helpers.Only(outcomes);
        }

        private DomainLogonConfigData Config(string key = GatewayFixture.Key, string[] ips = null, string[] usernames = null)
        {
            // The blank second gateway must be skipped, since a second outcome would fail Only.
            return Helpers.Config(key, this.gateway.Port, new[] { "localhost", " " }, ips, usernames);
        }

        [Fact]
        public void ForwardsEachLogonToEveryNonBlankGateway()
        {
            var outcome = Outcome(this.Config());

            Assert.Equal("LogonAPISuccess", outcome.Name);
            var success = (LogonAPIResponseEventArgs)outcome.Args;
            Assert.Equal(HttpStatusCode.OK, success.Response.StatusCode);
            // APIHost is the gateway address joined with the saved port.
            Assert.Equal($"localhost:{this.gateway.Port}", success.APIHost);
            Assert.Equal("CORP\\alice", success.LogonEvent.Username);
            Assert.Equal("Gateway recorded CORP\\alice at 10.0.0.5", Helpers.Next(this.gateway.Recorded));
        }

        [Fact]
        public void ExcludedLogonsAreSentNowhere()
        {
            // In the verbatim pattern, \\ is a regex escape for one backslash, so the pattern
            // matches CORP\svc-backup.
            var config = this.Config(ips: new[] { "10.0.0.9" }, usernames: new[] { @"CORP\\svc.*" });

            var byIP = Outcome(config, ip: "10.0.0.9");
            Assert.Equal("LogonExcluded", byIP.Name);
            Assert.Equal("IP excluded", ((LogonExcludedEventArgs)byIP.Args).Reason);

            var byName = Outcome(config, user: "svc-backup");
            Assert.Equal("LogonExcluded", byName.Name);
            // The reason quotes the pattern as wrapped in ^( )$.
            Assert.Equal(@"Username excluded: matched pattern ^(CORP\\svc.*)$", ((LogonExcludedEventArgs)byName.Args).Reason);

            Assert.Equal("LogonAPISuccess", Outcome(config, user: "bob").Name);
            Assert.Equal("Gateway recorded CORP\\bob at 10.0.0.5", Helpers.Next(this.gateway.Recorded));
            // Only bob's logon reached the gateway; the two excluded ones left nothing in
            // Recorded.
            Assert.Empty(this.gateway.Recorded);
        }

        [Fact]
        public void FailuresRaiseTheirEvents()
        {
            var wrongKey = Outcome(this.Config(key: "wrong"));
            Assert.Equal("LogonAPIError", wrongKey.Name);
            Assert.Equal(HttpStatusCode.Unauthorized, ((LogonAPIResponseEventArgs)wrongKey.Args).Response.StatusCode);

            // A freshly freed port with nothing listening makes the send fail with an exception
            // rather than an HTTP reply. Helpers.Config is used because this.Config always sets
            // the fixture's port.
            var noGateway = Outcome(Helpers.Config(GatewayFixture.Key, Helpers.FreePort().ToString(), new[] { "localhost" }));
            Assert.Equal("LogonAPIException", noGateway.Name);
            Assert.StartsWith("Exception while sending logon for CORP\\alice to localhost:", ((LogonAPIExceptionEventArgs)noGateway.Args).Message);

            var invalidPattern = Outcome(this.Config(usernames: new[] { "(" }));
            Assert.Equal("LogonProcessorException", invalidPattern.Name);
            // "(" is an unclosed group, so building its regex throws ArgumentException, and the
            // processor reports that instead of sending.
            Assert.Contains("ArgumentException", ((LogonProcessorExeceptionEventArgs)invalidPattern.Args).Reason);
            // None of the three failing logons was recorded.
            Assert.Empty(this.gateway.Recorded);
        }

        [Fact]
        public void AllowInsecureSSLAcceptsAnyCertificateFromTheGatewaysOnly()
        {
            var config = Helpers.Config(gateways: new[] { "localhost" });
            config.AllowInsecureSSL = true;
            config.Save();
            Helpers.NewEventLog();
            // The callback is a process-wide static. Clearing it before and after keeps other
            // tests from seeing this setting and shows that the processor set it.
            ServicePointManager.ServerCertificateValidationCallback = null;

            // Building the processor is enough to install the callback; no event is written.
            new LogonProcessor();

            var callback = ServicePointManager.ServerCertificateValidationCallback;
            // The saved gateway host is accepted despite chain errors, even though port 8443
            // differs from the saved 443; another host is refused.
            Assert.True(callback(WebRequest.Create("https://localhost:8443/api/domainservice/logon"), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(callback(WebRequest.Create("https://other.example/"), null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            ServicePointManager.ServerCertificateValidationCallback = null;
        }
    }
}
