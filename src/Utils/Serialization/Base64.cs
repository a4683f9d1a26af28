/*
 * Converts between text and Base64: Encode gives the URL-safe form without '=' padding, while
 * Decode expects standard Base64 and reads the bytes as ASCII.
 */
using System.Text;

namespace Enterprise.Spotlight.Web.Source.Utils.Serialization
{
    public class Base64
    {
        public static string Encode(string text)
        {
            return Encode(Encoding.UTF8.GetBytes(text));
        }
        public static string Encode(byte[] bytes)
        {
            return System.Convert.ToBase64String(bytes).Split('=')[0].Replace('+', '-').Replace('/', '_');
        }
        public static string Decode(string base64)
        {
            byte[] bytes = System.Convert.FromBase64String(base64);
            // Bytes above 127 turn into '?' under ASCII.
            return Encoding.ASCII.GetString(bytes);
        }
    }
}
