// Stand-in for the Windows event log's EventLogWatcher, EventRecord and EventRecordWrittenEventArgs,
// for machines without them (Mono). One file in the query's folder is one event, holding the event's
// XML as Windows renders it. Once enabled, each file that appears afterwards and whose System/EventID
// is the one the query selects is raised once; files already there are not raised.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public class EventRecord
    {
        private readonly string xml;

        internal EventRecord(string xml)
        {
            this.xml = xml;
        }

        public string ToXml()
        {
            return this.xml;
        }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        public EventRecord EventRecord { get; internal set; }
    }

    public class EventLogWatcher : IDisposable
    {
        private readonly EventLogQuery query;
        private readonly HashSet<string> seen = new HashSet<string>();
        private Timer timer;

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            this.query = eventQuery;
        }

        public bool Enabled
        {
            set
            {
                lock (this.seen)
                {
                    if (value && this.timer == null)
                    {
                        Directory.CreateDirectory(this.query.Folder);
                        this.seen.UnionWith(Directory.GetFiles(this.query.Folder));
                        this.timer = new Timer(this.Poll, null, 100, 100);
                    }
                    else if (!value && this.timer != null)
                    {
                        this.timer.Dispose();
                        this.timer = null;
                    }
                }
            }
        }

        private void Poll(object state)
        {
            lock (this.seen)
            {
                if (this.timer == null)
                {
                    return;
                }

                foreach (var file in Directory.GetFiles(this.query.Folder).OrderBy(name => name))
                {
                    if (this.seen.Contains(file))
                    {
                        continue;
                    }

                    string xml;
                    XDocument record;
                    try
                    {
                        xml = File.ReadAllText(file);
                        record = XDocument.Parse(xml);
                    }
                    catch (Exception)
                    {
                        // Still being written: read it again on the next poll.
                        continue;
                    }

                    this.seen.Add(file);
                    if (record.Descendants().Any(e => e.Name.LocalName == "EventID" && e.Value.Trim() == this.query.EventID))
                    {
                        this.EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs() { EventRecord = new EventRecord(xml) });
                    }
                }
            }
        }

        public void Dispose()
        {
            this.Enabled = false;
        }
    }
}
