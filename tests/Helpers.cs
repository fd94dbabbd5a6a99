/*
 * Shared test helpers: settings built over the defaults, a fresh event-log folder with XML events
 * written into it, timed takes from blocking queues, a free loopback port and paths under the
 * repository root. The fixture below runs the gateway program once for the Gateway collection and
 * passes its printed lines to the tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuaneTia.DomainLogon.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Helpers
    {
        /// <summary>
        /// Starts from the default settings and replaces the key, the port and the three lists. A
        /// null list becomes empty, and each array is copied into a new List.
        /// </summary>
        public static DomainLogonConfigData Config(string key = "key", string port = "443", string[] gateways = null,
            string[] ips = null, string[] usernames = null)
        {
            var config = DomainLogonConfigData.GetDefaultConfig();
            config.GatewayAPIKey = key;
            config.GatewayPort = port;
            config.GatewayAddresses = new List<string>(gateways ?? new string[0]);
            config.IPAddressExclusions = new List<string>(ips ?? new string[0]);
            config.UsernameExclusions = new List<string>(usernames ?? new string[0]);
            return config;
        }

        /// <summary>
        /// Points the event-log stand-in at a new folder, so each processor watches its own log.
        /// </summary>
        public static string NewEventLog()
        {
            // Each call gets a new GUID folder, so events from earlier tests never show up.
            // EventLogQuery reads EVENTLOG_DIR when it is built, so only processors created after
            // this call use the new folder, and so do child processes started after it, which
            // inherit the variable.
            var root = Path.Combine(Path.GetTempPath(), "eventlog-tests", Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("EVENTLOG_DIR", root);
            // This is the Security log's folder. The watcher creates it when enabled, and
            // WriteEvent needs it to exist.
            return Path.Combine(root, "Security");
        }

        public static void WriteEvent(string log, int eventID, string domain, string user, string ip)
        {
            // Each event is one uniquely named file. Its XML carries the EventID and the user,
            // domain and address fields the listener reports.
            File.WriteAllText(Path.Combine(log, Guid.NewGuid() + ".xml"),
                "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\">" +
                $"<System><EventID>{eventID}</EventID></System><EventData>" +
                $"<Data Name=\"TargetUserName\">{user}</Data><Data Name=\"TargetDomainName\">{domain}</Data>" +
                $"<Data Name=\"IpAddress\">{ip}</Data></EventData></Event>");
        }

        public static T Next<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out T next, TimeSpan.FromSeconds(20)), "nothing came");
            return next;
        }

        /// <summary>
        /// The next item, once no other follows it for half a second.
        /// </summary>
        public static T Only<T>(BlockingCollection<T> items)
        {
            var next = Next(items);
            // Half a second gives any second item time to arrive, so an extra outcome fails the
            // test.
            Thread.Sleep(500);
            Assert.Empty(items);
            return next;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped so that port is
            // left open for others to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Root(params string[] path)
        {
            // The tests run from tests/bin/CONFIGURATION/net48.
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // From tests/bin/Debug/net48, four parents up is the repository root, and
            // CONFIGURATION becomes Debug, the name of the folder the tests run from.
            return Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, Path.Combine(path).Replace("CONFIGURATION", bin.Parent.Name));
        }
    }

    /// <summary>
    /// Starts the gateway stand-in once for the tests that need it, and trusts its certificate.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        public const string Key = "gateway-test-key";
        /// <summary>
        /// The port is kept as text, as the settings hold it.
        /// </summary>
        public readonly string Port = Helpers.FreePort().ToString();
        /// <summary>
        /// These are the lines the gateway prints after it starts, one "Gateway recorded ..." per
        /// accepted logon.
        /// </summary>
        public readonly BlockingCollection<string> Recorded = new BlockingCollection<string>();
        private readonly Process process;

        public GatewayFixture()
        {
            var dll = Helpers.Root("stubs", "Gateway", "bin", "CONFIGURATION", "net10.0", "Gateway.dll");
            var started = new ManualResetEventSlim();
            this.process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {this.Port} {Key}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            this.process.OutputDataReceived += (sender, e) =>
            {
                // The listening line only signals readiness; every other line goes to Recorded.
                if (e.Data != null && e.Data.StartsWith("Gateway stand-in listening"))
                {
                    started.Set();
                }
                else if (e.Data != null)
                {
                    this.Recorded.Add(e.Data);
                }
            };
            this.process.BeginOutputReadLine();
            Assert.True(started.Wait(TimeSpan.FromSeconds(60)), "the gateway stand-in did not start");
            var crt = Path.Combine(Path.GetDirectoryName(dll), "localhost.crt");
            // Adds the gateway's certificate to the user's Mono trust store so HTTPS calls from
            // Mono processes accept it. This runs after startup because the gateway writes
            // localhost.crt on its first start.
            Process.Start(new ProcessStartInfo("cert-sync", $"--quiet --user \"{crt}\"") { UseShellExecute = false }).WaitForExit();
        }

        public void Dispose()
        {
            this.process.Kill();
        }
    }

    /// <summary>
    /// Tests marked [Collection("Gateway")] share one fixture, so the gateway starts once for all
    /// of them.
    /// </summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
