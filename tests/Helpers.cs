/*
 * Shared helpers for the UI tests. They give each test its own Settings, backed by fresh temporary
 * files and pointed at one local RelayServer that starts on first use, and they start RelayClients
 * and wait for them to be ready. All window work goes through a single background STA thread that
 * runs a message loop and is reached by Invoke or BeginInvoke on a hidden control, so forms and
 * their nested controls are only searched and changed on that thread. Tests run one at a time, as
 * the assembly attribute sets, because they share the relay, the UI thread and static fields.
 */
extern alias stub;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using stub::RelayStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroZo.Tests
{
    static class H
    {
        public static string Tmp() { return Path.Combine(Path.GetTempPath(), "cz-" + Guid.NewGuid().ToString("N") + ".json"); }

        /// <summary>
        /// Binding port 0 makes the system pick an unused loopback port, which is read back and
        /// freed so the caller can bind it.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static RelayServer relay;
        public static RelayServer Relay
        {
            get
            {
                // Built and started once, on first access, and never stopped; the update arguments
                // are null, so Start opens only the TCP listener.
                if (relay == null) { relay = new RelayServer(FreePort(), null, null); relay.Start(); }
                return relay;
            }
        }

        // Kullanıcı ayarı makine ayarına bağlı, aracı bu makinedeki yerine geçen sunucu
        public static Settings Cfg(int port = 0, string firm = null)
        {
            // The user and host settings each get their own new temp file, so no saved state
            // carries over between tests.
            var s = new Settings(Tmp()) { Host = new Settings(Tmp()) };
            // A port of 0 means the shared relay; a test passes its own port to use another relay.
            s.C.Set("relay", "127.0.0.1:" + (port == 0 ? Relay.Port : port));
            if (firm != null) s.Firm = firm;
            return s;
        }

        // Lisans yalnız testin kendi çağrısıyla, istemcinin ileti işleyişinden verilir
        public static RelayClient Client(Settings cfg, bool licensed, Action<RelayClient> beforeStart = null)
        {
            var r = new RelayClient(cfg);
            if (beforeStart != null) beforeStart(r);
            r.Start();
            // The assertion fails the test unless both Id and LastError are set within the default
            // 15 seconds.
            Assert.True(Wait(() => r.Id != null && r.LastError != null));
            if (licensed) r.Handle(Json.Obj("t", "license", "ok", true, "expiry", 0L));
            return r;
        }

        /// <summary>
        /// Polls every 40 ms and returns true as soon as the condition holds, even on the first
        /// check; it returns false once more than ms milliseconds have passed with the condition
        /// still false.
        /// </summary>
        public static bool Wait(Func<bool> c, int ms = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!c()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(40); }
            return true;
        }

        // Tüm pencereler tek bir arayüz iş parçacığında
        static Control ui;
        static Control Anchor()
        {
            if (ui != null) return ui;
            var ready = new ManualResetEvent(false);
            // The handle is forced before ready is set, so Invoke has a window to post to from the
            // first call; Application.Run keeps the loop alive for every form made through Ui.
            var t = new Thread(() => { ui = new Control(); ui.CreateControl(); IntPtr h = ui.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            return ui;
        }

        public static T Ui<T>(Func<T> f) { return (T)Anchor().Invoke(f); }
        public static void Ui(Action a) { Anchor().Invoke(a); }
        /// <summary>
        /// Unlike Ui, this returns without waiting, so the test thread can go on to find and answer
        /// a window that the action opens.
        /// </summary>
        public static void Later(Action a) { Anchor().BeginInvoke(a); }

        // Açık olan T türündeki pencereyi bekler
        public static T Open<T>() where T : Form
        {
            T found = null;
            // Only visible forms count, and the first visible form of type T in OpenForms is
            // returned.
            Assert.True(Wait(() => (found = Ui(() => { foreach (Form f in Application.OpenForms) if (f is T && f.Visible) return (T)f; return null; })) != null));
            return found;
        }

        public static void CloseAll()
        {
            // The list is copied first because disposing a form removes it from OpenForms while
            // that collection is being enumerated.
            Ui(() => { foreach (Form f in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms))) f.Dispose(); });
        }

        /// <summary>
        /// Walks depth-first and yields each control before its children; the root itself is never
        /// yielded.
        /// </summary>
        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T x in All<T>(c)) yield return x;
            }
        }

        public static T Find<T>(Control root, Func<T, bool> p) where T : Control
        {
            foreach (T c in All<T>(root)) if (p(c)) return c;
            return null;
        }
    }
}
