// Stand-in for Rebex (see Rebex.csproj): the log writer interface that the sessions write their protocol log to,
// and a writer to a file.
using System;
using System.IO;
using System.Text;

namespace Rebex
{
    public enum LogLevel
    {
        Verbose = 0,
        Debug = 10,
        Info = 20,
        Error = 40,
        Off = 100
    }

    public interface ILogWriter
    {
        LogLevel Level { get; set; }
        void Write(LogLevel level, Type objectType, int objectId, string area, string message);
        void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length);
    }

    /// <summary>Appends each message at or above its level to a text file.</summary>
    public class FileLogWriter : ILogWriter
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public FileLogWriter(string path, LogLevel level)
        {
            _path = path;
            Level = level;
        }

        public LogLevel Level { get; set; }

        public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            if (level < Level) return;
            lock (_lock)
            {
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {objectType?.Name}({objectId}) {area}: {message}{Environment.NewLine}");
            }
        }

        public void Write(LogLevel level, Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
        {
            Write(level, objectType, objectId, area, message + " " + Encoding.UTF8.GetString(buffer, offset, length));
        }
    }

    /// <summary>Hands a MailKit protocol log on to an ILogWriter: each line sent or received is one message.</summary>
    internal class ProtocolLogWriter : MailKit.IProtocolLogger
    {
        private readonly Func<ILogWriter> _writer;
        private readonly Type _type;
        private readonly int _id;

        public ProtocolLogWriter(Func<ILogWriter> writer, Type type, int id)
        {
            _writer = writer;
            _type = type;
            _id = id;
        }

        public MailKit.IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

        public void LogConnect(Uri uri)
        {
            _writer()?.Write(LogLevel.Info, _type, _id, "Info", "Connected to " + uri);
        }

        public void LogClient(byte[] buffer, int offset, int count)
        {
            Log("Command", buffer, offset, count);
        }

        public void LogServer(byte[] buffer, int offset, int count)
        {
            Log("Response", buffer, offset, count);
        }

        private void Log(string area, byte[] buffer, int offset, int count)
        {
            var w = _writer();
            if (w == null || w.Level > LogLevel.Debug) return;
            // Secrets (the login's password) are not written.
            var text = Encoding.UTF8.GetString(buffer, offset, count);
            if (area == "Command" && AuthenticationSecretDetector != null)
            {
                foreach (var s in AuthenticationSecretDetector.DetectSecrets(buffer, offset, count))
                {
                    text = Encoding.UTF8.GetString(buffer, offset, s.StartIndex - offset) + "********" +
                           Encoding.UTF8.GetString(buffer, s.StartIndex + s.Length, offset + count - s.StartIndex - s.Length);
                }
            }
            w.Write(LogLevel.Debug, _type, _id, area, text.TrimEnd('\r', '\n'));
        }

        public void Dispose()
        {
        }
    }
}
