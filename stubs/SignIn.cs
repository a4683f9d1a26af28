// Stand-in for the web app that signs users in and shares the site's .env: writes a session file
// holding the user id and makes the encrypted session cookie that the module reads.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Stubs
{
    public static class SignIn
    {
        /// <summary>
        /// Writes storage/framework/sessions/&lt;40-character id&gt; under site for userId and returns
        /// the URL-encoded cookie value: base64 JSON of iv, the AES-256-CBC (PKCS7) encrypted id and
        /// its HMAC-SHA256, keyed with the site's APP_KEY.
        /// </summary>
        public static string Cookie(string site, string userId, out string sessionFile)
        {
            string appKey = File.ReadLines(Path.Combine(site, ".env")).Last(line => line.StartsWith("APP_KEY="));
            byte[] key = Convert.FromBase64String(appKey.Substring("APP_KEY=base64:".Length));
            byte[] random = new byte[20];
            using (var generator = RandomNumberGenerator.Create())
                generator.GetBytes(random);
            string id = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();

            string sessions = Path.Combine(site, "storage", "framework", "sessions");
            Directory.CreateDirectory(sessions);
            sessionFile = Path.Combine(sessions, id);
            File.WriteAllText(sessionFile, $"a:1:{{s:7:\"user_id\";i:{userId};}}");

            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(key))
            {
                aes.Key = key;
                aes.GenerateIV();
                byte[] plain = Encoding.ASCII.GetBytes(id);
                string iv = Convert.ToBase64String(aes.IV);
                string value = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
                string mac = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(iv + value)))
                    .Replace("-", "").ToLowerInvariant();
                string json = $"{{\"iv\":\"{iv}\",\"value\":\"{value}\",\"mac\":\"{mac}\"}}";
                return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
            }
        }
    }
}
