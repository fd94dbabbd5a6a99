using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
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

            if (Config.AllowInsecureSSL)
            {
                ServicePointManager.ServerCertificateValidationCallback += delegate { return true; };
            }

            InitializeComponent();
        }

        public LogonProcessor(IContainer container)
        {
            Config = DomainLogonConfigData.LoadOrDefault();

            if (Config.AllowInsecureSSL)
            {
                ServicePointManager.ServerCertificateValidationCallback += delegate { return true; };
            }

            container.Add(this);

            InitializeComponent();
        }

        private void LogonListener_Logon(object sender, LogonEventArgs e)
        {
            try
            {
                ProcessLogon(e);
            }
            catch (Exception exception)
            {
                LogonProcessorException(this, new LogonProcessorExeceptionEventArgs()
                {
                    Logon = e,
                    Reason = exception.ToString()
                });
            }
        }

        private void ProcessLogon(LogonEventArgs e)
        {
            var excludedIP = Config.ExcludeIP(e.IPAddress);
            if (excludedIP != null)
            {
                LogonExcluded(this, new LogonExcludedEventArgs()
                {
                    Logon = e,
                    Reason = $"IP excluded"
                });

                return;
            }

            var excludedUsername = Config.ExcludeUsername(e.Username);
            if (excludedUsername != null)
            {
                LogonExcluded(this, new LogonExcludedEventArgs()
                {
                    Logon = e,
                    Reason = $"Username excluded: matched pattern {excludedUsername}"
                });

                return;
            }

            foreach (var gateway in Config.GatewayAddresses)
            {
                if (gateway.Trim().Equals(""))
                {
                    continue;
                }

                string host = $"{gateway}:{Config.GatewayPort}";

                Console.WriteLine($"Sending to host {host}");

                Client apiClient = new QuaneTia.LogonAPI.Client.Client(host, Config.GatewayAPIKey);

                apiClient.LogonAsync(e.Username, e.IPAddress).ContinueWith(task =>
                {
                    HttpResponseMessage response = new HttpResponseMessage();

                    try
                    {
                        try
                        {
                            response = task.Result;
                        }
                        catch (AggregateException exception)
                        {
                            throw exception.Flatten().InnerExceptions[0];
                        }
                    }
                    catch (Exception exception)
                    {
                        List<string> messageParts = new List<string>();

                        Exception innerException = exception.InnerException;
                        while (innerException != null)
                        {
                            if (!string.IsNullOrEmpty(innerException.Message))
                            {
                                messageParts.Add(innerException.Message);
                            }

                            innerException = innerException.InnerException;
                        }

                        string innerMessage = string.Join("\n    ", messageParts);

                        LogonAPIException(this, new LogonAPIExceptionEventArgs()
                        {
                            APIHost = host,
                            LogonEvent = e,
                            Message = $"Exception while sending logon for {e.Username} to {host}:\n    {innerMessage}",
                            Exception = exception
                        });

                        return;
                    }

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        LogonAPISuccess(this, new LogonAPIResponseEventArgs()
                        {
                            APIHost = host,
                            LogonEvent = e,
                            Response = response
                        });
                    }
                    else
                    {
                        LogonAPIError(this, new LogonAPIResponseEventArgs()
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
