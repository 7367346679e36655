using System.IO;
using System.Text;
using APIConnectorInterfaces.Interfaces;

namespace APIConnectorInterfaces.Helpers
{
    /// <summary>
    /// File reading that works while another process has the file open for writing.
    /// </summary>
    public class Files
    {
        protected Files()
        {
        }

        /// <summary>
        /// Text read by ReadFileToText: Item1 the text, Item2 true when reading stopped early
        /// (at maxChars or on cancel). Converts to string implicitly.
        /// </summary>
        public sealed class TextReadResult
        {
            public TextReadResult(string text, bool truncated)
            {
                Item1 = text;
                Item2 = truncated;
            }

            public string Item1 { get; }

            public bool Item2 { get; }

            public static implicit operator string(TextReadResult result) => result?.Item1;

            public override string ToString() => Item1;
        }

        /// <summary>
        /// Reads at most maxChars characters (encoding detected, UTF-8 by default), reporting
        /// progress and stopping when progress is cancelled. The stream is left open.
        /// </summary>
        public static TextReadResult ReadFileToText(Stream stream, int maxChars, IProgress progress)
        {
            var sb = new StringBuilder();
            var buffer = new char[8192];
            bool truncated = false;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, buffer.Length, leaveOpen: true))
            {
                while (true)
                {
                    if (progress != null && progress.Cancelled)
                    {
                        truncated = true;
                        break;
                    }
                    int wanted = System.Math.Min(buffer.Length, maxChars - sb.Length);
                    if (wanted <= 0)
                    {
                        truncated = reader.Peek() >= 0;
                        break;
                    }
                    int read = reader.Read(buffer, 0, wanted);
                    if (read == 0)
                        break;
                    sb.Append(buffer, 0, read);
                    progress?.Set(maxChars, sb.Length, $"Read {sb.Length} of at most {maxChars} characters.");
                }
            }
            return new TextReadResult(sb.ToString(), truncated);
        }

        /// <summary>
        /// Opens for reading and lets other processes keep reading, writing or deleting.
        /// </summary>
        public static FileStream GetFileStreamEvenIfOpen(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public static byte[] ReadFileEvenIfOpen(string path)
        {
            using (var stream = GetFileStreamEvenIfOpen(path))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Encoding from the byte order mark, UTF-8 otherwise.
        /// </summary>
        public static string ReadTextFileEvenIfOpen(string path)
        {
            using (var stream = GetFileStreamEvenIfOpen(path))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                return reader.ReadToEnd();
        }
    }
}
