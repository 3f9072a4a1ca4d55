using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CalroZo
{
    // Bağlanılan bilgisayarın tarafı: kimlik, onay, ekran gönderimi, gelen fare ve klavye
    public class HostSession
    {
        readonly FrameStream fs;
        readonly Settings cfg;
        readonly string fromName;
        public readonly string FromId;
        volatile bool stopped, control;

        public Func<string, bool, bool> ConsentPrompt;
        public bool AllowControl;
        public Action<HostSession> OnElevateRequest;
        public Action<string> OnChat, OnLeaveMessage;
        public Action<string, string> OnStatus;
        public Action OnEnded;

        public HostSession(FrameStream stream, Settings cfg, string fromId, string fromName)
        {
            fs = stream;
            this.cfg = cfg;
            FromId = fromId;
            this.fromName = fromName;
            AllowControl = cfg.AllowControlDefault;
        }

        public void Run()
        {
            try
            {
                // Parola ağdan geçmez: izleyen, türetilmiş anahtarla rastgele sayıyı imzalar
                string nonce = Crypto.Random(16);
                bool ua = cfg.UnattendedEnabled;
                fs.Send(Json.Obj("t", "hi", "name", cfg.DeviceName, "ua", ua, "salt", cfg.UnattendedSalt, "iter", cfg.UnattendedIter, "nonce", nonce));
                Dictionary<string, object> m = fs.Receive();
                if (m == null) return;
                string proof = Json.Str(m, "proof", null);
                if (proof != null)
                {
                    if (!ua || proof != Crypto.Proof(Crypto.Unhex(cfg.UnattendedKey), nonce))
                    {
                        fs.Send(Json.Obj("t", "deny", "reason", "password"));
                        return;
                    }
                }
                else
                {
                    Func<string, bool, bool> ask = ConsentPrompt;
                    string who = string.IsNullOrEmpty(fromName) ? Ids.FormatId(FromId) : fromName + " (" + Ids.FormatId(FromId) + ")";
                    if (ask == null || !ask(who, ua))
                    {
                        fs.Send(Json.Obj("t", "deny", "reason", "consent"));
                        return;
                    }
                }
                control = AllowControl && Json.Bool(m, "control", false);
                fs.Send(Json.Obj("t", "ok", "control", control));
                if (OnStatus != null) OnStatus("bagli", fromName);
                new Thread(SendScreen) { IsBackground = true }.Start();
                while (!stopped && (m = fs.Receive()) != null && Dispatch(m)) { }
            }
            catch (Exception e)
            {
                if (!stopped) Log.E("oturum", e);
            }
            finally
            {
                stopped = true;
                fs.Close();
                if (OnEnded != null) OnEnded();
            }
        }

        bool Dispatch(Dictionary<string, object> m)
        {
            switch (Json.Str(m, "t", string.Empty))
            {
                case "mouse":
                    if (!control) break;
                    Cursor.Position = new Point((int)Json.Lng(m, "x", 0), (int)Json.Lng(m, "y", 0));
                    if (m.ContainsKey("b")) Native.Button((int)Json.Lng(m, "b", 0), Json.Bool(m, "down", false));
                    break;
                case "wheel":
                    if (control) Native.Wheel((int)Json.Lng(m, "d", 0));
                    break;
                case "key":
                    if (control) Native.Key((int)Json.Lng(m, "k", 0), Json.Bool(m, "down", false));
                    break;
                case "chat":
                    if (OnChat != null) OnChat(Json.Str(m, "text", string.Empty));
                    break;
                case "leave":
                    if (OnLeaveMessage != null) OnLeaveMessage(Json.Str(m, "text", string.Empty));
                    break;
                case "elevate":
                    if (OnElevateRequest != null) OnElevateRequest(this);
                    else SendElevateState("denied", "unsupported");
                    break;
                case "bye":
                    return false;
            }
            return true;
        }

        // Ekran JPEG olarak, yalnız değiştiğinde gönderilir
        void SendScreen()
        {
            string last = null;
            while (!stopped)
            {
                try
                {
                    Rectangle b = Screen.PrimaryScreen.Bounds;
                    using (var bmp = new Bitmap(b.Width, b.Height))
                    using (var ms = new MemoryStream())
                    {
                        using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                        bmp.Save(ms, ImageFormat.Jpeg);
                        string img = Convert.ToBase64String(ms.ToArray());
                        if (img != last) fs.Send(Json.Obj("t", "frame", "img", img));
                        last = img;
                    }
                }
                catch (Exception e)
                {
                    if (!stopped) Log.E("ekran", e);
                    Stop();
                }
                Thread.Sleep(150);
            }
        }

        public void SendChat(string text) { Try(Json.Obj("t", "chat", "text", text)); }

        public void SendElevateState(string state, string reason) { Try(Json.Obj("t", "elevate", "state", state, "reason", reason)); }

        void Try(Dictionary<string, object> m)
        {
            try { fs.Send(m); } catch (Exception e) { Log.E("oturum", e); }
        }

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            Try(Json.Obj("t", "bye"));
            fs.Close();
        }
    }

    // Bağlanan tarafın oturumu: kimlik doğrulama, görüntü, girdi, sohbet, yeniden bağlanma
    public class ViewerSession
    {
        FrameStream fs;
        readonly string savedPw;
        readonly bool wantControl;
        volatile bool stopped;

        public Func<FrameStream> Reconnector;
        public Func<string, string> PasswordProvider;
        public event Action Connected, Ended;
        public event Action<string> Denied, Chat;
        public event Action<Bitmap> Frame;
        public event Action<string, string> ElevateState;
        public string UsedPassword, HostName;
        public bool UsedSavedPassword, Control;

        public ViewerSession(FrameStream stream, string savedPw, bool control)
        {
            fs = stream;
            this.savedPw = savedPw;
            wantControl = control;
        }

        public void Start() { new Thread(Run) { IsBackground = true }.Start(); }

        void Run()
        {
            FrameStream f = fs;
            while (f != null)
            {
                bool dropped = false;
                try { dropped = Session(f); }
                catch (Exception e) { dropped = !stopped; Log.E("izleme", e); }
                f.Close();
                if (stopped || !dropped || Reconnector == null) break;
                fs = f = Reconnector();
            }
            stopped = true;
            if (Ended != null) Ended();
        }

        // Bağlantı beklenmedik biçimde koparsa true
        bool Session(FrameStream f)
        {
            Dictionary<string, object> m = f.Receive();
            if (m == null) return false;
            HostName = Json.Str(m, "name", null);
            string pw = null;
            if (Json.Bool(m, "ua", false))
            {
                if (UsedPassword != null) pw = UsedPassword;
                else if (savedPw != null) { pw = savedPw; UsedSavedPassword = true; }
                else if (PasswordProvider != null) pw = PasswordProvider(HostName);
            }
            string proof = pw == null ? null
                : Crypto.Proof(Secret.Derive(pw, Crypto.Unhex(Json.Str(m, "salt", string.Empty)), (int)Json.Lng(m, "iter", 20000)), Json.Str(m, "nonce", string.Empty));
            f.Send(Json.Obj("t", "auth", "proof", proof, "control", wantControl));
            m = f.Receive();
            if (m == null) return false;
            if (Json.Str(m, "t", null) != "ok")
            {
                stopped = true;
                if (Denied != null) Denied(Json.Str(m, "reason", string.Empty));
                return false;
            }
            UsedPassword = pw;
            Control = Json.Bool(m, "control", false);
            if (Connected != null) Connected();
            while ((m = f.Receive()) != null)
            {
                switch (Json.Str(m, "t", string.Empty))
                {
                    case "frame":
                        var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(Json.Str(m, "img", string.Empty))));
                        if (Frame != null) Frame(bmp); else bmp.Dispose();
                        break;
                    case "chat":
                        if (Chat != null) Chat(Json.Str(m, "text", string.Empty));
                        break;
                    case "elevate":
                        string st = Json.Str(m, "state", null);
                        if (ElevateState != null) ElevateState(st, Json.Str(m, "reason", null));
                        if (st == "ok") return true;    // hizmet devralır: yeniden bağlan
                        break;
                    case "bye":
                        stopped = true;
                        return false;
                }
            }
            return !stopped;
        }

        void Send(params object[] kv)
        {
            try { fs.Send(Json.Obj(kv)); } catch (Exception e) { Log.W("izleme yazma: " + e.Message); }
        }

        // b: 0 sol, 1 sağ, 2 orta; b < 0 yalnız hareket
        public void SendMouse(int x, int y, int b, bool down)
        {
            if (b < 0) Send("t", "mouse", "x", x, "y", y);
            else Send("t", "mouse", "x", x, "y", y, "b", b, "down", down);
        }

        public void SendWheel(int delta) { Send("t", "wheel", "d", delta); }
        public void SendKey(int vk, bool down) { Send("t", "key", "k", vk, "down", down); }
        public void SendChat(string text) { Send("t", "chat", "text", text); }
        public void LeaveMessage(string text) { Send("t", "leave", "text", text); }
        public void RequestElevate() { Send("t", "elevate"); }

        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            Send("t", "bye");
            fs.Close();
        }
    }

    // Uzak ekran penceresi
    public class RemoteForm : Form
    {
        readonly ViewerSession vs;
        readonly Surface screen = new Surface { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 23, 42) };
        readonly Panel chat = new Panel { Dock = DockStyle.Right, Width = 300, BackColor = Theme.Card, Visible = false };
        readonly ChatLog log = new ChatLog();
        readonly Field input = new Field { Placeholder = "Mesaj yazın", Dock = DockStyle.Bottom, Height = 44 };
        readonly Txt status = new Txt("Bağlanıyor…", Theme.F(9.5f), Theme.Muted, false);
        Bitmap frame;
        bool forced, denied;

        public RemoteForm(ViewerSession vs, string title)
        {
            this.vs = vs;
            Text = title + " · CalroZo";
            Size = new Size(1100, 720);
            BackColor = Theme.Bg;
            KeyPreview = true;
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8), BackColor = Theme.Card };
            Action<string, string, BtnKind, Action> add = (text, icon, kind, act) =>
            {
                var b = new Btn(text, kind, icon) { Height = 36, TabStop = false };
                b.Width = b.PreferredWidth();
                b.Click += (s, e) => act();
                bar.Controls.Add(b);
            };
            add("Sohbet", "chat", BtnKind.Secondary, () => chat.Visible = !chat.Visible);
            add("Yönetici izni iste", "shield", BtnKind.Secondary, () => { vs.RequestElevate(); status.Text = "Yönetici izni istendi…"; });
            add("Bitir", "power", BtnKind.DangerGhost, Close);
            status.Size = new Size(420, 36);
            status.TextAlign = ContentAlignment.MiddleLeft;
            bar.Controls.Add(status);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, BackColor = Theme.Card };
            var send = new Btn("Gönder", BtnKind.Primary, "arrow") { Width = 110, Height = 36 };
            send.Click += (s, e) => SendText(false);
            var leave = new Btn("Mesaj bırak", BtnKind.Secondary) { Width = 130, Height = 36 };
            leave.Click += (s, e) => SendText(true);
            buttons.Controls.Add(send);
            buttons.Controls.Add(leave);
            log.Dock = DockStyle.Fill;
            chat.Controls.Add(log);
            chat.Controls.Add(input);
            chat.Controls.Add(buttons);
            Controls.Add(screen);
            Controls.Add(chat);
            Controls.Add(bar);

            screen.Paint += PaintScreen;
            screen.MouseMove += (s, e) => Mouse(e, -1, false);
            screen.MouseDown += (s, e) => Mouse(e, Button(e), true);
            screen.MouseUp += (s, e) => Mouse(e, Button(e), false);
            screen.MouseWheel += (s, e) => { if (vs.Control) vs.SendWheel(e.Delta); };
            KeyDown += (s, e) => Key(e, true);
            KeyUp += (s, e) => Key(e, false);

            vs.Connected += () => Ui(() => status.Text = vs.Control ? "Bağlı · uzaktan yönetim" : "Bağlı · yalnız izleme");
            vs.Denied += r => Ui(() =>
            {
                denied = true;
                Confirm.Info(this, "Bağlantı kurulamadı", r == "password" ? "Şifre yanlış." : "Karşı taraf bağlantıyı onaylamadı.", true);
                ForceClose();
            });
            vs.Frame += bmp => Ui(() =>
            {
                if (frame != null) frame.Dispose();
                frame = bmp;
                screen.Invalidate();
            });
            vs.Chat += t => Ui(() => { chat.Visible = true; log.Append(vs.HostName ?? "Karşı taraf", t); });
            vs.ElevateState += (st, r) => Ui(() => status.Text = st == "ok" ? "Yönetici izni verildi, bağlantı yenileniyor…"
                : st == "denied" ? "Yönetici izni verilmedi." : "Yönetici hizmeti başlatılamadı.");
            vs.Ended += () => Ui(() => { if (!denied) ForceClose(); });
        }

        void Ui(Action a)
        {
            try { if (!IsDisposed) BeginInvoke(a); } catch { }
        }

        void SendText(bool leave)
        {
            string t = input.Text.Trim();
            if (t.Length == 0) return;
            input.Text = string.Empty;
            if (leave) vs.LeaveMessage(t); else vs.SendChat(t);
            log.Append(leave ? "Bırakılan mesaj" : "Siz", t);
        }

        // Görüntünün pencerede kapladığı alan (oran korunur)
        RectangleF View()
        {
            if (frame == null) return RectangleF.Empty;
            float k = Math.Min((float)screen.Width / frame.Width, (float)screen.Height / frame.Height);
            return new RectangleF((screen.Width - frame.Width * k) / 2, (screen.Height - frame.Height * k) / 2, frame.Width * k, frame.Height * k);
        }

        void PaintScreen(object s, PaintEventArgs e)
        {
            if (frame == null)
            {
                Theme.TextIn(e.Graphics, status.Text, Theme.S(11f), Color.White, screen.ClientRectangle, StringAlignment.Center);
                return;
            }
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            e.Graphics.DrawImage(frame, View());
        }

        static int Button(MouseEventArgs e) { return e.Button == MouseButtons.Right ? 1 : e.Button == MouseButtons.Middle ? 2 : 0; }

        void Mouse(MouseEventArgs e, int b, bool down)
        {
            RectangleF v = View();
            if (!vs.Control || v.Width <= 0 || !v.Contains(e.Location)) return;
            vs.SendMouse((int)((e.X - v.X) * frame.Width / v.Width), (int)((e.Y - v.Y) * frame.Height / v.Height), b, down);
        }

        void Key(KeyEventArgs e, bool down)
        {
            if (!vs.Control || input.Box.Focused) return;
            vs.SendKey((int)e.KeyCode, down);
            e.Handled = true;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            return vs.Control && !input.Box.Focused ? false : base.ProcessDialogKey(keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!forced && !Confirm.Ask(this, "Oturumu bitir", "Uzak bilgisayarla bağlantı kapatılsın mı?", "Bitir", true))
            {
                e.Cancel = true;
                return;
            }
            forced = true;
            vs.Stop();
            base.OnFormClosing(e);
        }

        public void ForceClose()
        {
            forced = true;
            if (!IsDisposed) Close();
        }
    }
}
