// Stand-in for the Windows event log's EventLogQuery and PathType, for machines without them (Mono).
// The log that a query names is the folder $EVENTLOG_DIR/<log>; with EVENTLOG_DIR unset, the folder
// eventlog/<log> in the temporary folder. The query selects events by their EventID.
using System.IO;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    public class EventLogQuery
    {
        internal readonly string Folder;
        internal readonly string EventID;

        public EventLogQuery(string path, PathType pathType, string query)
        {
            var root = Environment.GetEnvironmentVariable("EVENTLOG_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "eventlog");
            }
            this.Folder = Path.Combine(root, path);
            this.EventID = Regex.Match(query, @"EventID=(\d+)").Groups[1].Value;
        }
    }
}
