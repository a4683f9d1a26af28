/*
 * Writes trace output as plain text blocks through an EventSchemaTraceListener subclass. Every
 * override turns its arguments into one string and passes it to Log. Log adds a header with the
 * upper-case event type, the local time and the client address of the current web request, then
 * writes the block straight to the base listener's Writer. Outside a request the address part is
 * empty.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Web;

namespace Enterprise.Spotlight.Web.Source.HttpModule
{
    public class LogSchemaTraceListener : EventSchemaTraceListener
    {
        /// <summary>
        /// The defaults give a 64 KB buffer, unlimited sequential files, files of about 10 MB and a
        /// file count of ten, all passed to the base listener unchanged.
        /// </summary>
        public LogSchemaTraceListener(
            string fileName,
            string name,
            int bufferSize = 65536,
            TraceLogRetentionOption logRetentionOption = TraceLogRetentionOption.UnlimitedSequentialFiles,
            long maximumFileSize = 10240000,
            int maximumNumberOfFiles = 10
        ) : base(
            fileName,
            name,
            bufferSize,
            logRetentionOption,
            maximumFileSize,
            maximumNumberOfFiles
        ) { }
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            // With no args the format text is logged as is, so braces in it are never parsed; with
            // args, "id {0}" and 42 give "id 42" under the invariant culture.
            var message = (args == null)
                ? format
                : string.Format(CultureInfo.InvariantCulture, format, args);
            this.Log(message, eventType);
        }
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            this.Log(message, eventType);
        }
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            if (data == null)
                return;
            this.Log(data.ToString(), eventType);
        }
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            // Each item goes on its own line and a null item gives an empty line; a null or empty
            // array logs nothing.
            if (data == null || data.Length == 0)
                return;
            var str = new StringBuilder();
            foreach (object o in data)
                str.AppendLine(o?.ToString());
            this.Log(str.ToString(), eventType);
        }
        public override void TraceTransfer(TraceEventCache eventCache, string source, int id, string message, Guid relatedActivityId)
        {
            // The related activity id is dropped; only the message is logged, under the Transfer
            // type.
            this.Log(message, TraceEventType.Transfer);
        }
        public override void Fail(string message, string detailMessage)
        {
            var str = new StringBuilder();
            str.AppendLine(message);
            str.AppendLine(detailMessage);
            // Message and detail go on two lines and are logged as Information, not as an error.
            this.Log(str.ToString(), TraceEventType.Information);
        }
        public override void WriteLine(string message)
        {
            this.Log(message, TraceEventType.Information);
        }
        public override void Write(string message)
        {
            this.Log(message, TraceEventType.Information);
        }
        public void Log(string message, TraceEventType eventType = TraceEventType.Information)
        {
            // Null or empty messages write nothing, not even the header.
            if (string.IsNullOrEmpty(message)) return;
            var ipAddress = string.Empty;
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                // The forwarded-for header is tried first, then REMOTE_ADDR, then UserHostAddress,
                // each only when the one before is null or empty.
                ipAddress = HttpContext.Current.Request.ServerVariables.Get("HTTP_X_FORWARDED_FOR");
                if (string.IsNullOrEmpty(ipAddress))
                    ipAddress = HttpContext.Current.Request.ServerVariables.Get("REMOTE_ADDR");
                if (string.IsNullOrEmpty(ipAddress))
                    ipAddress = HttpContext.Current.Request.UserHostAddress;
            }
            var str = new StringBuilder();
            str.AppendLine("============================");
            // The header reads like "WARNING - time : address", with the local time as MM/dd/yyyy
            // HH:mm:ss.
            str.AppendLine(string.Format(
                "{0} - {1} : {2}",
                eventType.ToString().ToUpper(),
                DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"),
                ipAddress
            ));
            str.AppendLine(message);
            str.AppendLine("---------------------------");
            str.AppendLine(string.Empty);
            Writer.Write(str.ToString());
        }
    }
}
