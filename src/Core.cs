/*
 * Shared non-UI plumbing: a flat JSON settings file with a small JSON reader and writer, app
 * folders, a log, password-derived keys and HMAC proofs, ID formatting, socket error messages,
 * length-prefixed framing, relay connections, login startup registration, Windows input calls and
 * an updater. Messages go out as Dictionary<string, object> through Json.Write and
 * FrameStream.Send. They come back through FrameStream.Receive and Json.Parse, which yield
 * dictionaries, lists, strings, bools, null, long or double. Config keeps its dictionary in memory
 * until Save rewrites the whole file. Net.Server is a shared static that Open reads on every
 * connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CalroZo
{
    // Düz JSON ayar dosyası
    public class Config
    {
        public readonly string Path;
        public readonly Dictionary<string, object> D;

        public Config(string path)
        {
            Path = path;
            // A read error is logged, and a missing file, an unreadable file or non-object JSON
            // all leave an empty dictionary, so D is never null.
            try { if (File.Exists(path)) D = Json.Parse(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>; }
            catch (Exception e) { Log.E("ayar okunamadı", e); }
            if (D == null) D = new Dictionary<string, object>();
        }

        public string Get(string key, string def) { return Json.Str(D, key, def); }
        /// <summary>
        /// Changes memory only; nothing reaches disk until Save.
        /// </summary>
        public void Set(string key, object value) { D[key] = value; }

        public void Save()
        {
            // The lock on D keeps two Save calls from serializing at the same time; the whole file
            // is rewritten as UTF-8 without a BOM.
            lock (D) File.WriteAllText(Path, Json.Write(D), new UTF8Encoding(false));
        }

        // Cihaz anahtarı bir kez rastgele üretilir ve saklanır
        public string DeviceKey()
        {
            string k = Get("device_key", null);
            // A stored key is reused only if it is 64 characters, the hex length of 32 bytes;
            // anything else is replaced and saved at once.
            if (k != null && k.Length == 64) return k;
            k = Crypto.Random(32);
            Set("device_key", k);
            Save();
            return k;
        }
    }

    public static class Json
    {
        public static string Str(Dictionary<string, object> d, string key, string def)
        {
            object o;
            if (d == null || !d.TryGetValue(key, out o) || o == null) return def;
            // Non-string values come back as invariant-culture text, so a stored long 42 reads as
            // "42".
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool def)
        {
            object o;
            // Only a real bool counts; a string "true" returns the default.
            return d != null && d.TryGetValue(key, out o) && o is bool ? (bool)o : def;
        }

        public static long Lng(Dictionary<string, object> d, string key, long def)
        {
            object o;
            // Accepts long, double and int values. Convert.ToInt64 rounds a double to the nearest
            // even integer, so 2.5 gives 2 and 3.5 gives 4.
            if (d == null || !d.TryGetValue(key, out o) || !(o is long || o is double || o is int)) return def;
            return Convert.ToInt64(o, CultureInfo.InvariantCulture);
        }

        public static Dictionary<string, object> Obj(params object[] keyValuePairs)
        {
            var d = new Dictionary<string, object>();
            // Arguments alternate key, value, key, value; an odd trailing item is dropped, and a
            // repeated key overwrites the earlier value.
            for (int i = 0; i + 1 < keyValuePairs.Length; i += 2) d[(string)keyValuePairs[i]] = keyValuePairs[i + 1];
            return d;
        }

        public static string Write(object o)
        {
            var sb = new StringBuilder();
            WriteValue(sb, o);
            return sb.ToString();
        }

        /// <summary>
        /// The order of checks matters. A string is enumerable and a dictionary is enumerable, so
        /// both are tested before IEnumerable; otherwise they would be written as arrays.
        /// </summary>
        static void WriteValue(StringBuilder sb, object o)
        {
            if (o == null) sb.Append("null");
            else if (o is string) Quote(sb, (string)o);
            else if (o is bool) sb.Append((bool)o ? "true" : "false");
            else if (o is IDictionary)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in (IDictionary)o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Quote(sb, Convert.ToString(e.Key));
                    sb.Append(':');
                    WriteValue(sb, e.Value);
                }
                sb.Append('}');
            }
            else if (o is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object x in (IEnumerable)o)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteValue(sb, x);
                }
                sb.Append(']');
            }
            else if (o is double || o is float) sb.Append(Convert.ToDouble(o).ToString("R", CultureInfo.InvariantCulture));
            else sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static object Parse(string s)
        {
            int i = 0;
            object o = ParseValue(s, ref i);
            SkipSpace(s, ref i);
            // Anything other than whitespace after the value is rejected.
            if (i != s.Length) throw new FormatException("JSON sonunda fazlalık");
            return o;
        }

        static void SkipSpace(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object ParseValue(string s, ref int i)
        {
            SkipSpace(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON eksik");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++;
                SkipSpace(s, ref i);
                // Empty objects and arrays are handled first, so the loops below always read at
                // least one value.
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    SkipSpace(s, ref i);
                    // Keys are parsed as values and cast to string, so a non-string key throws
                    // InvalidCastException.
                    string k = (string)ParseValue(s, ref i);
                    SkipSpace(s, ref i);
                    Expect(s, ref i, ':');
                    d[k] = ParseValue(s, ref i);
                    SkipSpace(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++;
                SkipSpace(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(ParseValue(s, ref i));
                    SkipSpace(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (s[i] != '"')
                {
                    char ch = s[i++];
                    if (ch != '\\') { sb.Append(ch); continue; }
                    ch = s[i++];
                    switch (ch)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                        // Any other escaped character is kept as is, which covers \", \\ and \/.
                        default: sb.Append(ch); break;
                    }
                }
                // Steps past the closing quote.
                i++;
                return sb.ToString();
            }
            foreach (string w in new[] { "true", "false", "null" })
                if (string.CompareOrdinal(s, i, w, 0, w.Length) == 0) { i += w.Length; return w == "null" ? null : (object)(w == "true"); }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string n = s.Substring(st, i - st);
            long lv;
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out lv)) return lv;
            return double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON: '" + c + "' bekleniyordu");
            i++;
        }
    }

    public static class Paths
    {
        public static string UserDir { get { return Dir(Environment.SpecialFolder.ApplicationData); } }
        public static string MachineDir { get { return Dir(Environment.SpecialFolder.CommonApplicationData); } }

        /// <summary>
        /// The folder is created if missing on every access.
        /// </summary>
        static string Dir(Environment.SpecialFolder f)
        {
            string d = Path.Combine(Environment.GetFolderPath(f), "CalroZo");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static class Log
    {
        static readonly object gate = new object();

        public static void W(string msg)
        {
            try
            {
                // The lock serializes appends within this process, and every error is swallowed so
                // logging never throws.
                lock (gate)
                    File.AppendAllText(Path.Combine(Paths.UserDir, "calrozo.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// The exception's ToString adds its type, message, inner exceptions and stack trace.
        /// </summary>
        public static void E(string msg, Exception e) { W(msg + " " + e); }
    }

    // Paroladan bu cihazda türetilen anahtar (PBKDF2); parolanın kendisi saklanmaz
    public class Secret
    {
        /// <summary>
        /// Salt and iteration count are kept with the key, so the same password can be derived
        /// again and compared.
        /// </summary>
        public byte[] Salt, Key;
        public int Iter;

        public static Secret FromPassword(string pw)
        {
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            // Uses a 16-byte random salt and 20000 iterations.
            return new Secret { Salt = salt, Iter = 20000, Key = Derive(pw, salt, 20000) };
        }

        public static byte[] Derive(string pw, byte[] salt, int iter)
        {
            // This Rfc2898DeriveBytes constructor uses HMAC-SHA1; 32 bytes are taken as the key.
            using (var k = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pw), salt, iter)) return k.GetBytes(32);
        }
    }

    public static class Crypto
    {
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] Unhex(string s)
        {
            // Two hex characters make one byte; an odd trailing character is ignored, and non-hex
            // text throws FormatException.
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }

        // Meydan okuma yanıtı: anahtarla imzalanmış rastgele sayı
        public static string Proof(byte[] key, string nonce)
        {
            // Returns HMAC-SHA256 of the UTF-8 nonce under the key as 64 lowercase hex characters.
            using (var h = new HMACSHA256(key)) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(nonce)));
        }

        /// <summary>
        /// Returns twice as many hex characters as bytes, so Random(32) gives 64.
        /// </summary>
        public static string Random(int bytes)
        {
            byte[] b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Hex(b);
        }
    }

    public static class Ids
    {
        public static string CleanId(string s)
        {
            var sb = new StringBuilder();
            // Keeps ASCII digits only; null gives an empty string.
            foreach (char c in s ?? string.Empty) if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        public static string FormatId(string id)
        {
            id = CleanId(id);
            // Only a nine-digit ID is grouped 3-3-3, so "123-456-789" becomes "123 456 789"; other
            // lengths come back as digits only, ungrouped.
            return id.Length == 9 ? id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6) : id;
        }
    }

    public static class Friendly
    {
        public static string Net(Exception e)
        {
            while (e != null && !(e is SocketException) && e.InnerException != null) e = e.InnerException;
            var se = e as SocketException;
            if (se == null) return e is IOException || e is WebException ? "Bağlantı koptu." : "Beklenmeyen bir ağ hatası oluştu.";
            switch (se.SocketErrorCode)
            {
                case SocketError.HostNotFound:
                case SocketError.TryAgain: return "Sunucu adresi bulunamadı. İnternet bağlantınızı kontrol edin.";
                case SocketError.ConnectionRefused: return "Sunucu bağlantıyı kabul etmedi.";
                case SocketError.TimedOut: return "Sunucu yanıt vermedi.";
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable: return "Ağa ulaşılamıyor. İnternet bağlantınızı kontrol edin.";
                default: return "Bağlantı koptu.";
            }
        }
    }

    // Uzunluk önekli çerçeveler (4 bayt, büyük uçlu) üzerinden JSON iletileri
    public class FrameStream
    {
        readonly Stream s;
        readonly object writeLock = new object();

        public FrameStream(Stream s) { this.s = s; }

        public void Write(byte[] b)
        {
            // The length header is written big-endian, most significant byte first.
            byte[] h = { (byte)(b.Length >> 24), (byte)(b.Length >> 16), (byte)(b.Length >> 8), (byte)b.Length };
            // The lock keeps one frame's header and body together when several threads send. Reads
            // take no lock, so each stream needs a single reader.
            lock (writeLock) { s.Write(h, 0, 4); s.Write(b, 0, b.Length); s.Flush(); }
        }

        // Akış kapanınca null
        public byte[] Read()
        {
            byte[] h = Fill(4);
            if (h == null) return null;
            int n = (h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3];
            // Lengths above 64 MB (64 << 20 = 67,108,864) are refused as corrupt, and so are
            // negative ones, which arise when the high bit is set.
            if (n < 0 || n > 64 << 20) throw new IOException("geçersiz çerçeve");
            // A stream that ends partway through the body also returns null, the same as a clean
            // close.
            return Fill(n);
        }

        byte[] Fill(int n)
        {
            byte[] b = new byte[n];
            for (int o = 0; o < n; )
            {
                int r = s.Read(b, o, n - o);
                // A read that returns 0 marks the end of the stream.
                if (r <= 0) return null;
                o += r;
            }
            return b;
        }

        public void Send(Dictionary<string, object> m) { Write(Encoding.UTF8.GetBytes(Json.Write(m))); }

        public Dictionary<string, object> Receive()
        {
            byte[] b = Read();
            // Valid JSON that is not an object also returns null, indistinguishable from a closed
            // stream.
            return b == null ? null : Json.Parse(Encoding.UTF8.GetString(b)) as Dictionary<string, object>;
        }

        public void Close() { try { s.Close(); } catch { } }
    }

    public static class Net
    {
        // "sunucu:port"; RelayClient ayarlardan yazar
        public static string Server = "relay.calrozo.com:7070";

        public static TcpClient Open()
        {
            string srv = Server;
            // Splits at the last colon, so everything before it is the host; a missing or
            // non-numeric port throws.
            int c = srv.LastIndexOf(':');
            var t = new TcpClient { NoDelay = true };
            t.Connect(srv.Substring(0, c), int.Parse(srv.Substring(c + 1)));
            return t;
        }

        public static FrameStream JoinSession(string sid, string token, out TcpClient client)
        {
            client = Open();
            var fs = new FrameStream(client.GetStream());
            // The join message is the first frame on the new connection. The caller gets the
            // stream ready for the session protocol and owns closing the client.
            fs.Send(Json.Obj("t", "join", "sid", sid, "token", token));
            return fs;
        }
    }

    // Geçerli kullanıcının Windows başlangıç kaydı
    public static class Startup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Enabled()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("CalroZo") != null;
            }
            catch { return false; }
        }

        public static bool Set(bool on)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The quoted path plus --startup is what Main checks to start hidden in the
                    // tray.
                    if (on) k.SetValue("CalroZo", "\"" + typeof(Startup).Assembly.Location + "\" --startup");
                    else k.DeleteValue("CalroZo", false);
                }
                return true;
            }
            catch (Exception e) { Log.E("başlangıç", e); return false; }
        }
    }

    // Windows çağrıları; Windows yoksa sessizce geçer
    public static class Native
    {
        [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);
        [DllImport("user32.dll")] static extern bool FlashWindow(IntPtr hwnd, bool invert);
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
        [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        public static IntPtr EnterDpiAware()
        {
            // Switches the calling thread's DPI mode and returns the previous context for
            // RestoreDpi; if the call fails, Zero is returned.
            try { return SetThreadDpiAwarenessContext(new IntPtr(-4)); } catch { return IntPtr.Zero; }
        }

        public static void RestoreDpi(IntPtr ctx)
        {
            // Zero means nothing was changed, so there is nothing to restore.
            if (ctx == IntPtr.Zero) return;
            try { SetThreadDpiAwarenessContext(ctx); } catch { }
        }

        public static void Flash(IntPtr hwnd)
        {
            try { FlashWindow(hwnd, true); } catch { }
        }

        // b: 0 sol, 1 sağ, 2 orta
        public static void Button(int b, bool down)
        {
            // Each button has its own press and release flag pair; any b other than 1 or 2 is
            // treated as left.
            uint f = b == 1 ? (down ? 0x8u : 0x10u) : b == 2 ? (down ? 0x20u : 0x40u) : (down ? 0x2u : 0x4u);
            try { mouse_event(f, 0, 0, 0, UIntPtr.Zero); } catch { }
        }

        public static void Wheel(int delta)
        {
            // The wheel delta goes in the data argument.
            try { mouse_event(0x800, 0, 0, delta, UIntPtr.Zero); } catch { }
        }

        public static void Key(int vk, bool down)
        {
            // Flag 2 marks a key release; vk is truncated to a byte.
            try { keybd_event((byte)vk, 0, down ? 0u : 2u, UIntPtr.Zero); } catch { }
        }
    }

    // Sunucunun duyurduğu sürümü indirip başlatır
    public static class Updater
    {
        public static event Action<string> Status;
        public static string LastStatus;
        /// <summary>
        /// Holds the version already being fetched, so repeat calls for it are ignored; it is reset
        /// to null on a download failure so a later call can retry.
        /// </summary>
        static string started;

        public static void Fetch(string version, string url)
        {
            if (started == version) return;
            started = version;
            new Thread(() =>
            {
                // The temp file keeps the URL's extension, so Process.Start opens it with the
                // matching handler.
                string path = Path.Combine(Path.GetTempPath(), "CalroZo-" + version + Path.GetExtension(new Uri(url).AbsolutePath));
                try
                {
                    Report("Sürüm " + version + " indiriliyor…");
                    using (var wc = new WebClient()) wc.DownloadFile(url, path);
                }
                catch (Exception e) { Log.E("güncelleme", e); started = null; Report("Güncelleme indirilemedi: " + Friendly.Net(e)); return; }
                try
                {
                    Report("Sürüm " + version + " kuruluyor…");
                    // Starting a file path goes through the shell, which opens it with its
                    // associated program.
                    Process.Start(path);
                }
                catch (Exception e) { Log.E("güncelleme", e); Report("Sürüm " + version + " indirildi, kurulum başlatılamadı."); }
            }) { IsBackground = true }.Start();
        }

        static void Report(string s)
        {
            // LastStatus lets a screen opened later show the latest message; Status is raised on
            // the download thread, so UI handlers must marshal to their own thread.
            LastStatus = s;
            // Copying the delegate first means an unsubscribe between the check and the call
            // cannot cause a null call.
            Action<string> h = Status;
            if (h != null) h(s);
        }
    }
}
