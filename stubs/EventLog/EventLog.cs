// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono lacks.
// It reads a stand-in event store: the folder that EVENTLOG_STORE names (default /tmp/eventlog),
// one text file per log with the log name as its path, one event a line:
// UTC time (ISO 8601) TAB provider TAB level TAB message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }

        internal string Query { get; }

        public bool ReverseDirection { get; set; }
    }

    public class EventRecord
    {
        private readonly string message;

        internal EventRecord(string logName, string line)
        {
            string[] fields = line.Split('\t');
            LogName = logName;
            TimeCreated = DateTime.Parse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
            ProviderName = fields[1];
            LevelDisplayName = fields[2];
            message = fields[3];
        }

        public string LogName { get; }

        public DateTime? TimeCreated { get; }

        internal string ProviderName { get; }

        public string LevelDisplayName { get; }

        public string FormatDescription()
        {
            return message;
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> events;

        /// <summary>
        /// Applies the query's two conditions: System/TimeCreated/@SystemTime >= a bound, and
        /// System/Provider/@Name = a name. A log with no file throws, as a missing log does.
        /// </summary>
        public EventLogReader(EventLogQuery eventQuery)
        {
            string store = Environment.GetEnvironmentVariable("EVENTLOG_STORE") ?? "/tmp/eventlog";
            Match since = Regex.Match(eventQuery.Query, @"@SystemTime\s*>=\s*'([^.']+(\.\d{1,7})?)\d*Z'");
            Match provider = Regex.Match(eventQuery.Query, @"Provider/@Name\s*=\s*'([^']*)'");
            IEnumerable<EventRecord> records = File.ReadAllLines(System.IO.Path.Combine(store, eventQuery.Path))
                .Where(line => line.Length > 0)
                .Select(line => new EventRecord(eventQuery.Path, line))
                .Where(record => !since.Success || record.TimeCreated >= DateTime.Parse(since.Groups[1].Value + "Z", CultureInfo.InvariantCulture))
                .Where(record => !provider.Success || record.ProviderName == provider.Groups[1].Value);
            events = new Queue<EventRecord>(eventQuery.ReverseDirection ? records.Reverse() : records);
        }

        public EventRecord ReadEvent()
        {
            return events.Count > 0 ? events.Dequeue() : null;
        }

        public void Dispose()
        {
        }
    }
}
