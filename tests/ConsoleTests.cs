/*
 * Runs the console debug program under Mono against a fresh event log and the gateway program, and
 * writes two sign-in events. Its printed lines must show one forwarded logon and one excluded
 * logon, and then ENTER ends it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Tests
{
    [Collection("Gateway")]
    public class ConsoleTests
    {
        private readonly GatewayFixture gateway;

        public ConsoleTests(GatewayFixture gateway)
        {
            this.gateway = gateway;
        }

        /// <summary>
        /// Takes lines until every expected one has been seen, in any order, skipping the others;
        /// it fails once 20 seconds pass with no line.
        /// </summary>
        private static void WaitFor(BlockingCollection<string> lines, params string[] expected)
        {
            var seen = new List<string>();
            while (!expected.All(seen.Contains))
            {
                seen.Add(Helpers.Next(lines));
            }
        }

        [Fact]
        public void PrintsEachLogonAndOutcomeAndEndsOnEnter()
        {
            Helpers.Config(GatewayFixture.Key, this.gateway.Port, new[] { "localhost" }, new[] { "10.0.0.9" }).Save();
            var log = Helpers.NewEventLog();
            var exe = Helpers.Root("QuaneTiaDomainLogonConsoleDebug", "bin", "CONFIGURATION", "net48", "QuaneTiaDomainLogonConsoleDebug.exe");
            var program = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            var lines = new BlockingCollection<string>();
            // The null that marks the end of output is kept as an empty line.
            program.OutputDataReceived += (sender, e) => lines.Add(e.Data ?? "");
            program.BeginOutputReadLine();
            // The watcher ignores event files already present when it is enabled, so no event is
            // written before this line appears.
            WaitFor(lines, "Listening (ENTER to exit)");

            Helpers.WriteEvent(log, 4624, "CORP", "alice", "10.0.0.5");
            WaitFor(lines, "Listener got Logon: CORP\\alice at 10.0.0.5",
                $"Got API response from localhost:{this.gateway.Port}: OK: {{\"username\":\"CORP\\\\alice\",\"ip_address\":\"10.0.0.5\"}}");
            Assert.Equal("Gateway recorded CORP\\alice at 10.0.0.5", Helpers.Next(this.gateway.Recorded));

            Helpers.WriteEvent(log, 4624, "CORP", "bob", "10.0.0.9");
            WaitFor(lines, "Excluded logon for CORP\\bob at 10.0.0.9: IP excluded");

            program.StandardInput.WriteLine();
            // The program gets 20 seconds to exit after ENTER and must exit with code 0.
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(0, program.ExitCode);
        }
    }
}
