using System;
using System.Collections.Generic;
using Rebex;

namespace FileTransferConnector
{
    /// <summary>
    /// Keeps the log of the latest connection in memory, one row (Line, Timestamp, Info, Message) per message, for the
    /// LatestLog table. The connector keeps one per user in the connector and user scoped store and clears it at each
    /// connection.
    /// </summary>
    public class RebexLogWriter : ILogWriter
    {
        private readonly List<object[]> _messages = new List<object[]>();

        public LogLevel Level { get; set; } = LogLevel.Debug;

        /// <summary>A copy of the rows, so that a table can be written while the client still logs.</summary>
        public IList<object[]> Messages
        {
            get
            {
                lock (_messages) return _messages.ToArray();
            }
        }

        public void Clear()
        {
            lock (_messages) _messages.Clear();
        }

        /// <summary>A message of the connector's own, under its area.</summary>
        public void Write(string area, string message)
        {
            Add(area, message);
        }

        public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            if (level < Level) return;
            Add($"{level} {objectType?.Name}({objectId}) {area}", message);
        }

        public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
        {
            Write(level, objectType, objectId, area, message);
        }

        private void Add(string info, string message)
        {
            lock (_messages) _messages.Add(new object[] { _messages.Count + 1, DateTime.Now, info, message });
        }
    }
}
