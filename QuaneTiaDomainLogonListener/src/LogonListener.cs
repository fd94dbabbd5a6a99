using System;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Xml.Linq;

namespace QuaneTia.DomainLogon.Listener
{
    public partial class LogonListener : Component
    {
        public const long WINDOWS_SUCCESSFUL_LOGON_EVENT_ID = 4624;

        public event EventHandler<LogonEventArgs> Logon;

        private EventLogWatcher Watcher;

        /// <summary>
        /// Used to instantiate a new listener, if running in a standalone process
        /// </summary>
        public LogonListener()
        {
            InitializeComponent();

            InitializeEventWatcher();
        }

        /// <summary>
        /// Used if the listener is being added as a container component
        /// </summary>
        /// <param name="container">Parent container</param>
        public LogonListener(IContainer container)
        {
            container.Add(this);

            InitializeComponent();

            InitializeEventWatcher();
        }

        protected void InitializeEventWatcher()
        {
            // Build query to listen for Windows successful logons.
            EventLogQuery query = new EventLogQuery(
                "Security",
                PathType.LogName,
                $"*[System[(EventID={WINDOWS_SUCCESSFUL_LOGON_EVENT_ID})]]"
            );

            // Add to local field
            Watcher = new EventLogWatcher(query);
            Watcher.EventRecordWritten += Watcher_EventRecordWritten;

            // Start listening
            Watcher.Enabled = true;
        }

        /// <summary>
        /// Event handler for when a relevant event has been logged by since EventLogWatcher was started
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">Includes the EventLogRecord for the occurring event</param>
        private void Watcher_EventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            // On a read error the watcher gives no record, only EventException: there is no sign-in to raise.
            if (e.EventRecord == null)
            {
                return;
            }

            var record = XDocument.Parse(e.EventRecord.ToXml());
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";

            var properties = record.Descendants(ns + "EventData").First().Descendants(ns + "Data");

            string ipAddress = properties.Single(property => property.Attribute("Name").Value.Equals("IpAddress")).Value;
            string domainName = properties.Single(property => property.Attribute("Name").Value.Equals("TargetDomainName")).Value;
            string username = properties.Single(property => property.Attribute("Name").Value.Equals("TargetUserName")).Value;

            Logon?.Invoke(this, new LogonEventArgs()
            {
                Original = e.EventRecord,
                Username = $"{domainName}\\{username}",
                IPAddress = ipAddress
            });
        }

        ~LogonListener()
        {
            Watcher.Dispose();
        }
    }
}
