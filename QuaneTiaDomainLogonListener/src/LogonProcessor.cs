/*
 * Receives sign-ins from the owned LogonListener and sends each one to every configured gateway,
 * reporting each outcome through its public events. Both constructors load the configuration
 * before InitializeComponent runs, so Config is set before the designer wires LogonListener.Logon
 * to LogonListener_Logon. Sign-ins are first checked against IP and username exclusions, then sent
 * to each gateway in turn without waiting. Every gateway request reports back separately: success,
 * error status, or exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using QuaneTia.LogonAPI.Client;
using QuaneTia.DomainLogon.Config;

namespace QuaneTia.DomainLogon.Listener
{
    public partial class LogonProcessor : Component
    {
        public event EventHandler<LogonAPIResponseEventArgs> LogonAPISuccess;
        public event EventHandler<LogonAPIResponseEventArgs> LogonAPIError;
        public event EventHandler<LogonAPIExceptionEventArgs> LogonAPIException;
        public event EventHandler<LogonExcludedEventArgs> LogonExcluded;
        public event EventHandler<LogonProcessorExeceptionEventArgs> LogonProcessorException;

        private readonly DomainLogonConfigData Config;

        public LogonProcessor()
        {
            Config = DomainLogonConfigData.LoadOrDefault();

            // Each constructed instance adds its own handler to the process-wide
            // ServicePointManager callback; nothing here removes it on disposal.
            if (Config.AllowInsecureSSL)
            {
                ServicePointManager.ServerCertificateValidationCallback += AcceptCertificate;
            }

            InitializeComponent();
        }

        public LogonProcessor(IContainer container)
        {
            Config = DomainLogonConfigData.LoadOrDefault();

            if (Config.AllowInsecureSSL)
            {
                ServicePointManager.ServerCertificateValidationCallback += AcceptCertificate;
            }

            container.Add(this);

            InitializeComponent();
        }

        /// <summary>
        /// With AllowInsecureSSL, any certificate from a configured gateway is accepted; every other
        /// host in the process keeps the usual check.
        /// </summary>
        private bool AcceptCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            var request = sender as HttpWebRequest;
            // A chain with no errors passes for any host; otherwise only HttpWebRequest senders
            // whose host matches a trimmed gateway, ignoring case, are accepted, so " Api.Local "
            // matches a request to api.local.
            return errors == SslPolicyErrors.None || (request != null &&
                Config.GatewayAddresses.Any(gateway => gateway.Trim().Equals(request.RequestUri.Host, StringComparison.OrdinalIgnoreCase)));
        }

        private void LogonListener_Logon(object sender, LogonEventArgs e)
        {
            // Only synchronous failures in ProcessLogon land here; the request continuations run
            // after this handler returns, so this try does not cover them.
            try
            {
                ProcessLogon(e);
            }
            catch (Exception exception)
            {
                LogonProcessorException?.Invoke(this, new LogonProcessorExeceptionEventArgs()
                {
                    Logon = e,
                    Reason = exception.ToString()
                });
            }
        }

        private void ProcessLogon(LogonEventArgs e)
        {
            // The IP check comes before the username check, so a sign-in matching both is reported
            // once, with the IP reason.
            var excludedIP = Config.ExcludeIP(e.IPAddress);
            if (excludedIP != null)
            {
                LogonExcluded?.Invoke(this, new LogonExcludedEventArgs()
                {
                    Logon = e,
                    Reason = $"IP excluded"
                });

                return;
            }

            // The value returned by ExcludeUsername is placed in the reason text.
            var excludedUsername = Config.ExcludeUsername(e.Username);
            if (excludedUsername != null)
            {
                LogonExcluded?.Invoke(this, new LogonExcludedEventArgs()
                {
                    Logon = e,
                    Reason = $"Username excluded: matched pattern {excludedUsername}"
                });

                return;
            }

            foreach (var gateway in Config.GatewayAddresses)
            {
                // Blank or whitespace-only gateway entries are skipped; with no non-blank
                // gateways, an included sign-in raises no event at all.
                if (gateway.Trim().Equals(""))
                {
                    continue;
                }

                string host = $"{gateway}:{Config.GatewayPort}";

                Console.WriteLine($"Sending to host {host}");

                Client apiClient = new Client(host, Config.GatewayAPIKey);

                // Requests are not awaited, so the loop starts all gateways at once and their
                // events can arrive in any order, on other threads.
                apiClient.LogonAsync(e.Username, e.IPAddress).ContinueWith(task =>
                {
                    HttpResponseMessage response;

                    try
                    {
                        try
                        {
                            response = task.Result;
                        }
                        catch (AggregateException exception)
                        {
                            // Reading Result wraps failures in AggregateException; rethrowing the
                            // first flattened inner exception lets the outer catch report the real
                            // cause.
                            throw exception.Flatten().InnerExceptions[0];
                        }
                    }
                    catch (Exception exception)
                    {
                        List<string> messageParts = new List<string>();

                        // The outermost message is skipped when there is an inner one: an
                        // HttpRequestException wrapping a WebException wrapping a SocketException
                        // yields the WebException and SocketException messages only.
                        Exception innerException = exception.InnerException ?? exception;
                        while (innerException != null)
                        {
                            if (!string.IsNullOrEmpty(innerException.Message))
                            {
                                messageParts.Add(innerException.Message);
                            }

                            innerException = innerException.InnerException;
                        }

                        // The separator repeats the four-space indent used after the colon in
                        // Message, so each cause lines up on its own line.
                        string innerMessage = string.Join("\n    ", messageParts);

                        LogonAPIException?.Invoke(this, new LogonAPIExceptionEventArgs()
                        {
                            APIHost = host,
                            LogonEvent = e,
                            Message = $"Exception while sending logon for {e.Username} to {host}:\n    {innerMessage}",
                            Exception = exception
                        });

                        return;
                    }

                    // Only 200 OK counts as success; any other status, including 201 or 204,
                    // raises LogonAPIError.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        LogonAPISuccess?.Invoke(this, new LogonAPIResponseEventArgs()
                        {
                            APIHost = host,
                            LogonEvent = e,
                            Response = response
                        });
                    }
                    else
                    {
                        LogonAPIError?.Invoke(this, new LogonAPIResponseEventArgs()
                        {
                            APIHost = host,
                            LogonEvent = e,
                            Response = response
                        });
                    }
                });
            }
        }
    }
}
