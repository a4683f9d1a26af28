// Stand-in for the .NET Framework's System.Diagnostics.EventSchemaTraceListener and
// TraceLogRetentionOption, which Mono's System.Core lacks. Compiled into the module's assembly off
// Windows only; it writes to the file it is given and rolls to a next file past the maximum size.
using System.IO;
using System.Text;

namespace System.Diagnostics
{
    /// <summary>
    /// How the listener keeps its files; the module uses unlimited sequential files only.
    /// </summary>
    public enum TraceLogRetentionOption
    {
        UnlimitedSequentialFiles = 0
    }

    /// <summary>
    /// A trace listener whose Writer appends to fileName, then to fileName_1, fileName_2, ... once
    /// a file would grow past maximumFileSize bytes.
    /// </summary>
    public class EventSchemaTraceListener : TextWriterTraceListener
    {
        public EventSchemaTraceListener(string fileName, string name, int bufferSize,
            TraceLogRetentionOption logRetentionOption, long maximumFileSize, int maximumNumberOfFiles)
            : base(new RollingWriter(fileName, bufferSize, maximumFileSize), name)
        {
        }

        private class RollingWriter : TextWriter
        {
            private readonly string fileName;
            private readonly int bufferSize;
            private readonly long maximumFileSize;
            private StreamWriter current;
            private long written;
            private int index;

            public RollingWriter(string fileName, int bufferSize, long maximumFileSize)
            {
                this.fileName = fileName;
                this.bufferSize = bufferSize;
                this.maximumFileSize = maximumFileSize;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                this.Write(value.ToString());
            }

            public override void Write(string value)
            {
                int count = this.Encoding.GetByteCount(value ?? string.Empty);
                if (this.current != null && this.written > 0 && this.written + count > this.maximumFileSize)
                {
                    this.current.Dispose();
                    this.current = null;
                    this.index++;
                }
                if (this.current == null)
                {
                    string path = this.index == 0 ? this.fileName : Path.Combine(
                        Path.GetDirectoryName(this.fileName),
                        $"{Path.GetFileNameWithoutExtension(this.fileName)}_{this.index}{Path.GetExtension(this.fileName)}");
                    var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                    this.written = stream.Length;
                    this.current = new StreamWriter(stream, new UTF8Encoding(false), this.bufferSize);
                }
                this.current.Write(value);
                this.written += count;
            }

            public override void Flush()
            {
                this.current?.Flush();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    this.current?.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
