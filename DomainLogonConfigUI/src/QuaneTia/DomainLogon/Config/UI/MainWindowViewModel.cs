/*
 * Exposes a DomainLogonConfigData object, loaded on construction, to data binding through string
 * and bool properties. Multi-line text properties join the model's lists with newlines on read and
 * split them back with ProcessList on write, so the model holds one trimmed entry per line. Each
 * setter writes straight to the model and then raises PropertyChanged for the matching validity
 * property and for IsValid, which combines the four per-field checks. Two of those checks work by
 * reading a derived property on the model and treating any exception as invalid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using QuaneTia.DomainLogon.Config;

namespace QuaneTia.DomainLogon.Config.UI
{
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        #region Fields and Constructor

        public readonly DomainLogonConfigData Data;

        public MainWindowViewModel()
        {
            // LoadOrDefault supplies the model, and every property below reads and writes this one
            // instance.
            this.Data = DomainLogonConfigData.LoadOrDefault();

        }

        #endregion

        #region Model Backed Properties

        public string GatewayAPIKey
        {
            get => this.Data.GatewayAPIKey;

            set
            {
                // Unchanged values return early so no change events are raised when nothing was
                // edited.
                if (this.GatewayAPIKey == value)
                {
                    return;
                }

                this.Data.GatewayAPIKey = value;

                // Announcing the validity properties makes bindings on them re-read after each
                // edit.
                this.NotifyPropertyChanged("GatewayAPIKeyIsValid");
                this.NotifyPropertyChanged("IsValid");

            }
        }

        public string GatewayAddresses
        {
            get => string.Join("\n", this.Data.GatewayAddresses);

            set
            {

                // The comparison is against the joined form, so text like "a \nb" differs from a
                // stored "a\nb" and is processed again into trimmed entries.
                if (this.GatewayAddresses == value)
                {
                    return;
                }

                this.Data.GatewayAddresses = this.ProcessList(value);

                this.NotifyPropertyChanged("GatewayAddressesIsValid");
                this.NotifyPropertyChanged("IsValid");

            }
        }

        public bool AllowInsecureSSL
        {
            get => this.Data.AllowInsecureSSL;

            set
            {
                if (this.AllowInsecureSSL == value)
                {
                    return;
                }

                this.Data.AllowInsecureSSL = value;

                // This flag has no per-field check, so only IsValid is announced.
                this.NotifyPropertyChanged("IsValid");

            }
        }

        public string IPAddressExclusions
        {
            get => string.Join("\n", this.Data.IPAddressExclusions);

            set
            {
                if (this.IPAddressExclusions == value)
                {
                    return;
                }

                this.Data.IPAddressExclusions = this.ProcessList(value);

                this.NotifyPropertyChanged("IPAddressExclusionsIsValid");
                this.NotifyPropertyChanged("IsValid");

            }
        }

        public string UsernameExclusions
        {
            get => string.Join("\n", this.Data.UsernameExclusions);
            set
            {

                if (this.UsernameExclusions == value)
                {
                    return;
                }

                this.Data.UsernameExclusions = this.ProcessList(value);

                this.NotifyPropertyChanged("UsernameExclusionsIsValid");
                this.NotifyPropertyChanged("IsValid");

            }
        }

        #endregion

        #region Helper Methods

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String name)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Splits on '\n' and trims each piece, so "a\r\nb" yields ["a","b"]. Blank lines remain as
        /// empty entries, and empty input yields a single empty string.
        /// </summary>
        private List<string> ProcessList(string value)
        {
            return value.Split('\n').Select(s => s.Trim()).ToList();
        }


        #endregion

        #region Validation

        /// <summary>
        /// True only when all four field checks pass. AllowInsecureSSL never affects it.
        /// </summary>
        public bool IsValid { get => this.GatewayAddressesIsValid && this.GatewayAPIKeyIsValid && this.UsernameExclusionsIsValid && this.IPAddressExclusionsIsValid; }

        public bool IPAddressExclusionsIsValid
        {
            get
            {
                // The value is discarded: reading IPAddresses on the model is the check itself,
                // and any exception it throws marks the exclusions invalid.
                try
                {
                    var addresses = this.Data.IPAddresses;
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
        }

        public bool UsernameExclusionsIsValid
        {
            get
            {
                // Reading UsernameExclusionRegexs is the check in the same way, so any exception
                // it throws makes this false.
                try
                {
                    var regexs = this.Data.UsernameExclusionRegexs;
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
        }

        public bool GatewayAPIKeyIsValid
        {
            get
            {
                // A key made only of whitespace counts as missing.
                return !this.GatewayAPIKey.Trim().Equals("");

            }
        }

        public bool GatewayAddressesIsValid
        {
            get
            {
                Console.WriteLine(string.Join("\n", this.Data.GatewayAddresses));
                // Blank lines are allowed as long as at least one entry has non-whitespace text,
                // so ["", "gw1"] passes.
                return this.Data.GatewayAddresses.Any(s => !s.Trim().Equals(""));

            }
        }
        #endregion

        public string Version
        {
            // Reports the version of the process's entry assembly, which may differ from the
            // assembly that holds this class.
            get => Assembly.GetEntryAssembly().GetName().Version.ToString();
        }


    }


}
