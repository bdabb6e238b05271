/*
 * Checks the ZallaFen helpers one at a time: parameter-string parsing, the write-through ini
 * handler, string encryption, loose value conversion and hot-key text. Each test builds its own
 * objects.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;
using ZallaFen;
using ZallaFen.Encryption;

namespace GardaDor.Tests
{
    public class ZallaFenTests
    {
        [Fact]
        public void ParamStringSplitsAtBarsAndFirstEquals()
        {
            // Pairs are split at bars and only at the first equals sign, so the Code value keeps
            // its own equals signs; an unknown key gives null.
            ParamString parameters = new ParamString("FileName=mod.bas|Code=If a = 1 Then b = 2");
            Assert.Equal("mod.bas", parameters.GetValue("FileName"));
            Assert.Equal("If a = 1 Then b = 2", parameters.GetValue("Code"));
            Assert.Null(parameters.GetValue("Missing"));
        }

        [Fact]
        public void IniFileHandlerWritesThroughAndReadsBack()
        {
            // A fresh GUID name means the file does not exist yet, so the first read must fall
            // back to the default.
            string sFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            IniFileHandler ini = new IniFileHandler();
            ini.Read(sFile);
            Assert.Equal("default", ini.GetValue("Key", "default"));
            ini.SetValue("Key", "a=b");
            ini.SetValue("Flag", true);

            IniFileHandler reread = new IniFileHandler();
            reread.Read(sFile);
            // Each SetValue is written to disk before a second handler reads it; looking up key in
            // lower case still finds Key, and a value holding an equals sign comes back whole.
            Assert.Equal("a=b", reread.GetValue("key", ""));
            Assert.True(DataHandler.CBoolean(reread.GetValue("Flag", false)));
            File.Delete(sFile);
        }

        [Fact]
        public void EncryptionRoundTripsAndRejectsBadInput()
        {
            SDEncryption encryption = new SDEncryption();
            string sCoded = encryption.Encrypt("14.12.2026");
            Assert.NotEqual("14.12.2026", sCoded);
            Assert.Equal("14.12.2026", encryption.Decrypt(sCoded));
            // Text that is not Base64 fails with a FormatException; sixteen valid Base64 bytes
            // that Encrypt never produced must fail with some CryptographicException rather than
            // yield text.
            Assert.Throws<FormatException>(() => encryption.Decrypt("not base64!"));
            Assert.ThrowsAny<CryptographicException>(() => encryption.Decrypt(Convert.ToBase64String(new byte[16])));
        }

        [Fact]
        public void ConversionsOfLooseValues()
        {
            // CDate throws on text it cannot parse, while CInt turns bad text into 0; CBoolean
            // takes -1, the VBA value for True, as true and rejects yes; DBNull becomes an empty
            // string.
            Assert.Throws<FormatException>(() => DataHandler.CDate("no date"));
            Assert.Equal(new DateTime(2026, 12, 14), DataHandler.CDate(new DateTime(2026, 12, 14).ToShortDateString()));
            Assert.Equal(0, DataHandler.CInt("abc"));
            Assert.Equal(42, DataHandler.CInt("42"));
            Assert.True(DataHandler.CBoolean("-1"));
            Assert.False(DataHandler.CBoolean("yes"));
            Assert.Equal("", DataHandler.CString(DBNull.Value));
        }

        [Fact]
        public void HotKeyTextRoundTrips()
        {
            HotKey hotKey = new HotKey(Keys.K, KeyModifiers.Shift | KeyModifiers.Control);
            // The text lists Control before Shift, and parsing that text must give back the same
            // key and modifiers.
            Assert.Equal("Control+Shift+K", hotKey.ToString());
            HotKey parsed = HotKey.Parse(hotKey.ToString());
            Assert.Equal(Keys.K, parsed.Key);
            Assert.Equal(hotKey.Modifiers, parsed.Modifiers);
        }
    }
}
