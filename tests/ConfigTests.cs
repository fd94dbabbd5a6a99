/*
 * Saves and reloads the settings file, and checks the fallback to defaults when the file is
 * missing or malformed. It also checks how username patterns and excluded addresses are matched,
 * and how the IP address list is parsed.
 */
using System;
using System.IO;
using QuaneTia.DomainLogon.Config;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SaveThenLoadGivesBackEverySetting()
        {
            // Every field gets a value unlike its default, such as port 8443 rather than 443 and
            // insecure SSL on, so a load that fell back to defaults would fail.
            var config = Helpers.Config("secret", "8443", new[] { "gw1", "gw2" }, new[] { "10.0.0.1" }, new[] { "svc.*" });
            config.AllowInsecureSSL = true;
            // A shorter save must not leave bytes of the longer one before it behind.
            Helpers.Config(new string('x', 500)).Save();
            config.Save();

            var loaded = DomainLogonConfigData.LoadOrDefault();

            Assert.Equal("secret", loaded.GatewayAPIKey);
            Assert.Equal("8443", loaded.GatewayPort);
            Assert.Equal(new[] { "gw1", "gw2" }, loaded.GatewayAddresses);
            Assert.Equal(new[] { "10.0.0.1" }, loaded.IPAddressExclusions);
            Assert.Equal(new[] { "svc.*" }, loaded.UsernameExclusions);
            Assert.True(loaded.AllowInsecureSSL);

            // A save that fails to write the file tells its caller.
            Assert.Throws<InvalidOperationException>(() => Helpers.Config("key\uD800").Save());
        }

        [Fact]
        public void LoadOrDefaultFallsBackWhenFileIsMissingOrMalformed()
        {
            var file = DomainLogonConfigData.GetConfigurationFilename();
            // Saving first makes the file and its folder exist, so deleting the file leaves
            // exactly the missing-file case.
            Helpers.Config("secret").Save();
            File.Delete(file);
            AssertDefault(DomainLogonConfigData.LoadOrDefault());

            // Truncated XML with an unclosed element, for the malformed case.
            File.WriteAllText(file, "<Data><GatewayAPIKey>");
            AssertDefault(DomainLogonConfigData.LoadOrDefault());
        }

        private static void AssertDefault(DomainLogonConfigData config)
        {
            Assert.Equal("", config.GatewayAPIKey);
            Assert.Equal("443", config.GatewayPort);
            Assert.Empty(config.GatewayAddresses);
            Assert.False(config.AllowInsecureSSL);
        }

        [Fact]
        public void ExcludeUsernameMatchesWholeNameInAnyCaseAndSkipsBlanks()
        {
            var config = Helpers.Config(usernames: new[] { "  ", "admin|svc.*" });

            // The pattern is wrapped in ^( )$, and the group keeps both alternatives anchored;
            // without it, svc.*$ alone would match "my-svc". Matching ignores case, so ADMIN and
            // SvcBackup match.
            Assert.Equal("^(admin|svc.*)$", config.ExcludeUsername("ADMIN").ToString());
            Assert.NotNull(config.ExcludeUsername("SvcBackup"));
            // Because of the anchors, admin does not match the longer administrator.
            Assert.Null(config.ExcludeUsername("administrator"));
            Assert.Null(config.ExcludeUsername("my-svc"));
            // The blank "  " entry yields no regex, which leaves one.
            Assert.Single(config.UsernameExclusionRegexs);
        }

        [Fact]
        public void ExcludeIPMatchesExactly()
        {
            var config = Helpers.Config(ips: new[] { "10.0.0.1" });

            Assert.Equal("10.0.0.1", config.ExcludeIP("10.0.0.1"));
            Assert.Null(config.ExcludeIP("10.0.0.10"));
            Assert.Null(config.ExcludeIP("10.0.0.01"));
        }

        [Theory]
        [InlineData("1.2.3")]
        [InlineData("1.2.3.256")]
        [InlineData("01.2.3.4")]
        public void IPAddressesRejectsWhatIsNotADottedQuad(string invalid)
        {
            // A blank entry beside a valid one does not make the list throw.
            Assert.Equal("10.0.0.1", Helpers.Config(ips: new[] { "10.0.0.1", " " }).IPAddresses[0].ToString());
            // xUnit's Throws needs the exact type, so the parser must throw Exception itself, not
            // a subclass, for three parts, an octet over 255 or a leading zero.
            Assert.Throws<Exception>(() => Helpers.Config(ips: new[] { "10.0.0.1", invalid }).IPAddresses);
        }
    }
}
