// Yerine geçen aracı sunucu: üreticinin aracı sunucusunun yerine geçen küçük, çalışan bir konsol programı (stand-in).
// Adres kaydı, oturum aktarımı, durum, destek talepleri, firma bilgisi, güncelleme duyurusu.
// Lisans yanıtı her zaman rettir: burada lisans veren hiçbir şey yoktur.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using CalroZo;

namespace RelayStub
{
    public class RelayServer
    {
        class Dev { public string Id, Name, Firm; public FrameStream Conn; public string Local; }
        class Pair { public string A, B; public TcpClient Ca, Cb; }

        readonly TcpListener listener;
        readonly object gate = new object();
        readonly Dictionary<string, Dev> byKey = new Dictionary<string, Dev>(), byId = new Dictionary<string, Dev>();
        readonly Dictionary<string, Pair> pairs = new Dictionary<string, Pair>();
        readonly List<Dictionary<string, object>> support = new List<Dictionary<string, object>>();
        readonly List<Dictionary<string, object>> firms = new List<Dictionary<string, object>>();
        readonly List<TcpClient> open = new List<TcpClient>();
        readonly Random rnd = new Random();
        readonly string dir = AppDomain.CurrentDomain.BaseDirectory, updVer, updFile;
        public readonly int Port;

        public static void Main(string[] args)
        {
            var r = new RelayServer(args.Length > 0 ? int.Parse(args[0]) : 7070, args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);
            r.Start();
            Console.WriteLine("Yerine geçen aracı sunucu dinliyor: port " + r.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public RelayServer(int port, string updateVersion, string updateFile)
        {
            listener = new TcpListener(IPAddress.Any, port);
            Port = port;
            updVer = updateVersion;
            updFile = updateFile;
            foreach (object o in (List<object>)Json.Parse(File.ReadAllText(Path.Combine(dir, "firms.json"))))
                firms.Add((Dictionary<string, object>)o);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    lock (gate) open.Add(c);
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            if (updFile == null) return;
            var http = new HttpListener();
            http.Prefixes.Add("http://+:" + (Port + 1) + "/");
            http.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx = http.GetContext();
                    byte[] b = File.ReadAllBytes(updFile);
                    ctx.Response.ContentLength64 = b.Length;
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // Tüm bağlantıları koparır (kayıtlar kalır)
        public void DropAll()
        {
            lock (gate) { foreach (TcpClient c in open) c.Close(); open.Clear(); }
        }

        void Serve(TcpClient c)
        {
            Dev me = null;
            var fs = new FrameStream(c.GetStream());
            try
            {
                Dictionary<string, object> m = fs.Receive();
                if (m != null && Json.Str(m, "t", null) == "join") { Join(c, m); return; }
                while (m != null)
                {
                    me = Handle(me, fs, c, m) ?? me;
                    m = fs.Receive();
                }
            }
            catch (Exception e) { Console.WriteLine("bağlantı: " + e.Message); }
            if (me != null)
            {
                lock (gate) if (me.Conn == fs) me.Conn = null;
                PushRequests(me.Id);
            }
            c.Close();
        }

        Dev Handle(Dev me, FrameStream fs, TcpClient c, Dictionary<string, object> m)
        {
            string t = Json.Str(m, "t", string.Empty);
            if (t == "hello")
            {
                Dev d;
                lock (gate)
                {
                    string key = Json.Str(m, "key", string.Empty);
                    if (!byKey.TryGetValue(key, out d))
                    {
                        string id;
                        do id = rnd.Next(100000000, 1000000000).ToString(); while (byId.ContainsKey(id));
                        byKey[key] = byId[id] = d = new Dev { Id = id };
                    }
                    d.Name = Json.Str(m, "name", string.Empty);
                    d.Firm = Json.Str(m, "firm", string.Empty);
                    d.Conn = fs;
                    d.Local = ((IPEndPoint)c.Client.LocalEndPoint).Address.ToString();
                }
                fs.Send(Json.Obj("t", "hello", "id", d.Id));
                fs.Send(Json.Obj("t", "license", "ok", false, "reason", string.IsNullOrEmpty(Json.Str(m, "code", null)) ? "lisans_gerekli" : "kod_gecersiz"));
                Dictionary<string, object> f = Firm(d.Firm);
                if (f != null) fs.Send(Json.Obj("t", "firm", "name", f["name"], "code", f["code"], "logo", Hash(LogoBytes(f))));
                if (updVer != null && updVer != Json.Str(m, "ver", null))
                    fs.Send(Json.Obj("t", "update", "ver", updVer, "url", "http://" + d.Local + ":" + (Port + 1) + "/" + Path.GetFileName(updFile)));
                PushRequests(d.Id);
                return d;
            }
            if (me == null) return null;
            switch (t)
            {
                case "activate":
                    fs.Send(Json.Obj("t", "license", "ok", false, "reason", "kod_gecersiz"));
                    break;
                case "status":
                    var on = new Dictionary<string, object>();
                    foreach (object id in (List<object>)m["ids"]) on[(string)id] = Online((string)id);
                    fs.Send(Json.Obj("t", "status", "online", on));
                    break;
                case "connect":
                    Connect(me, fs, m);
                    break;
                case "pkg":
                    var list = new List<object>();
                    lock (gate)
                        foreach (Dev d in byId.Values)
                            if (d != me && d.Firm.Length > 0 && d.Firm == me.Firm) list.Add(Json.Obj("id", d.Id, "name", d.Name, "online", d.Conn != null));
                    fs.Send(Json.Obj("t", "pkg", "devices", list));
                    break;
                case "support":
                    var items = new List<object>();
                    lock (gate) foreach (var it in support) if ((string)it["firm"] == Code(me.Firm)) items.Add(View(it));
                    fs.Send(Json.Obj("t", "support", "items", items));
                    break;
                case "support_new":
                    Dictionary<string, object> f = Firm(Json.Str(m, "firm", string.Empty));
                    if (f == null) break;
                    var item = Json.Obj("rid", Crypto.Random(6), "id", me.Id, "firm", f["code"], "name", Json.Str(m, "name", me.Name),
                        "user", Json.Str(m, "user", string.Empty), "note", Json.Str(m, "note", string.Empty),
                        "created", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds, "state", "waiting", "by", string.Empty);
                    lock (gate) support.Add(item);
                    Push(item, "new");
                    break;
                case "support_take":
                case "support_close":
                    Dictionary<string, object> found = null;
                    lock (gate)
                        foreach (var it in support)
                            if ((string)it["rid"] == Json.Str(m, "rid", null) && (string)it["firm"] == Code(me.Firm)) found = it;
                    if (found == null) break;
                    if (t == "support_close") { lock (gate) support.Remove(found); Push(found, "del"); break; }
                    found["state"] = "taken";
                    found["by"] = me.Name;
                    Push(found, "upd");
                    break;
                case "logo":
                    foreach (var fi in firms)
                    {
                        byte[] logo = LogoBytes(fi);
                        if (Hash(logo) == Json.Str(m, "hash", null))
                            fs.Send(Json.Obj("t", "logo", "hash", Hash(logo), "data", Convert.ToBase64String(logo)));
                    }
                    break;
            }
            return null;
        }

        void Connect(Dev me, FrameStream fs, Dictionary<string, object> m)
        {
            string target = Json.Str(m, "target", string.Empty);
            Dev d;
            lock (gate) byId.TryGetValue(target, out d);
            if (d == null || d.Conn == null)
            {
                fs.Send(Json.Obj("t", "connect_fail", "rq", m["rq"], "reason", d == null ? "bulunamadi" : "cevrimdisi"));
                return;
            }
            string sid = Crypto.Random(8);
            var p = new Pair { A = Crypto.Random(16), B = Crypto.Random(16) };
            lock (gate) pairs[sid] = p;
            d.Conn.Send(Json.Obj("t", "incoming", "sid", sid, "token", p.B, "from", me.Id, "name", me.Name));
            fs.Send(Json.Obj("t", "pending", "rq", m["rq"], "sid", sid, "token", p.A));
            lock (gate)
                foreach (var it in support)
                    if ((string)it["id"] == target && (string)it["firm"] == Code(me.Firm)) { it["state"] = "session"; it["by"] = me.Name; }
            PushRequests(target);
        }

        // İki taraf katılınca baytlar iki yöne aktarılır
        void Join(TcpClient c, Dictionary<string, object> m)
        {
            Pair p;
            lock (gate)
            {
                if (!pairs.TryGetValue(Json.Str(m, "sid", string.Empty), out p)) { c.Close(); return; }
                string token = Json.Str(m, "token", null);
                if (token == p.A) p.Ca = c; else if (token == p.B) p.Cb = c; else { c.Close(); return; }
                if (p.Ca == null || p.Cb == null) return;
                pairs.Remove(Json.Str(m, "sid", string.Empty));
            }
            new Thread(() => Pipe(p.Cb, p.Ca)) { IsBackground = true }.Start();
            Pipe(p.Ca, p.Cb);
        }

        static void Pipe(TcpClient from, TcpClient to)
        {
            try { from.GetStream().CopyTo(to.GetStream()); } catch { }
            from.Close();
            to.Close();
        }

        bool Online(string id)
        {
            Dev d;
            lock (gate) return byId.TryGetValue(id, out d) && d.Conn != null;
        }

        Dictionary<string, object> View(Dictionary<string, object> it)
        {
            var v = new Dictionary<string, object>(it);
            v["online"] = Online((string)it["id"]);
            return v;
        }

        // Talebin firmasına bağlı tüm cihazlara bildirilir
        void Push(Dictionary<string, object> it, string kind)
        {
            var msg = Json.Obj("t", "support_upd", "kind", kind, "item", View(it));
            var to = new List<FrameStream>();
            lock (gate) foreach (Dev d in byId.Values) if (d.Conn != null && Code(d.Firm) == (string)it["firm"]) to.Add(d.Conn);
            foreach (FrameStream f in to) try { f.Send(msg); } catch { }
        }

        void PushRequests(string id)
        {
            var mine = new List<Dictionary<string, object>>();
            lock (gate) foreach (var it in support) if ((string)it["id"] == id) mine.Add(it);
            foreach (var it in mine) Push(it, "upd");
        }

        Dictionary<string, object> Firm(string code)
        {
            foreach (var f in firms) if ((string)f["code"] == code) return f;
            return null;
        }

        string Code(string firm)
        {
            Dictionary<string, object> f = Firm(firm);
            return f == null ? "-" : (string)f["code"];
        }

        byte[] LogoBytes(Dictionary<string, object> f) { return File.ReadAllBytes(Path.Combine(dir, (string)f["logo"])); }

        static string Hash(byte[] b)
        {
            using (var h = SHA1.Create()) return Crypto.Hex(h.ComputeHash(b)).Substring(0, 16);
        }
    }
}
