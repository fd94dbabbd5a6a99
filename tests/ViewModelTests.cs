/*
 * Opens the settings view model over a saved file and checks how its text fields show and split
 * the lists. An invalid edit must clear its own flag and IsValid, and valid edits must save back.
 */
using System;
using System.Collections.Generic;
using QuaneTia.DomainLogon.Config;
using QuaneTia.DomainLogon.Config.UI;
using Xunit;

namespace Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void OpensWithTheSavedSettingsAndSavesWhatIsEdited()
        {
            Helpers.Config("secret", "443", new[] { "gw1", "gw2" }, new[] { "10.0.0.1" }, new[] { "svc.*" }).Save();

            var model = new MainWindowViewModel();

            Assert.Equal("secret", model.GatewayAPIKey);
            // Lists show one entry per line, joined by \n.
            Assert.Equal("gw1\ngw2", model.GatewayAddresses);
            Assert.Equal("10.0.0.1", model.IPAddressExclusions);
            Assert.Equal("svc.*", model.UsernameExclusions);
            Assert.True(model.IsValid);

            model.GatewayAddresses = "";
            Assert.False(model.IsValid);
            // The text is split on \r\n and each line trimmed: " gw3 ", "", "gw4", "" become gw3,
            // "", gw4, "". Blank lines are kept, and the field is still valid.
            model.GatewayAddresses = " gw3 \r\n\r\ngw4\r\n";
            Assert.True(model.IsValid);
            model.AllowInsecureSSL = true;
            model.Data.Save();

            var saved = DomainLogonConfigData.LoadOrDefault();
            Assert.Equal(new[] { "gw3", "", "gw4", "" }, saved.GatewayAddresses);
            Assert.True(saved.AllowInsecureSSL);
            Assert.Equal("secret", saved.GatewayAPIKey);
        }

        [Theory]
        [InlineData("GatewayAPIKeyIsValid")]
        [InlineData("GatewayAddressesIsValid")]
        [InlineData("IPAddressExclusionsIsValid")]
        [InlineData("UsernameExclusionsIsValid")]
        public void AnInvalidFieldTurnsItsFlagAndIsValidFalse(string flag)
        {
            Helpers.Config("secret", "443", new[] { "gw1" }).Save();
            var model = new MainWindowViewModel();
            var changed = new List<string>();
            model.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            var edits = new Dictionary<string, Action>
            {
                { "GatewayAPIKeyIsValid", () => model.GatewayAPIKey = "  " },
                { "GatewayAddressesIsValid", () => model.GatewayAddresses = "\r\n " },
                { "IPAddressExclusionsIsValid", () => model.IPAddressExclusions = "10.0.0.1\r\n10.0.0.256" },
                { "UsernameExclusionsIsValid", () => model.UsernameExclusions = "(" }
            };

            edits[flag]();

            // The flag named by the theory data is read by reflection.
            Assert.False((bool)typeof(MainWindowViewModel).GetProperty(flag).GetValue(model));
            Assert.False(model.IsValid);
            // The notices must be exactly the flag and then IsValid, in that order; none is raised
            // for the edited property itself.
            Assert.Equal(new[] { flag, "IsValid" }, changed);
        }
    }
}
