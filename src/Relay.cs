/*
 * Keeps one background connection to the relay server and turns its messages into public state
 * fields and events. Start launches Loop, which connects, sends a hello with the device key, name,
 * firm, OS, version and any pending activation code, then passes each received frame to Handle.
 * When the stream ends or fails, Loop waits RetryMs and starts again. Outgoing requests go through
 * Send, which writes to the current stream and drops the message while disconnected. Events are
 * raised on the relay thread, so UI subscribers marshal, as ActivationForm does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace CalroZo
{
    // Aracı sunucuyla tek TCP bağlantısı; kopunca kendiliğinden yeniden bağlanır
    public class RelayClient
    {
        /// <summary>
        /// Sent to the server in every hello.
        /// </summary>
        public const string Version = "1.4.5";
        /// <summary>
        /// Pause between reconnect attempts; it is static, so all instances share it.
        /// </summary>
        public static int RetryMs = 3000;

        /// <summary>
        /// Rid is the key: support_upd replaces entries by it, and SupportTake and SupportClose
        /// send it.
        /// </summary>
        public class SupportItem
        {
            public string Id, Rid, Name, User, Note, State, By;
            public long Created;
            public bool Online;
        }

        readonly Settings cfg;
        /// <summary>
        /// Guards tc, fs, waiting and rq; the support list is locked on its own.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Connect callbacks keyed by request number, each removed when a pending or connect_fail
        /// reply with that number arrives.
        /// </summary>
        readonly Dictionary<long, Action<Dictionary<string, object>>> waiting = new Dictionary<long, Action<Dictionary<string, object>>>();
        readonly List<SupportItem> support = new List<SupportItem>();
        FrameStream fs;
        TcpClient tc;
        /// <summary>
        /// Set true only by the server's hello reply and cleared after every disconnect.
        /// </summary>
        bool connected;
        /// <summary>
        /// Pre-incremented under gate, so request numbers start at 1 and never repeat within one
        /// client.
        /// </summary>
        long rq;

        public string Id, LastError, LicenseName, UpdateVersion, FirmName, FirmActiveCode, FirmLogoHash, LogoPath;
        public bool Licensed;
        public long LicenseExpiry;

        public event Action StateChanged, FirmChanged;
        public event Action<string, string, string, string> Incoming;
        public event Action<Dictionary<string, bool>> StatusReceived;
        public event Action<List<Tuple<string, string, bool>>> PkgDevicesReceived;
        public event Action<string> LicenseProblem;
        public event Action<string, SupportItem> SupportChanged;

        public RelayClient(Settings cfg)
        {
            this.cfg = cfg;
            // A stored relay setting replaces Net.Server; the value is static, so every later
            // Net.Open uses it.
            Net.Server = cfg.C.Get("relay", Net.Server);
        }

        /// <summary>
        /// Counts as online only when the handshake succeeded and the license is valid.
        /// </summary>
        public bool Online { get { return connected && Licensed; } }

        public void Start()
        {
            // A background thread, so the endless loop does not keep the process alive.
            new Thread(Loop) { IsBackground = true, Name = "relay" }.Start();
        }

        void Loop()
        {
            while (true)
            {
                try
                {
                    TcpClient t = Net.Open();
                    var f = new FrameStream(t.GetStream());
                    // Publishing the pair under gate lets Send on other threads start using the
                    // new stream.
                    lock (gate) { tc = t; fs = f; }
                    f.Send(Json.Obj("t", "hello", "key", cfg.DeviceKey, "name", cfg.DeviceName, "firm", cfg.Firm,
                        "os", OsName(), "ver", Version, "code", cfg.PendingActivation));
                    Dictionary<string, object> m;
                    while ((m = f.Receive()) != null) Handle(m);
                    // A null frame means the server closed cleanly; throwing turns that into the
                    // same LastError and log path as any network failure.
                    throw new IOException("sunucu bağlantıyı kapattı");
                }
                catch (Exception e)
                {
                    LastError = Friendly.Net(e);
                    Log.W("aracı: " + e.Message);
                }
                // Cleanup runs after every exit from the try, closes the socket and clears the
                // stream so Send drops messages until the next connection.
                lock (gate)
                {
                    if (tc != null) tc.Close();
                    tc = null;
                    fs = null;
                }
                connected = false;
                Raise(StateChanged);
                Thread.Sleep(RetryMs);
            }
        }

        /// <summary>
        /// Copies the stream under gate but writes outside the lock. When a write fails it closes
        /// the socket, so Loop's Receive fails too and the reconnect cycle starts.
        /// </summary>
        void Send(params object[] kv)
        {
            FrameStream f;
            lock (gate) f = fs;
            if (f == null) return;
            try { f.Send(Json.Obj(kv)); }
            catch (Exception e) { Log.W("aracı yazma: " + e.Message); lock (gate) if (tc != null) tc.Close(); }
        }

        static void Raise(Action a) { if (a != null) a(); }

        // Sunucudan gelen her ileti buradan geçer
        public void Handle(Dictionary<string, object> m)
        {
            // A missing type becomes an empty string, which matches no case, so unknown messages
            // are ignored.
            string t = Json.Str(m, "t", string.Empty);
            switch (t)
            {
                case "hello":
                    Id = Json.Str(m, "id", null);
                    connected = true;
                    LastError = null;
                    Raise(StateChanged);
                    break;
                case "license":
                    // Any license reply clears the pending code, so it is not sent again with the
                    // next hello.
                    cfg.PendingActivation = null;
                    Licensed = Json.Bool(m, "ok", false);
                    if (Licensed)
                    {
                        LastError = null;
                        LicenseExpiry = Json.Lng(m, "expiry", 0);
                        LicenseName = Json.Str(m, "name", null);
                        Raise(StateChanged);
                        break;
                    }
                    // A rejection without a reason is treated as lisans_gerekli.
                    string reason = Json.Str(m, "reason", "lisans_gerekli");
                    LastError = LicenseText(reason);
                    Raise(StateChanged);
                    // Copying the event to a local first means a subscriber removed between the
                    // check and the call does not cause a null call.
                    Action<string> lp = LicenseProblem;
                    if (lp != null) lp(reason);
                    break;
                case "pending":
                case "connect_fail":
                    Action<Dictionary<string, object>> cb;
                    lock (gate)
                    {
                        // A missing rq reads as 0, which never matches a callback since numbering
                        // starts at 1.
                        long n = Json.Lng(m, "rq", 0);
                        // Removing the entry means each request is answered at most once, and cb
                        // stays null for an unknown number.
                        if (waiting.TryGetValue(n, out cb)) waiting.Remove(n);
                    }
                    if (cb != null) cb(m);
                    break;
                case "incoming":
                    var inc = Incoming;
                    if (inc != null) inc(Json.Str(m, "sid", null), Json.Str(m, "token", null), Json.Str(m, "from", null), Json.Str(m, "name", null));
                    break;
                case "status":
                    var st = new Dictionary<string, bool>();
                    var on = m["online"] as Dictionary<string, object>;
                    // Any value that is not a bool counts as offline.
                    if (on != null) foreach (var kv in on) st[kv.Key] = kv.Value is bool && (bool)kv.Value;
                    var sr = StatusReceived;
                    if (sr != null) sr(st);
                    break;
                case "pkg":
                    var list = new List<Tuple<string, string, bool>>();
                    foreach (Dictionary<string, object> d in Items(m, "devices"))
                        list.Add(Tuple.Create(Json.Str(d, "id", string.Empty), Json.Str(d, "name", string.Empty), Json.Bool(d, "online", false)));
                    var pk = PkgDevicesReceived;
                    if (pk != null) pk(list);
                    break;
                case "support":
                    lock (support)
                    {
                        // A support message replaces the whole list, and listeners get the kind
                        // list with no item.
                        support.Clear();
                        foreach (Dictionary<string, object> d in Items(m, "items")) support.Add(ToItem(d));
                    }
                    RaiseSupport("list", null);
                    break;
                case "support_upd":
                    SupportItem it = ToItem(m["item"] as Dictionary<string, object>);
                    string kind = Json.Str(m, "kind", "upd");
                    lock (support)
                    {
                        // Removing by Rid and then adding makes updates an upsert that moves the
                        // item to the end; del removes it only.
                        support.RemoveAll(x => x.Rid == it.Rid);
                        if (kind != "del") support.Add(it);
                    }
                    RaiseSupport(kind, it);
                    break;
                case "firm":
                    FirmName = Json.Str(m, "name", null);
                    FirmActiveCode = Json.Str(m, "code", null);
                    FirmLogoHash = Json.Str(m, "logo", null);
                    // Logos are cached per hash. When the file is missing, one is requested,
                    // FirmChanged fires now with LogoPath null, and it fires again when the logo
                    // reply is written.
                    string path = string.IsNullOrEmpty(FirmLogoHash) ? null : LogoFile(FirmLogoHash);
                    LogoPath = path != null && File.Exists(path) ? path : null;
                    if (path != null && LogoPath == null) Send("t", "logo", "hash", FirmLogoHash);
                    Raise(FirmChanged);
                    break;
                case "logo":
                    // Replies for a hash that is no longer the current logo are ignored.
                    if (Json.Str(m, "hash", null) != FirmLogoHash) break;
                    string p = LogoFile(FirmLogoHash);
                    File.WriteAllBytes(p, Convert.FromBase64String(Json.Str(m, "data", string.Empty)));
                    LogoPath = p;
                    Raise(FirmChanged);
                    break;
                case "update":
                    UpdateVersion = Json.Str(m, "ver", null);
                    Updater.Fetch(UpdateVersion, Json.Str(m, "url", null));
                    Raise(StateChanged);
                    break;
            }
        }

        void RaiseSupport(string kind, SupportItem it)
        {
            var sc = SupportChanged;
            if (sc != null) sc(kind, it);
        }

        // Firma logosu özetine göre kullanıcı klasöründe saklanır
        static string LogoFile(string hash) { return Path.Combine(Paths.UserDir, "logo_" + hash + ".img"); }

        /// <summary>
        /// Returns the value as a non-generic list when it is one and an empty list otherwise, so
        /// callers cast each element themselves.
        /// </summary>
        static IEnumerable Items(Dictionary<string, object> m, string key)
        {
            object o;
            return m.TryGetValue(key, out o) && o is IList ? (IList)o : new List<object>();
        }

        static SupportItem ToItem(Dictionary<string, object> d)
        {
            return new SupportItem
            {
                Id = Json.Str(d, "id", string.Empty), Rid = Json.Str(d, "rid", string.Empty), Name = Json.Str(d, "name", string.Empty),
                User = Json.Str(d, "user", string.Empty), Note = Json.Str(d, "note", string.Empty), State = Json.Str(d, "state", "waiting"),
                By = Json.Str(d, "by", string.Empty), Created = Json.Lng(d, "created", 0), Online = Json.Bool(d, "online", false)
            };
        }

        /// <summary>
        /// The callback is registered before sending, so a fast reply always finds it. While
        /// disconnected, Send drops the request and the callback waits until a reply with that
        /// number arrives.
        /// </summary>
        public void RequestConnect(string target, Action<Dictionary<string, object>> answer)
        {
            long n;
            lock (gate) { n = ++rq; waiting[n] = answer; }
            Send("t", "connect", "target", target, "rq", n);
        }

        /// <summary>
        /// These requests expect no direct reply here; answers come back through Handle as the
        /// status, pkg and support events.
        /// </summary>
        public void QueryStatus(List<string> ids) { Send("t", "status", "ids", ids); }
        public void QueryPkgDevices() { Send("t", "pkg"); }
        public void RefreshSupport() { Send("t", "support"); }
        public void SupportTake(string rid) { Send("t", "support_take", "rid", rid); }
        public void SupportClose(string rid) { Send("t", "support_close", "rid", rid); }

        public List<SupportItem> SupportItems()
        {
            // Returns a copy taken under the lock, so callers can iterate while the relay thread
            // rebuilds the list.
            lock (support) return new List<SupportItem>(support);
        }

        // Kod, bağlantı yoksa bir sonraki tanışmada gönderilir
        public void Activate(string code)
        {
            // The stored code stays pending until a license reply clears it in Handle.
            cfg.PendingActivation = code;
            Send("t", "activate", "code", code);
        }

        public static string OsName() { return Environment.OSVersion.VersionString; }

        /// <summary>
        /// Turns connect_fail reason codes into user text; unknown codes get the generic message.
        /// </summary>
        public static string FailText(string reason)
        {
            switch (reason)
            {
                case "cevrimdisi": return "Bilgisayar şu anda çevrimdışı.";
                case "bulunamadi": return "Bu adreste kayıtlı bir bilgisayar yok.";
                default: return "Bağlantı kurulamadı.";
            }
        }

        /// <summary>
        /// Used both for LastError and by ActivationForm; any unrecognised or missing reason gets
        /// the generic message.
        /// </summary>
        public static string LicenseText(string reason)
        {
            switch (reason)
            {
                case "lisans_gerekli": return "Lisans gerekli. Aktivasyon kodunuzu girin.";
                case "kod_gecersiz": return "Aktivasyon kodu geçersiz.";
                case "kod_baska_cihazda": return "Bu aktivasyon kodu başka bir cihazda kullanılıyor.";
                case "kod_iptal": return "Bu aktivasyon kodu iptal edilmiş.";
                case "silindi": return "Bu cihaz lisanstan çıkarıldı.";
                case "iptal": return "Lisansınız iptal edildi.";
                case "suresi_doldu": return "Lisansınızın süresi doldu.";
                default: return "Lisans doğrulanamadı.";
            }
        }
    }
}
