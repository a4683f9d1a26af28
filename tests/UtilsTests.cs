/*
 * Unit tests that fix the behaviour the module relies on from its helpers: the log listener's
 * block layout, AES decryption, URL-safe Base64 and the JSON serialization functions, including
 * their edge cases with empty and null input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Enterprise.Spotlight.Web.Source.Encrypter;
using Enterprise.Spotlight.Web.Source.HttpModule;
using Enterprise.Spotlight.Web.Source.Utils.OpenSsl;
using Enterprise.Spotlight.Web.Source.Utils.Serialization;
using Xunit;

namespace Enterprise.Spotlight.Web.Source.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ListenerWritesFramedBlocksDropsEmptyMessagesAndKeepsNullDataAsEmptyLines()
        {
            string file = Path.GetTempFileName();
            using (var listener = new LogSchemaTraceListener(file, "test"))
            {
                // "a {0}" formatted with "b" gives the body "a b".
                listener.TraceEvent(null, "test", TraceEventType.Warning, 1, "a {0}", "b");
                // An empty message writes no block, so the expected text holds only two blocks.
                listener.Log(string.Empty);
                // The null data item comes out as an empty line between "x" and "y".
                listener.TraceData(null, "test", TraceEventType.Error, 1, "x", null, "y");
            }
            string date = @"\d\d/\d\d/\d{4} \d\d:\d\d:\d\d";
            Assert.Matches(
                $@"^=+\r?\nWARNING - {date} : \r?\na b\r?\n-+\r?\n\r?\n=+\r?\nERROR - {date} : \r?\nx\r?\n\r?\ny\r?\n\r?\n-+\r?\n\r?\n$",
                File.ReadAllText(file));
            File.Delete(file);
        }

        [Fact]
        public void DecryptReturnsWhatAesEncryptedWithThePaddingLeftIn()
        {
            byte[] key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            byte[] iv = new byte[16];
            byte[] cipherText;
            using (var aes = Aes.Create())
                cipherText = aes.CreateEncryptor(key, iv).TransformFinalBlock(Encoding.ASCII.GetBytes("session"), 0, 7);

            // The 7-byte "session" is PKCS7-padded to 16 bytes with nine 0x09 bytes, and the
            // expected string keeps them, so callers must strip the padding themselves.
            Assert.Equal("session" + new string('\x09', 9), Decrypt.DecryptStringFromBytesAes(cipherText, key, iv));
            // Empty arrays count as missing input and throw ArgumentNullException, just like null.
            Assert.Throws<ArgumentNullException>(() => Decrypt.DecryptStringFromBytesAes(new byte[0], key, iv));
            Assert.Throws<ArgumentNullException>(() => Decrypt.DecryptStringFromBytesAes(cipherText, new byte[0], iv));
            Assert.Throws<ArgumentNullException>(() => Decrypt.DecryptStringFromBytesAes(cipherText, key, new byte[0]));
        }

        [Fact]
        public void Base64EncodesUrlSafeWithoutPaddingAndDecodesStandard()
        {
            // 0xFB 0xFF is "+/8=" in standard Base64; the expected "-_8" swaps in '-' and '_' and
            // drops the '='.
            Assert.Equal("-_8", Base64.Encode(new byte[] { 0xFB, 0xFF }));
            Assert.Equal("aGk", Base64.Encode("hi"));
            Assert.Equal("hi", Base64.Decode("aGk="));
        }

        [Fact]
        public void SerializeCamelCasesLeavesOutNullsAndGivesEmptyForNull()
        {
            Assert.Equal("{\"firstName\":\"a\"}", JsonSerialization.Serialize(new { FirstName = "a", LastName = (string)null }));
            Assert.Equal(string.Empty, JsonSerialization.Serialize(null));
        }

        [Fact]
        public void DeserializePassesStringsThroughAndGivesNullForEmpty()
        {
            // For the string type the input comes back unchanged, quotes included, rather than
            // parsed as JSON.
            Assert.Equal("\"x\"", JsonSerialization.Deserialize<string>("\"x\""));
            Assert.Null(JsonSerialization.Deserialize<SessionPayload>(string.Empty));
            Assert.Equal("a", JsonSerialization.Deserialize<SessionPayload>("{\"iv\":\"a\"}").Iv);
        }

        [Fact]
        public void ReformatIndentsJsonAndReturnsOtherTextUnchanged()
        {
            string nl = Environment.NewLine;
            Assert.Equal($"{{{nl}  \"a\": 1{nl}}}", JsonSerialization.Reformat("{\"a\":1}"));
            Assert.Equal("not json", JsonSerialization.Reformat("not json"));
        }
    }
}
