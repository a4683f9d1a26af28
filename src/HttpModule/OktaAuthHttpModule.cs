/*
 * Guards requests under the storage URL. For each one it reads the encrypted session cookie,
 * checks its HMAC, decrypts it to a session file name, reads the user id from that file, checks
 * the file's age and asks a stored procedure whether the user may open the path. Settings come
 * from a .env file, loaded once per module instance in Init. Every refusal goes through Exit,
 * which logs, sets the status and ends the response; refusals answer 404 and unexpected exceptions
 * 500. The constructor adds one shared trace listener that writes under storage\logs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Enterprise.Spotlight.Web.Source.Encrypter;
using Enterprise.Spotlight.Web.Source.Utils.OpenSsl;
using Enterprise.Spotlight.Web.Source.Utils.Serialization;

namespace Enterprise.Spotlight.Web.Source.HttpModule
{
    public class OktaAuthHttpModule : IHttpModule
    {
        private const string TraceListenerName = "OktaAuthHttpModule";

        /// <summary>
        /// Static, so the check-and-add below is shared by every module instance in the application
        /// domain; later instances find the listener by name and reuse it.
        /// </summary>
        private static object _lock = new object();

        public OktaAuthHttpModule()
        {
            this.BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (System.Configuration.ConfigurationManager.AppSettings["BaseDirectory"] != null)
                this.BaseDirectory = System.Configuration.ConfigurationManager.AppSettings["BaseDirectory"];

            lock (_lock)
            {
                bool exists = false;
                foreach (TraceListener listener in Trace.Listeners)
                {
                    if (listener.Name == OktaAuthHttpModule.TraceListenerName)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    string logPath = Path.Combine(this.BaseDirectory, @"storage\logs\");
                    if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);
                    // A new GUID in the file name gives each added listener its own log file.
                    var schemaTraceListener = new LogSchemaTraceListener(
                        Path.Combine(logPath, string.Format("{0}_{1}.log", OktaAuthHttpModule.TraceListenerName, Guid.NewGuid())),
                        OktaAuthHttpModule.TraceListenerName
                    );
                    Trace.Listeners.Add(schemaTraceListener);
                    Trace.AutoFlush = true;
                }
            }
        }

        /// <summary>
        /// Root for the .env file, the logs folder and the session files; the BaseDirectory app
        /// setting overrides the application's base directory.
        /// </summary>
        public string BaseDirectory { get; set; }
        private Dictionary<string,string> EnvironmentSettings { get; set; }

        public void Init (HttpApplication context)
        {
            context.AuthenticateRequest += OnApplicationAuthenticateRequest;
            this.LoadEnvironmentSettings();
        }

        /// <summary>
        /// Reads KEY=VALUE lines from .env; a missing file leaves the dictionary empty, so every
        /// later setting read without a fallback ends the request with 500.
        /// </summary>
        private void LoadEnvironmentSettings()
        {
            this.EnvironmentSettings = new Dictionary<string, string>();
            string env = Path.Combine(this.BaseDirectory, ".env");
            if (!File.Exists(env))
                return;

            string[] content = File.ReadAllLines(env);
            foreach (string value in content)
            {
                // The split is at the first '=', so DB_PASSWORD="a=b" gives value a=b once the
                // quotes go; lines without '=' are skipped and repeated keys keep the last value.
                int index = value.IndexOf("=");
                if (index != -1)
                {
                    string key = value.Substring(0, index).Trim();
                    string setting = value.Substring(index + 1).Trim();
                    if ((setting.StartsWith("'") && setting.EndsWith("'"))
                        || (setting.StartsWith("\"") && setting.EndsWith("\"")))
                    {
                        setting = setting.Substring(1, setting.Length - 2);
                    }

                    // Doubled backslashes collapse, so 'C:\\data' becomes C:\data.
                    setting = setting.Replace(@"\\", @"\");
                    if (!this.EnvironmentSettings.ContainsKey(key))
                        this.EnvironmentSettings.Add(key, setting);
                    else
                        this.EnvironmentSettings[key] = setting;
                }
            }
        }

        /// <summary>
        /// For reference types the default fallback is null, so a missing key sets status 500 and
        /// ends the response; value types fall back to their default, such as false for bool.
        /// </summary>
        private T GetSetting<T> (string key, T fallback = default (T))
        {
            if (!this.EnvironmentSettings.ContainsKey(key))
            {
                if (fallback == null)
                {
                    HttpContext.Current.Response.StatusCode = 500;
                    HttpContext.Current.Response.End();
                }
                return fallback;
            }

            // Text is converted with the invariant culture, so "120" becomes int 120 and "true"
            // becomes bool true; text that does not convert throws.
            return (T)TypeDescriptor.GetConverter(typeof(T))
                .ConvertFromInvariantString(this.EnvironmentSettings[key]);
        }

        public void OnApplicationAuthenticateRequest(Object sender, EventArgs e)
        {
            try
            {
                // Only paths starting with STORAGE_URL, compared without regard to case, are
                // checked; every other request passes untouched.
                if (!HttpContext.Current.Request.Path
                    .StartsWith(this.GetSetting("STORAGE_URL", "/assets/storage/"), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The cookie name is APP_NAME in lower case plus "_session", so MyApp gives
                // myapp_session.
                var cookie = HttpContext.Current.Request.Cookies[$"{this.GetSetting<string>("APP_NAME").ToLower()}_session"];
                if (cookie == null)
                {
                    this.Exit(404, $"No session cookie for request '{HttpContext.Current.Request.Path}'", TraceType.Debug);
                    return;
                }

                // The cookie is URL-decoded, Base64-decoded to ASCII text and read as JSON into
                // the three payload fields.
                SessionPayload payload = JsonSerialization.Deserialize<SessionPayload>(
                    Base64.Decode(HttpUtility.UrlDecode(cookie.Value))
                );

                var value = Convert.FromBase64String(payload.Value);
                // The first seven characters of APP_KEY are dropped and the rest is Base64-decoded
                // into the key used for both HMAC and AES.
                var key = Convert.FromBase64String(this.GetSetting<string>("APP_KEY").Substring(7));
                var iv = Convert.FromBase64String(payload.Iv);
                // The MAC is checked before decryption, so a cookie with a wrong or empty mac
                // never reaches Decrypt.
                if (!IsValidMac(payload, key))
                {
                    this.Exit(404, $"Invalid session cookie MAC for request '{HttpContext.Current.Request.Path}'", TraceType.Debug);
                    return;
                }
                // Every U+0008 character is removed from the decrypted text before it is used as a
                // file name.
                string text = Decrypt.DecryptStringFromBytesAes(value, key, iv).Replace("\x08", "");

                // The decrypted text names a file under storage\framework\sessions in the base
                // directory.
                string session = Path.Combine(
                    string.Format(@"{0}\storage\framework\sessions\", this.BaseDirectory),
                    text
                );

                if (!File.Exists(session))
                {
                    this.Exit(404, $"Session file '{session}' does not exist", TraceType.Debug);
                    return;
                }

                var sessionText = File.ReadAllText(session);
                // The first "i:" up to the next ';' is read as the user id: in ...;i:42;... the
                // group is "42"; with no match the group is empty and TryParse fails.
                var regex = new Regex(@"i:(.*?);");
                var match = regex.Match(sessionText);

                var userId = 0;
                if (!Int32.TryParse(match.Groups[1].Value, out userId))
                {
                    this.Exit(404, $"Failed to find userId in session file '{session}'", TraceType.Debug);
                    return;
                }

                // A session expires when its file was last written more than SESSION_LIFETIME
                // minutes ago (default 120): written 150 minutes ago is refused, 90 minutes ago
                // passes.
                if (DateTime.Now.AddMinutes(this.GetSetting<int>("SESSION_LIFETIME", 120) * -1) > File.GetLastWriteTime(session))
                {
                    this.Exit(404, $"UserId of {userId} | Session '{text}' has expired", TraceType.Debug);
                    return;
                }

                // Denial also answers 404, like every other refusal, but is logged as a warning
                // whatever APP_DEBUG says.
                if (!this.pr_Profile_Asset_HasAccess(userId, HttpContext.Current.Request.Path))
                {
                    this.Exit(404, $"UserId of {userId} does not have access to url '{HttpContext.Current.Request.Path}'", TraceType.Warn);
                }
            }
            catch (ThreadAbortException)
            {
                // Do nothing, the response has already been ended
            }
            catch (Exception ex)
            {
                // Any other failure, such as bad Base64, bad JSON or a failed decryption, answers
                // 500 and logs the full exception.
                this.Exit(500, ex.ToString(), TraceType.Error);
            }
        }

        /// <summary>
        /// Recomputes HMAC-SHA256 over the Iv and Value strings as they appear in the cookie, not
        /// their decoded bytes, and compares its lower-case hex with Mac ignoring case.
        /// </summary>
        private static bool IsValidMac(SessionPayload payload, byte[] key)
        {
            if (string.IsNullOrEmpty(payload.Mac))
                return false;
            byte[] hash;
            using (var hmac = new HMACSHA256(key))
                hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload.Iv + payload.Value));
            string expected = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            string actual = payload.Mac.ToLowerInvariant();
            // The length difference seeds diff and the loop visits every shared position without
            // stopping early, so any mismatch, a different length included, leaves diff non-zero.
            int diff = expected.Length ^ actual.Length;
            for (int i = 0; i < expected.Length && i < actual.Length; i++)
                diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        /// <summary>
        /// Response.End can raise ThreadAbortException, which OnApplicationAuthenticateRequest
        /// catches and ignores.
        /// </summary>
        private void Exit (int code = 500, string message = null, TraceType type = TraceType.Info)
        {
            if (!string.IsNullOrEmpty(message)) {
                switch (type)
                {
                    case TraceType.Debug:
                        // Debug messages are logged only when APP_DEBUG is true; a missing APP_DEBUG
                        // reads as false.
                        if (this.GetSetting<bool>("APP_DEBUG"))
                            Trace.TraceInformation (message);
                        break;
                    case TraceType.Warn:
                        Trace.TraceWarning (message);
                        break;
                    case TraceType.Error:
                        Trace.TraceError (message);
                        break;
                    default:
                        Trace.TraceInformation (message);
                        break;
                }
            }

            HttpContext.Current.Response.StatusCode = code;
            // Under Mono the pipeline sometimes goes on after Response.End and sends the file's
            // body with the status code; CompleteRequest stops it.
            HttpContext.Current.ApplicationInstance.CompleteRequest();
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Runs slt.pr_Profile_Asset_HasAccess with UserId and Url and reads its HasAccess output
        /// bit; DB_HOST defaults to localhost, the other connection settings have no fallback.
        /// </summary>
        public bool pr_Profile_Asset_HasAccess(int userId, string url)
        {
            try
            {
                using (var conn = new SqlConnection(
                    string.Format("Server={0};Database={1};User Id={2};Password={3}",
                        this.GetSetting<string>("DB_HOST", "localhost"),
                        this.GetSetting<string>("DB_NAME"),
                        this.GetSetting<string>("DB_USER"),
                        this.GetSetting<string>("DB_PASSWORD")
                    )
                ))
                {
                    conn.Open();

                    using (var command = new SqlCommand("slt.pr_Profile_Asset_HasAccess", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.Add(new SqlParameter("UserId", userId));
                        command.Parameters.Add(new SqlParameter("Url", url));
                        command.Parameters.Add(new SqlParameter("HasAccess", SqlDbType.Bit) { Direction = ParameterDirection.Output });
                        command.ExecuteNonQuery();
                        // A null or DBNull output reads as false, and any exception in the method
                        // returns false, so failures deny access.
                        return command.Parameters["HasAccess"].Value as bool? ?? false;
                    }
                }
            }
            catch(Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Trace.Flush flushes every registered listener, not only this module's.
            Trace.Flush();
        }
    }
}
