/*
 * Main window of a remote desktop client. It builds a title bar, a side navigation and five page
 * panels inside a host panel, and LayoutAll re-lays them out on every resize by handing off to the
 * current page's layout method. Relay events arrive off the UI thread and are passed through
 * BeginInvoke before any control is touched. Outgoing connections run DoConnect, then the relay
 * request, then OnConnectResult, then OpenViewer; incoming ones run OnIncoming, then
 * HandleIncoming on a worker thread. A five-second timer polls online state into lastOnline, which
 * device cards and history rows read through IsOn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace CalroZo
{
    public class MainForm : ModernForm
    {
        private readonly Settings cfg;
        private readonly RelayClient relay;
        private readonly Toaster toast;
        private SideNav nav;
        private Panel top;
        private Panel host;
        private Txt lblTitle;
        private Txt lblSub;
        private WinBtn bMin;
        private WinBtn bMax;
        private WinBtn bClose;
        /// <summary>
        /// One panel per navigation entry. The index matches the nav item order and the Titles and
        /// Subs arrays, and ShowPage and LayoutAll switch on it.
        /// </summary>
        private Panel[] pages;
        /// <summary>
        /// Index of the visible page. The render methods return early unless it equals their own
        /// page, so ShowPage sets it before rendering.
        /// </summary>
        private int page;
        private CardPanel hero;
        private CardPanel connectCard;
        private Btn btnCopyId;
        private Btn btnUa;
        private Field inpTarget;
        private Segmented mode;
        private Btn btnConnect;
        private Txt lblConnTitle;
        private Txt lblConnSub;
        private Txt lblConnHint;
        private Txt lblSecDevices;
        private Btn lnkAllDevices;
        private Panel homeStrip;
        private Field inpSearch;
        private Btn btnAddDev;
        private Btn btnPkg;
        private Panel devGrid;
        private Panel histList;
        private Panel setWrap;
        private CardPanel cUa;
        private CardPanel cPref;
        private CardPanel cLic;
        private CardPanel cAbout;
        private Toggle tgControl;
        private Toggle tgBoot;
        private Btn btnUaSet;
        private Btn btnUaOff;
        private Btn btnActivate;
        /// <summary>
        /// Cleaned nine-character id queued by ConnectTo while the relay is offline. RefreshStatus
        /// takes it and clears it once the relay reports online. Only the most recent request is
        /// kept.
        /// </summary>
        private string pendingConnect;
        private System.Windows.Forms.Timer statusTimer;
        private SupportPage supPage;
        /// <summary>
        /// Count of open viewer windows plus running hosted sessions. Hosted sessions change it
        /// from worker threads, so every update goes through Interlocked.
        /// </summary>
        public static int ActiveSessions;
        /// <summary>
        /// Optional callback taking a title and a body, raised only when a new support request
        /// arrives. OnSupport copies it to a local before testing it for null and calling it.
        /// </summary>
        public Action<string, string> Notify;
        /// <summary>
        /// Hash of the firm logo now held by nav. OnFirm compares the relay's hash against it so
        /// the image file is reloaded only when the hash changes.
        /// </summary>
        private string logoHash;
        /// <summary>
        /// True while the activation dialog is showing. It keeps license events and buttons from
        /// stacking a second modal dialog on top of the first.
        /// </summary>
        private bool activationOpen;
        /// <summary>
        /// Set only when the user asks for the licensed device list. OnPkgDevices ignores any reply
        /// that arrives while it is false, then clears it, so each request is answered once.
        /// </summary>
        private bool pkgAsked;
        /// <summary>
        /// Follows the segmented selector: index 0 means remote control and index 1 means view
        /// only. Each new ViewerSession reads it when the session is created.
        /// </summary>
        private bool controlMode = true;
        /// <summary>
        /// Last reported online flag for each id. An id the relay has never reported reads as
        /// offline through IsOn.
        /// </summary>
        private Dictionary<string, bool> lastOnline = new Dictionary<string, bool>();

        /// <summary>
        /// Builds the UI before wiring events. ShowPage(0) needs nav, the title labels and every
        /// page to exist, and relay handlers may call RefreshStatus, which reads nav.
        /// </summary>
        public MainForm(Settings cfg, RelayClient relay)
        {
            this.cfg = cfg;
            this.relay = relay;
            Text = "CalroZo";
            Resizable = true;
            Minimizable = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1120, 700);
            MinimumSize = new Size(760, 560);
            toast = new Toaster(this);
            BuildShell();
            BuildHome();
            BuildDevices();
            BuildHistory();
            BuildSettings();
            ShowPage(0);
            // BeginInvoke throws when the window handle is not yet created or is already
            // destroyed. The empty catch drops such events instead of letting the relay's thread
            // fail.
            relay.StateChanged += () =>
            {
                try { BeginInvoke(new Action(RefreshStatus)); } catch { }
            };
            // These two handlers do their own marshalling to the UI thread inside the method, so
            // they are attached directly.
            relay.Incoming += OnIncoming;
            relay.StatusReceived += OnStatusReceived;
            relay.PkgDevicesReceived += list =>
            {
                try { BeginInvoke(new Action(() => OnPkgDevices(list))); } catch { }
            };
            relay.LicenseProblem += reason =>
            {
                try { BeginInvoke(new Action(() => OnLicenseProblem(reason))); } catch { }
            };
            relay.SupportChanged += (kind, it) =>
            {
                try { BeginInvoke(new Action(() => OnSupport(kind, it))); } catch { }
            };
            relay.FirmChanged += () =>
            {
                try { BeginInvoke(new Action(OnFirm)); } catch { }
            };
            Updater.Status += st =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        nav.UpdateText = st;
                        nav.Invalidate();
                    }));
                }
                catch { }
            };
            // Runs on the UI thread. Every five seconds it re-queries online status for saved and
            // recent ids.
            statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            statusTimer.Tick += (s, e) => PollStatus();
            statusTimer.Start();
            Resize += (s, e) => LayoutAll();
            // The first full layout, status refresh and poll wait until the form is shown. By then
            // ClientSize is final and the relay may already have an id.
            Shown += (s, e) =>
            {
                LayoutAll();
                RefreshStatus();
                RefreshUa();
                PollStatus();
            };
        }

        /// <summary>
        /// Thin wrapper so that every message passes an icon name; "info" is used when none is
        /// given.
        /// </summary>
        private void Toast(string msg, string icon = "info")
        {
            toast.Show(msg, icon);
        }

        /// <summary>
        /// Creates the controls that outlast every page: the host container, the top bar with its
        /// window buttons, the side navigation and the five page panels. The support page is
        /// created here too.
        /// </summary>
        private void BuildShell()
        {
            host = new Panel { BackColor = Theme.Bg };
            Controls.Add(host);
            top = new Panel { BackColor = Theme.Bg, Height = 78 };
            // The top bar draws the firm logo and name itself. Its height grows through TopH when
            // either is present.
            top.Paint += (s, e) => PaintFirm(e.Graphics);
            lblTitle = new Txt(string.Empty, Theme.S(17f), Theme.Text, false);
            lblSub = new Txt(string.Empty, Theme.F(9.5f, FontStyle.Regular), Theme.Muted, false);
            top.Controls.Add(lblTitle);
            top.Controls.Add(lblSub);
            bMin = new WinBtn("min", false);
            bMax = new WinBtn("max", false);
            bClose = new WinBtn("close", true);
            bMin.Click += (s, e) => { WindowState = FormWindowState.Minimized; };
            bMax.Click += (s, e) =>
            {
                WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            };
            // The close button only hides the window. The app keeps running, matching
            // OnFormClosing.
            bClose.Click += (s, e) => Hide();
            top.Controls.Add(bMin);
            top.Controls.Add(bMax);
            top.Controls.Add(bClose);
            MakeDraggable(top);
            MakeDraggable(lblTitle);
            MakeDraggable(lblSub);
            Controls.Add(top);
            nav = new SideNav();
            nav.Items = new NavItem[]
            {
                new NavItem("monitor", "Bağlan"),
                new NavItem("devices", "Cihazlarım"),
                new NavItem("clock", "Geçmiş"),
                new NavItem("settings", "Ayarlar"),
                new NavItem("bell", "Destek talepleri")
            };
            nav.Navigate += i => ShowPage(i);
            MakeDraggable(nav);
            Controls.Add(nav);
            // After the two overrides below, pages 0 to 3 scroll. Page 4 does not, because the
            // support page docks to fill it and handles its own content.
            pages = new Panel[5];
            for (int i = 0; i < 5; i++)
            {
                pages[i] = new Panel { BackColor = Theme.Bg, Visible = false, AutoScroll = i != 0 };
                host.Controls.Add(pages[i]);
            }
            pages[0].AutoScroll = true;
            pages[4].AutoScroll = false;
            supPage = new SupportPage(relay) { Dock = DockStyle.Fill };
            // Connect requests from support requests go through ConnectTo, which applies the same
            // id check and the offline queue as the rest of the form.
            supPage.Connect = id => ConnectTo(id);
            pages[4].Controls.Add(supPage);
        }

        /// <summary>
        /// Shows only panel i, marks the nav entry and sets the header text from Titles and Subs.
        /// It rebuilds the data of the page being opened and then runs a full layout.
        /// </summary>
        private void ShowPage(int i)
        {
            page = i;
            for (int p = 0; p < pages.Length; p++)
                pages[p].Visible = p == i;
            nav.Selected = i;
            nav.Invalidate();
            lblTitle.Text = Titles[i];
            lblSub.Text = Subs[i];
            if (i == 1) RenderDevices();
            if (i == 2) RenderHistory();
            if (i == 3) RefreshSettings();
            if (i == 4)
            {
                // The support page asks the relay for fresh items and redraws with what it already
                // holds. OnSupport redraws again when the reply arrives.
                relay.RefreshSupport();
                supPage.Render();
            }
            LayoutAll();
        }

        /// <summary>
        /// Places the nav, top bar and host from the client size, then calls the layout of the
        /// current page. The nav check returns until BuildShell has run.
        /// </summary>
        private void LayoutAll()
        {
            if (nav == null) return;
            Size client = ClientSize;
            // Below 980 px the nav collapses to 78 px. For example, a 900 px wide window leaves
            // 822 px for the top bar and host.
            nav.Compact = client.Width < 980;
            int navW = nav.Compact ? 78 : 248;
            nav.Bounds = new Rectangle(0, 0, navW, client.Height);
            int topH = TopH;
            top.Bounds = new Rectangle(navW, 0, client.Width - navW, topH);
            // The title sits 62 px above the bottom of the top bar: y 16 in the plain 78 px bar, y
            // 88 in the 150 px bar, leaving room for the firm band above.
            int titleY = topH - 62;
            lblTitle.Bounds = new Rectangle(32, titleY, top.Width - 200, 30);
            lblSub.Bounds = new Rectangle(33, titleY + 30, top.Width - 200, 20);
            top.Invalidate();
            // Window buttons are right-aligned at 42 px steps: close 50 px, max 92 px and min 134
            // px from the right edge.
            bClose.Location = new Point(top.Width - 50, 10);
            bMax.Location = new Point(top.Width - 92, 10);
            bMin.Location = new Point(top.Width - 134, 10);
            bMax.Icon = WindowState == FormWindowState.Maximized ? "restore" : "max";
            bMax.Invalidate();
            host.Bounds = new Rectangle(navW, topH, client.Width - navW, client.Height - topH);
            foreach (Panel p in pages)
                p.Bounds = new Rectangle(0, 0, host.Width, host.Height);
            switch (page)
            {
                case 0: LayoutHome(); break;
                case 1: LayoutDevices(); break;
                case 2: LayoutHistory(); break;
                case 3: LayoutSettings(); break;
                case 4: supPage.Render(); break;
            }
        }

        /// <summary>
        /// Takes the card's body rectangle and grows it by Pad on each side, plus 4 more pixels at
        /// the bottom. For example, Pad 14 with body (32, 8, 400, 300) gives bounds (18, -6, 428,
        /// 332).
        /// </summary>
        private static void Place(CardPanel c, int x, int y, int w, int h)
        {
            c.Bounds = new Rectangle(x - c.Pad, y - c.Pad, w + c.Pad * 2, h + c.Pad * 2 + 4);
        }

        /// <summary>
        /// Shifts an x measured from the card body into card coordinates by adding the card's
        /// padding.
        /// </summary>
        private static int CX(CardPanel c, int x)
        {
            return c.Pad + x;
        }

        /// <summary>
        /// Width left for page content after a 32 px margin on both sides and a vertical
        /// scrollbar's width, which is subtracted whether or not a scrollbar is showing.
        /// </summary>
        private int ContentW(Panel p)
        {
            return p.Width - 64 - SystemInformation.VerticalScrollBarWidth;
        }

        /// <summary>
        /// Builds the home page: the hero card that shows this machine's id and status, the connect
        /// card with the id box and mode selector, and a strip of device cards below them.
        /// </summary>
        private void BuildHome()
        {
            Panel p = pages[0];
            hero = new CardPanel { Gradient = true, Radius = 20, Pad = 14 };
            hero.Decor = PaintHero;
            btnCopyId = new Btn("Kopyala", BtnKind.Glass, "copy") { Size = new Size(116, 38), Font = Theme.S(9.5f) };
            btnCopyId.Click += (s, e) =>
            {
                // Before the relay has assigned an id there is nothing to copy, and no toast is
                // shown.
                if (string.IsNullOrEmpty(relay.Id)) return;
                try
                {
                    // Clipboard.SetText can throw when another process holds the clipboard. The
                    // catch drops the copy and its toast together.
                    Clipboard.SetText(Ids.FormatId(relay.Id));
                    Toast("Bağlantı adresi panoya kopyalandı.", "copy");
                }
                catch { }
            };
            btnUa = new Btn("Gözetimsiz erişim", BtnKind.Glass, "shield") { Size = new Size(184, 38), Font = Theme.S(9.5f) };
            btnUa.Click += (s, e) => ShowPage(3);
            hero.Controls.Add(btnCopyId);
            hero.Controls.Add(btnUa);
            p.Controls.Add(hero);

            connectCard = new CardPanel { Radius = 20, Pad = 14 };
            lblConnTitle = new Txt("Uzak masaya bağlan", Theme.S(13.5f), Theme.Text, false);
            lblConnSub = new Txt("Bağlanılacak bilgisayarın 9 haneli adresini girin.", Theme.F(9.5f, FontStyle.Regular), Theme.Muted, false);
            inpTarget = new Field { Placeholder = "Örn. 482 193 650", Icon = "monitor", Height = 52 };
            inpTarget.Box.Font = Theme.Mono(15f, FontStyle.Bold);
            // Enter starts a connection. SuppressKeyPress stops the key from also reaching the
            // text box.
            inpTarget.Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    DoConnect();
                }
            };
            // Keeps the box as at most nine characters in groups of three. For example, a cleaned
            // value of 4821936 is shown as "482 193 6". Writing Text raises this handler again,
            // but the second pass finds the text already formatted and stops. The caret then moves
            // to the end.
            inpTarget.Box.TextChanged += (s, e) =>
            {
                string digits = Ids.CleanId(inpTarget.Box.Text);
                if (digits.Length > 9) digits = digits.Substring(0, 9);
                string formatted = digits.Length > 6
                    ? digits.Substring(0, 3) + " " + digits.Substring(3, 3) + " " + digits.Substring(6)
                    : digits.Length > 3 ? digits.Substring(0, 3) + " " + digits.Substring(3) : digits;
                if (formatted != inpTarget.Box.Text)
                {
                    inpTarget.Box.Text = formatted;
                    inpTarget.Box.SelectionStart = formatted.Length;
                }
            };
            mode = new Segmented { Items = new string[] { "Uzaktan yönet", "Yalnız izle" }, IconNames = new string[] { "cursor", "eye" } };
            // Only the stored flag changes here. Sessions that are already open keep the mode they
            // started with.
            mode.Changed += (s, e) => { controlMode = mode.SelectedIndex == 0; };
            btnConnect = new Btn("Bağlan", BtnKind.Primary, "arrow") { IconRight = true, Height = 50, Font = Theme.S(11f) };
            btnConnect.Click += (s, e) => DoConnect();
            lblConnHint = new Txt("Şifre tanımlı bilgisayarlara şifreyle, diğerlerine karşı tarafın onayıyla bağlanılır.", Theme.F(8.8f, FontStyle.Regular), Theme.Subtle, true);
            foreach (Control c in new Control[] { lblConnTitle, lblConnSub, inpTarget, mode, btnConnect, lblConnHint })
                connectCard.Controls.Add(c);
            p.Controls.Add(connectCard);

            lblSecDevices = new Txt("Cihazlarım", Theme.S(12f), Theme.Text, false);
            lnkAllDevices = new Btn("Tümünü gör", BtnKind.Ghost, "arrow") { IconRight = true, Size = new Size(130, 34), Font = Theme.S(9.5f) };
            lnkAllDevices.Click += (s, e) => ShowPage(1);
            homeStrip = new Panel { BackColor = Theme.Bg };
            p.Controls.Add(lblSecDevices);
            p.Controls.Add(lnkAllDevices);
            p.Controls.Add(homeStrip);
        }

        /// <summary>
        /// Painted on the hero card by its Decor callback: two translucent circles and a small
        /// linked-dot figure, then the id, a status pill and a line of help text. Layout and
        /// RefreshStatus invalidate the card so it repaints with the relay's current state.
        /// </summary>
        private void PaintHero(Graphics g, RectangleF r)
        {
            using (var brush = new SolidBrush(Color.FromArgb(22, Color.White)))
                g.FillEllipse(brush, r.Right - 190f, r.Y - 120f, 320f, 320f);
            using (var brush = new SolidBrush(Color.FromArgb(14, Color.White)))
                g.FillEllipse(brush, r.Right - 90f, r.Bottom - 120f, 220f, 220f);
            using (var pen = new Pen(Color.FromArgb(30, Color.White), 1.2f))
            {
                PointF[] pts = new PointF[]
                {
                    new PointF(r.Right - 150f, r.Y + 70f),
                    new PointF(r.Right - 80f, r.Y + 40f),
                    new PointF(r.Right - 40f, r.Y + 110f),
                    new PointF(r.Right - 110f, r.Y + 150f)
                };
                g.DrawLines(pen, pts);
                g.DrawLine(pen, pts[0], pts[3]);
                g.DrawLine(pen, pts[0], pts[2]);
                using (var dot = new SolidBrush(Color.FromArgb(70, Color.White)))
                {
                    foreach (PointF pt in pts)
                        g.FillEllipse(dot, pt.X - 3.5f, pt.Y - 3.5f, 7f, 7f);
                }
            }
            float x = r.X + 30f;
            float y = r.Y + 28f;
            Theme.Text0(g, "BU BİLGİSAYARIN ADRESİ", Theme.S(8.5f), Color.FromArgb(215, Color.White), x, y);
            // Before the relay has assigned an id, dashes are shown in its place.
            string idText = string.IsNullOrEmpty(relay.Id) ? "— — —" : Ids.FormatId(relay.Id);
            // Cards narrower than 420 px use a 26 pt id instead of 32 pt.
            float idSize = r.Width < 420f ? 26f : 32f;
            Theme.Text0(g, idText, Theme.F(idSize, FontStyle.Bold), Color.White, x - 2f, y + 22f);
            string status;
            Color dotColor;
            // Green when online. When not licensed and an error is known, orange with that error.
            // Otherwise yellow, with either the last error or a connecting message.
            if (relay.Online)
            {
                status = "Çevrimiçi · bağlantıya hazır";
                dotColor = Color.FromArgb(134, 239, 172);
            }
            else if (!relay.Licensed && !string.IsNullOrEmpty(relay.LastError))
            {
                status = relay.LastError;
                dotColor = Color.FromArgb(253, 186, 116);
            }
            else
            {
                status = string.IsNullOrEmpty(relay.LastError) ? "Sunucuya bağlanıyor…" : relay.LastError;
                dotColor = Color.FromArgb(253, 224, 71);
            }
            Font font = Theme.S(9f);
            // The pill fits the text plus 34 px for the dot and padding, but never exceeds the
            // card width minus 60 px. Longer text is drawn clipped by TextIn.
            float pillW = Math.Min(r.Width - 60f, Theme.Measure(g, status, font).Width + 34f);
            // The pill starts below the id at 1.55 times the id size. For a 32 pt id that is 49.6
            // px under the id's top.
            RectangleF pill = new RectangleF(x, y + 22f + idSize * 1.55f, pillW, 28f);
            Theme.FillRound(g, pill, 14f, Color.FromArgb(46, Color.White));
            using (var brush = new SolidBrush(dotColor))
                g.FillEllipse(brush, pill.X + 12f, pill.Y + 10f, 8f, 8f);
            Theme.TextIn(g, status, font, Color.White, new RectangleF(pill.X + 27f, pill.Y, pill.Width - 32f, pill.Height), StringAlignment.Near, StringAlignment.Center, true);
            Theme.TextWrap(g, "Adresi size yardım edecek kişiyle paylaşın. Bağlantı yalnız siz onayladığınızda ya da gözetimsiz erişim şifresiyle başlar.", Theme.F(9f, FontStyle.Regular), Color.FromArgb(225, Color.White), new RectangleF(x, pill.Bottom + 14f, r.Width - 64f, 40f));
        }

        /// <summary>
        /// Puts the hero and connect cards side by side when the content width is at least 740 px,
        /// otherwise stacks them. Below the cards go the "devices" heading and the device strip.
        /// </summary>
        private void LayoutHome()
        {
            Panel p = pages[0];
            int w = ContentW(p);
            int x = 32;
            int y = 8;
            bool wide = w >= 740;
            int heroH = 300;
            int connH = 300;
            if (wide)
            {
                // The hero gets 52% of the width left after the 22 px gap. For example, w = 900
                // gives heroW = 878 * 52 / 100 = 456 and connW = 422.
                int heroW = (w - 22) * 52 / 100;
                int connW = w - 22 - heroW;
                Place(hero, x, y, heroW, heroH);
                Place(connectCard, x + heroW + 22, y, connW, connH);
                y += heroH + 34;
            }
            else
            {
                Place(hero, x, y, w, heroH);
                Place(connectCard, x, y + heroH + 22, w, connH);
                // When stacked, y moves past both 300 px cards, the 22 px gap between them and the
                // 34 px gap before the device heading.
                y += heroH + 22 + connH + 34;
            }
            RectangleF hb = hero.Body;
            btnCopyId.Location = new Point((int)hb.X + 30, (int)hb.Bottom - 62);
            btnUa.Location = new Point(btnCopyId.Right + 10, (int)hb.Bottom - 62);
            // The label depends on the unattended setting, so the width is measured again each
            // layout, with a minimum of 150 px.
            btnUa.Text = cfg.UnattendedEnabled ? "Gözetimsiz erişim açık" : "Gözetimsiz erişim";
            btnUa.Width = Math.Max(150, btnUa.PreferredWidth());
            // The unattended button is hidden rather than clipped when it would end within 10 px
            // of the hero body's right edge.
            btnUa.Visible = btnUa.Right < hb.Right - 10f;
            hero.Invalidate();
            RectangleF cb = connectCard.Body;
            int cx = (int)cb.X + 28;
            int cw = (int)cb.Width - 56;
            // The connect card's controls sit at fixed offsets from the top of its body. Connect
            // card height 300 leaves room for the hint at offset 262 plus its 34 px.
            lblConnTitle.Bounds = new Rectangle(cx, (int)cb.Y + 24, cw, 28);
            lblConnSub.Bounds = new Rectangle(cx, (int)cb.Y + 54, cw, 20);
            inpTarget.Bounds = new Rectangle(cx, (int)cb.Y + 88, cw, 52);
            mode.Bounds = new Rectangle(cx, (int)cb.Y + 150, cw, 42);
            btnConnect.Bounds = new Rectangle(cx, (int)cb.Y + 202, cw, 50);
            lblConnHint.Bounds = new Rectangle(cx, (int)cb.Y + 262, cw, 34);
            lblSecDevices.Bounds = new Rectangle(x, y, 300, 28);
            lnkAllDevices.Location = new Point(x + w - lnkAllDevices.Width + 8, y - 3);
            homeStrip.Bounds = new Rectangle(x - 10, y + 34, w + 20, 150);
            RenderHomeStrip();
        }

        /// <summary>
        /// Rebuilds the home strip as one row of cards. Old controls are copied out and disposed
        /// first, because disposing a child removes it from the collection being walked.
        /// </summary>
        private void RenderHomeStrip()
        {
            if (homeStrip == null) return;
            homeStrip.SuspendLayout();
            var oldCards = new Control[homeStrip.Controls.Count];
            homeStrip.Controls.CopyTo(oldCards, 0);
            foreach (Control c in oldCards)
                c.Dispose();
            homeStrip.Controls.Clear();
            int cardH = 128;
            int gap = 16;
            int avail = homeStrip.Width - 20;
            // Columns come from a 240 px minimum card and a 16 px gap. For example, avail = 880
            // gives (880 + 16) / 256 = 3 columns and a card width of (880 - 32) / 3 = 282.
            int cols = Math.Max(1, (avail + gap) / (240 + gap));
            int cardW = (avail - gap * (cols - 1)) / cols;
            List<Settings.SavedDevice> devices = cfg.Devices();
            List<Control> cards = new List<Control>();
            int i = 0;
            // If there are at least as many devices as columns, every slot holds a device.
            // Otherwise one slot is kept for the add card. With 3 columns: 5 devices give 3 device
            // cards; 2 devices give 2 device cards and the add card; 0 devices give only the add
            // card.
            while (i < devices.Count && cards.Count < cols - (devices.Count >= cols ? 0 : 1))
            {
                cards.Add(MakeDeviceCard(devices[i]));
                i++;
            }
            if (cards.Count < cols)
                cards.Add(MakeAddCard());
            int x = 10;
            foreach (Control card in cards)
            {
                // Each card is 8 px left of its slot and 16 px wider and 18 px taller than the
                // nominal card size.
                card.Bounds = new Rectangle(x - 8, 2, cardW + 16, cardH + 18);
                homeStrip.Controls.Add(card);
                x += cardW + gap;
            }
            homeStrip.ResumeLayout();
        }

        /// <summary>
        /// Builds the device page toolbar (search box, license device import and add buttons) and
        /// the grid panel that RenderDevices fills.
        /// </summary>
        private void BuildDevices()
        {
            Panel p = pages[1];
            inpSearch = new Field { Placeholder = "Ad ya da adres ile ara", Icon = "search", Height = 44 };
            inpSearch.Box.TextChanged += (s, e) => RenderDevices();
            btnPkg = new Btn("Lisanstaki cihazlar", BtnKind.Secondary, "download") { Height = 44 };
            // The import only sends the query. OnPkgDevices does the work when the reply arrives,
            // and the flag lets it tell that reply from an unrequested one.
            btnPkg.Click += (s, e) =>
            {
                if (!relay.Online)
                {
                    Toast("Önce sunucuya bağlanılmalı.", "warn");
                    return;
                }
                pkgAsked = true;
                relay.QueryPkgDevices();
            };
            btnAddDev = new Btn("Cihaz ekle", BtnKind.Primary, "plus") { Height = 44 };
            btnAddDev.Click += (s, e) => EditDevice(null);
            devGrid = new Panel { BackColor = Theme.Bg };
            p.Controls.Add(inpSearch);
            p.Controls.Add(btnPkg);
            p.Controls.Add(btnAddDev);
            p.Controls.Add(devGrid);
        }

        /// <summary>
        /// Right-aligns the add and import buttons, then gives the search box the space left,
        /// clamped between 180 and 360 px.
        /// </summary>
        private void LayoutDevices()
        {
            Panel p = pages[1];
            int w = ContentW(p);
            int x = 32;
            btnAddDev.Width = btnAddDev.PreferredWidth();
            btnPkg.Width = btnPkg.PreferredWidth();
            btnAddDev.Location = new Point(x + w - btnAddDev.Width, 6);
            btnPkg.Location = new Point(btnAddDev.Left - btnPkg.Width - 10, 6);
            inpSearch.Bounds = new Rectangle(x, 6, Math.Max(180, Math.Min(360, btnPkg.Left - x - 16)), 44);
            // When less than 300 px remains left of the import button, the short label is used.
            // The width computed above is not measured again for it.
            if (btnPkg.Left - x < 300)
                btnPkg.Text = "Lisanstan";
            else
                btnPkg.Text = "Lisanstaki cihazlar";
            RenderDevices();
        }

        /// <summary>
        /// Rebuilds the device grid for the current search. It does nothing unless the device page
        /// is showing, so background events can call it at any time.
        /// </summary>
        private void RenderDevices()
        {
            if (devGrid == null || page != 1) return;
            Panel p = pages[1];
            int w = ContentW(p);
            int x = 32;
            devGrid.SuspendLayout();
            var oldCards = new Control[devGrid.Controls.Count];
            devGrid.Controls.CopyTo(oldCards, 0);
            foreach (Control c in oldCards)
                c.Dispose();
            devGrid.Controls.Clear();
            // An empty query matches every device. Otherwise a device matches when its lower-cased
            // name contains the query, or when the cleaned query is non-empty and its id contains
            // it, so "482 193" can match id 482193650.
            string q = (inpSearch.Text ?? string.Empty).Trim().ToLowerInvariant();
            string qd = Ids.CleanId(q);
            List<Settings.SavedDevice> found = cfg.Devices().FindAll(d =>
                q.Length == 0
                || (d.Name ?? string.Empty).ToLowerInvariant().Contains(q)
                || (qd.Length > 0 && d.Id.Contains(qd)));
            int gap = 16;
            int minW = 228;
            int cols = Math.Max(1, (w + gap) / (minW + gap));
            int cardW = (w - gap * (cols - 1)) / cols;
            int cardH = 128;
            List<Control> cards = new List<Control>();
            foreach (Settings.SavedDevice d in found)
                cards.Add(MakeDeviceCard(d));
            // The add card appears only when no search is active. When a search finds nothing, the
            // empty-state panel is shown instead.
            if (q.Length == 0)
                cards.Add(MakeAddCard());
            if (found.Count == 0 && q.Length > 0)
            {
                EmptyState empty = new EmptyState { Icon = "search", Title = "Sonuç bulunamadı", Body = "Aramanızla eşleşen kayıtlı bir cihaz yok." };
                empty.Bounds = new Rectangle(0, 10, w + 20, 200);
                devGrid.Controls.Add(empty);
            }
            for (int i = 0; i < cards.Count; i++)
            {
                int row = i / cols;
                int col = i % cols;
                cards[i].Bounds = new Rectangle(col * (cardW + gap) + 2, row * (cardH + gap) + 2, cardW + 16, cardH + 18);
                devGrid.Controls.Add(cards[i]);
            }
            // Rows are rounded up, and the grid is at least 220 px tall. For example, 7 cards in 3
            // columns make 3 rows and a height of 3 * 144 + 30 = 462.
            int rows = (cards.Count + cols - 1) / cols;
            devGrid.Bounds = new Rectangle(x - 10, 70, w + 24, Math.Max(220, rows * (cardH + gap) + 30));
            devGrid.ResumeLayout();
        }

        /// <summary>
        /// Builds one saved-device card. Its online dot comes from the cached status, and a click
        /// connects. The context menu can connect, edit, copy the id, clear a stored password and
        /// remove the device after a confirmation.
        /// </summary>
        private Control MakeDeviceCard(Settings.SavedDevice d)
        {
            bool online = IsOn(d.Id);
            DeviceCard card = new DeviceCard
            {
                DevName = string.IsNullOrEmpty(d.Name) ? Ids.FormatId(d.Id) : d.Name,
                DevId = d.Id,
                IsOnline = online,
                HasPw = d.HasPw
            };
            card.Click += (s, e) => ConnectTo(d.Id);
            ContextMenuStrip menu = Menus.Create();
            Menus.Add(menu, "Bağlan", "arrow", () => ConnectTo(d.Id), false);
            Menus.Add(menu, "Düzenle", "edit", () => EditDevice(d.Id), false);
            Menus.Add(menu, "Adresi kopyala", "copy", () =>
            {
                try
                {
                    Clipboard.SetText(Ids.FormatId(d.Id));
                    Toast("Adres kopyalandı.", "copy");
                }
                catch { }
            }, false);
            if (d.HasPw)
            {
                // Only offered when a password is stored. The empty password passed to
                // UpsertDevice is what clears it here, and RefreshLists redraws the cards so the
                // lock mark goes away.
                Menus.Add(menu, "Kayıtlı şifreyi sil", "key", () =>
                {
                    cfg.UpsertDevice(d.Id, null, string.Empty);
                    RefreshLists();
                    Toast("Kayıtlı şifre silindi.", "key");
                }, false);
            }
            menu.Items.Add(new ToolStripSeparator());
            Menus.Add(menu, "Cihazlarımdan kaldır", "trash", () =>
            {
                if (Confirm.Ask(this, "Cihazı kaldır", (string.IsNullOrEmpty(d.Name) ? Ids.FormatId(d.Id) : d.Name) + " Cihazlarım listesinden kaldırılsın mı?", "Kaldır", true))
                {
                    cfg.RemoveDevice(d.Id);
                    RefreshLists();
                }
            }, true);
            card.Menu = menu;
            card.ContextMenuStrip = menu;
            return card;
        }

        /// <summary>
        /// Card that opens the device dialog with no id, which creates a new saved device.
        /// </summary>
        private Control MakeAddCard()
        {
            AddCard card = new AddCard();
            card.Click += (s, e) => EditDevice(null);
            return card;
        }

        /// <summary>
        /// The history page holds one panel. RenderHistory fills it with rows.
        /// </summary>
        private void BuildHistory()
        {
            histList = new Panel { BackColor = Theme.Bg };
            pages[2].Controls.Add(histList);
        }

        private void LayoutHistory()
        {
            RenderHistory();
        }

        /// <summary>
        /// Rebuilds the recent-connection list while the history page is showing. Rows are 78 px
        /// tall and placed every 86 px, each with a connect button and, for ids not yet saved, a
        /// save button.
        /// </summary>
        private void RenderHistory()
        {
            if (histList == null || page != 2) return;
            Panel p = pages[2];
            int w = ContentW(p);
            int x = 32;
            histList.SuspendLayout();
            var oldRows = new Control[histList.Controls.Count];
            histList.Controls.CopyTo(oldRows, 0);
            foreach (Control c in oldRows)
                c.Dispose();
            histList.Controls.Clear();
            List<string> recent = cfg.Recent();
            // With no recent ids the empty state is shown. The loop below adds nothing, y stays 0
            // and the panel keeps its 240 px minimum height.
            if (recent.Count == 0)
            {
                EmptyState empty = new EmptyState { Icon = "clock", Title = "Henüz bağlantı yok", Body = "Bağlandığınız bilgisayarlar burada listelenir." };
                empty.Bounds = new Rectangle(0, 0, w, 220);
                histList.Controls.Add(empty);
            }
            int y = 0;
            foreach (string id in recent)
            {
                Settings.SavedDevice dev = cfg.FindDevice(id);
                HistoryRow row = new HistoryRow
                {
                    DevId = id,
                    DevName = dev != null && !string.IsNullOrEmpty(dev.Name) ? dev.Name : null,
                    IsOnline = IsOn(id),
                    HasPw = dev != null && dev.HasPw
                };
                row.Bounds = new Rectangle(0, y, w + 20, 78);
                Btn connect = new Btn("Bağlan", BtnKind.Soft, "arrow");
                connect.IconRight = true;
                connect.Size = new Size(116, 38);
                connect.Font = Theme.S(9.5f);
                string cid = id;
                connect.Click += (s, e) => ConnectTo(cid);
                // The connect button is right-aligned inside the row, 44 px in from its right edge
                // (20 + 10 + 14). The save button sits 6 px to its left.
                connect.Location = new Point(row.Width - 20 - 10 - connect.Width - 14, 18);
                row.Controls.Add(connect);
                if (dev == null)
                {
                    Btn save = new Btn("Kaydet", BtnKind.Ghost, "plus");
                    save.Size = new Size(104, 38);
                    save.Font = Theme.S(9.5f);
                    save.Click += (s, e) => EditDevice(cid);
                    save.Location = new Point(connect.Left - save.Width - 6, 18);
                    row.Controls.Add(save);
                }
                row.Click += (s, e) => ConnectTo(cid);
                histList.Controls.Add(row);
                y += 86;
            }
            histList.Bounds = new Rectangle(x - 10, 6, w + 20, Math.Max(240, y + 20));
            histList.ResumeLayout();
        }

        /// <summary>
        /// Builds the four settings cards. Their text, icons and status pills are painted through
        /// Decor callbacks, and only the buttons and toggles are real controls, so a change of
        /// state must invalidate the cards to be seen.
        /// </summary>
        private void BuildSettings()
        {
            Panel p = pages[3];
            setWrap = new Panel { BackColor = Theme.Bg };
            p.Controls.Add(setWrap);

            cUa = new CardPanel { Radius = 18, Pad = 12 };
            cUa.Decor = (g, r) =>
            {
                PaintSettingHead(g, r, "shield", "Gözetimsiz erişim", "Kalıcı bir şifre belirlerseniz bu bilgisayara onay beklemeden bağlanılabilir. Şifre yalnız bu cihazda türetilmiş anahtar olarak saklanır, ağdan hiç geçmez.", cfg.UnattendedEnabled ? "Açık" : "Kapalı", cfg.UnattendedEnabled);
            };
            btnUaSet = new Btn("Şifre belirle", BtnKind.Primary, "key") { Height = 42 };
            btnUaSet.Click += (s, e) => SetUnattended(false);
            btnUaOff = new Btn("Kapat", BtnKind.DangerGhost, "power") { Height = 42 };
            btnUaOff.Click += (s, e) => SetUnattended(true);
            cUa.Controls.Add(btnUaSet);
            cUa.Controls.Add(btnUaOff);

            cPref = new CardPanel { Radius = 18, Pad = 12 };
            cPref.Decor = (g, r) =>
            {
                PaintSettingHead(g, r, "settings", "Tercihler", null, null, false);
                PaintToggleRow(g, r, 0, "Denetim izni varsayılan açık", "Gelen bağlantı onayında fare ve klavye denetimi işaretli gelir.");
                PaintToggleRow(g, r, 1, "Windows açılışında başlat", "CalroZo oturum açıldığında sistem tepsisinde çalışır.");
            };
            tgControl = new Toggle();
            tgControl.Checked = cfg.AllowControlDefault;
            // Changing this toggle writes straight to the setting that HandleIncoming passes into
            // the consent dialog.
            tgControl.CheckedChanged += (s, e) => { cfg.AllowControlDefault = tgControl.Checked; };
            tgBoot = new Toggle();
            tgBoot.Checked = Startup.Enabled();
            // Startup.Set changes the system startup entry and returns false when that fails. The
            // setting value is written in either case.
            tgBoot.CheckedChanged += (s, e) =>
            {
                if (!Startup.Set(tgBoot.Checked))
                    Toast("Başlangıç ayarı değiştirilemedi.", "warn");
                cfg.StartWithWindows = tgBoot.Checked;
            };
            cPref.Controls.Add(tgControl);
            cPref.Controls.Add(tgBoot);

            cLic = new CardPanel { Radius = 18, Pad = 12 };
            cLic.Decor = PaintLicense;
            btnActivate = new Btn("Aktivasyon kodu gir", BtnKind.Secondary, "key") { Height = 40 };
            btnActivate.Click += (s, e) => OpenActivation();
            cLic.Controls.Add(btnActivate);

            cAbout = new CardPanel { Radius = 18, Pad = 12 };
            cAbout.Decor = (g, r) =>
            {
                Theme.DrawLogo(g, new RectangleF(r.X + 24f, r.Y + 22f, 52f, 52f));
                Theme.DrawWordmark(g, r.X + 92f, r.Y + 26f, Theme.Text, 13f, Theme.Accent);
                Theme.Text0(g, "Sürüm 1.4.5 · " + RelayClient.OsName(), Theme.F(9f, FontStyle.Regular), Theme.Muted, r.X + 93f, r.Y + 52f);
                Theme.Text0(g, "Bilgisayar: " + cfg.DeviceName + "   ·   Adres: " + Ids.FormatId(relay.Id), Theme.F(9f, FontStyle.Regular), Theme.Text2, r.X + 24f, r.Y + 92f);
                Theme.Text0(g, "© Örnek Yazılım · destek.ornekyazilim.example", Theme.F(8.5f, FontStyle.Regular), Theme.Subtle, r.X + 24f, r.Y + 114f);
            };
            foreach (CardPanel card in new CardPanel[] { cUa, cPref, cLic, cAbout })
                setWrap.Controls.Add(card);
        }

        /// <summary>
        /// Shared header for the settings cards: a 44 px gradient icon tile, the title, an optional
        /// pill placed 12 px after the measured title, and optional wrapped body text under the
        /// title.
        /// </summary>
        private void PaintSettingHead(Graphics g, RectangleF r, string icon, string title, string body, string pill, bool pillOn)
        {
            RectangleF iconBox = new RectangleF(r.X + 24f, r.Y + 22f, 44f, 44f);
            using (GraphicsPath path = Theme.Round(iconBox, 13f))
            using (LinearGradientBrush brush = Theme.BrandBrush(iconBox, 135f))
                g.FillPath(brush, path);
            Icons.Draw(g, icon, new RectangleF(iconBox.X + 11f, iconBox.Y + 11f, 22f, 22f), Color.White, 2f);
            Theme.Text0(g, title, Theme.S(12f), Theme.Text, r.X + 84f, r.Y + 24f);
            if (pill != null)
            {
                float titleW = Theme.Measure(g, title, Theme.S(12f)).Width;
                Theme.Pill(g, r.X + 84f + titleW + 12f, r.Y + 24f, pill, pillOn ? Theme.Online : Theme.Muted, pillOn ? Theme.OnlineSoft : Theme.Field, true, 24f);
            }
            if (body != null)
                Theme.TextWrap(g, body, Theme.F(9.3f, FontStyle.Regular), Theme.Muted, new RectangleF(r.X + 84f, r.Y + 50f, r.Width - 110f, 44f));
        }

        /// <summary>
        /// Paints the text and divider for preference row i. Rows start 84 px below the card top
        /// and are 66 px apart. LayoutSettings places the two toggles at body offsets 92 and 158,
        /// which is 8 px below each row's y.
        /// </summary>
        private void PaintToggleRow(Graphics g, RectangleF r, int i, string title, string body)
        {
            float y = r.Y + 84f + i * 66;
            using (var pen = new Pen(Theme.Line))
                g.DrawLine(pen, r.X + 24f, y - 8f, r.Right - 24f, y - 8f);
            Theme.Text0(g, title, Theme.S(10f), Theme.Text, r.X + 24f, y + 6f);
            Theme.TextIn(g, body, Theme.F(9f, FontStyle.Regular), Theme.Muted, new RectangleF(r.X + 24f, y + 26f, r.Width - 120f, 20f), StringAlignment.Near, StringAlignment.Center, true);
        }

        /// <summary>
        /// License card. It shows "active" when the relay is licensed or online, the license name
        /// or a fallback, and a days-left line when an expiry is known.
        /// </summary>
        private void PaintLicense(Graphics g, RectangleF r)
        {
            bool active = relay.Licensed || relay.Online;
            PaintSettingHead(g, r, "bolt", "Lisans", null, active ? "Etkin" : "Etkin değil", active);
            // LicenseExpiry is read as Unix milliseconds. The remaining time is divided by
            // 86,400,000 ms per day and rounded up, so 36 hours left shows 2 days. With no expiry,
            // -1 hides the line.
            int days = relay.LicenseExpiry > 0L
                ? (int)Math.Ceiling((relay.LicenseExpiry - (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds) / 8.64e+07)
                : -1;
            string name = !string.IsNullOrEmpty(relay.LicenseName) ? relay.LicenseName
                : active ? "CalroZo lisansı" : "Bu cihaz için aktivasyon kodu girilmemiş";
            Theme.TextIn(g, name, Theme.F(9.5f, FontStyle.Regular), Theme.Text2, new RectangleF(r.X + 84f, r.Y + 52f, r.Width - 300f, 20f), StringAlignment.Near, StringAlignment.Center, true);
            // An expiry that passed more than a day ago gives a negative count and hides the line.
            // Less than a day past rounds to 0 and shows "0". Fifteen days or fewer use the
            // warning colour.
            if (days >= 0)
            {
                DateTime expiry = new DateTime(1970, 1, 1).AddMilliseconds(relay.LicenseExpiry).ToLocalTime();
                Theme.Text0(g, Math.Max(0, days) + " gün kaldı · bitiş " + expiry.ToString("dd.MM.yyyy"), Theme.F(9f, FontStyle.Regular), days <= 15 ? Theme.Warn : Theme.Muted, r.X + 84f, r.Y + 74f);
            }
        }

        /// <summary>
        /// Stacks the four settings cards at a width capped at 860 px with 22 px between them,
        /// sizes the wrapper to hold them all, then places the buttons and toggles inside the card
        /// bodies.
        /// </summary>
        private void LayoutSettings()
        {
            Panel p = pages[3];
            int w = Math.Min(ContentW(p), 860);
            int x = 32;
            int y = 6;
            Place(cUa, 10, y, w, 168);
            y += 190;
            Place(cPref, 10, y, w, 216);
            y += 238;
            Place(cLic, 10, y, w, 112);
            y += 134;
            Place(cAbout, 10, y, w, 140);
            y += 162;
            setWrap.Bounds = new Rectangle(x - 10, 0, w + 30, y + 10);
            RectangleF body = cUa.Body;
            btnUaSet.Text = cfg.UnattendedEnabled ? "Şifreyi değiştir" : "Şifre belirle";
            btnUaSet.Width = btnUaSet.PreferredWidth();
            btnUaSet.Location = new Point((int)body.X + 84, (int)body.Bottom - 60);
            btnUaOff.Width = btnUaOff.PreferredWidth();
            btnUaOff.Location = new Point(btnUaSet.Right + 8, (int)body.Bottom - 60);
            // The turn-off button only appears while unattended access is enabled. The set
            // button's label changes to match the same setting.
            btnUaOff.Visible = cfg.UnattendedEnabled;
            body = cPref.Body;
            tgControl.Location = new Point((int)body.Right - 24 - tgControl.Width, (int)body.Y + 92);
            tgBoot.Location = new Point((int)body.Right - 24 - tgBoot.Width, (int)body.Y + 158);
            body = cLic.Body;
            btnActivate.Width = btnActivate.PreferredWidth();
            btnActivate.Location = new Point((int)body.Right - 24 - btnActivate.Width, (int)body.Y + 36);
            foreach (CardPanel card in new CardPanel[] { cUa, cPref, cLic, cAbout })
                card.Invalidate();
        }

        /// <summary>
        /// Reads the toggle state back from the system startup entry and the setting, which may
        /// have changed while the page was hidden, and lays the page out again if it is showing.
        /// </summary>
        private void RefreshSettings()
        {
            if (tgBoot != null)
            {
                tgBoot.Checked = Startup.Enabled();
                tgControl.Checked = cfg.AllowControlDefault;
            }
            if (page == 3)
                LayoutSettings();
        }

        /// <summary>
        /// Pushes relay state to the nav (status text, license days, update text, device count) and
        /// repaints the hero and the license and about cards. It also starts a queued connection
        /// once the relay is online.
        /// </summary>
        private void RefreshStatus()
        {
            nav.Online = relay.Online;
            // "Licence required" is shown only when offline, an error is known and the relay is
            // not licensed. Offline without an error counts as connecting.
            nav.StatusText = relay.Online ? "Çevrimiçi"
                : string.IsNullOrEmpty(relay.LastError) ? "Bağlanıyor…"
                : relay.Licensed ? "Bağlanıyor…" : "Lisans gerekli";
            if (relay.LicenseExpiry > 0L)
            {
                // Same day arithmetic as PaintLicense, but clamped to zero, so an expired licence
                // shows 0 days instead of disappearing.
                int days = (int)Math.Ceiling((relay.LicenseExpiry - (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds) / 8.64e+07);
                nav.LicenseText = "Lisans · " + Math.Max(0, days) + " gün";
            }
            else
            {
                nav.LicenseText = relay.Online ? "Lisanslı" : string.Empty;
            }
            if (string.IsNullOrEmpty(relay.UpdateVersion))
                nav.UpdateText = null;
            else
                nav.UpdateText = Updater.LastStatus ?? "Yeni sürüm " + relay.UpdateVersion;
            nav.DeviceCount = cfg.Devices().Count;
            nav.Invalidate();
            if (hero != null)
                hero.Invalidate();
            if (page == 3)
            {
                cLic.Invalidate();
                cAbout.Invalidate();
            }
            // The queue is cleared before posting the connect, so a second state change during
            // this refresh cannot start it twice. BeginInvoke runs ConnectTo after the current
            // refresh returns.
            if (relay.Online && pendingConnect != null)
            {
                string pc = pendingConnect;
                pendingConnect = null;
                BeginInvoke(new Action(() => ConnectTo(pc)));
            }
        }

        /// <summary>
        /// Recounts the waiting support items across the relay's full list for the nav badge, and
        /// redraws the support page when it is open. The kind value then decides whether a notice
        /// is shown or dismissed.
        /// </summary>
        private void OnSupport(string kind, RelayClient.SupportItem it)
        {
            int waiting = 0;
            foreach (RelayClient.SupportItem item in relay.SupportItems())
            {
                if (item.State == "waiting")
                    waiting++;
            }
            nav.SupportCount = waiting;
            nav.Invalidate();
            if (page == 4)
                supPage.Render();
            // A new request shows a notice whose open action restores the window on the support
            // page, and it raises Notify with the user and name, plus the note on a second line
            // when there is one.
            if (kind == "new" && it != null)
            {
                SupportNotice.Show(it, relay.FirmName, id => ConnectTo(id), () =>
                {
                    RestoreWindow();
                    ShowPage(4);
                });
                Action<string, string> notify = Notify;
                if (notify != null)
                {
                    notify("Yeni destek talebi",
                        (string.IsNullOrEmpty(it.User) ? it.Name : it.User + " · " + it.Name)
                        + (string.IsNullOrEmpty(it.Note) ? string.Empty : "\n" + it.Note));
                }
            }
            else if (kind == "del" && it != null)
            {
                SupportNotice.Dismiss(it.Rid);
            }
            else if (kind == "upd" && it != null && it.State != "waiting")
            {
                SupportNotice.Dismiss(it.Rid);
            }
        }

        /// <summary>
        /// Height of the top bar. It becomes 150 px when a firm logo or name is set, to make room
        /// for the firm band above the page title.
        /// </summary>
        private int TopH
        {
            get { return HasFirm ? 150 : 78; }
        }

        private bool HasFirm
        {
            get { return nav != null && (nav.FirmLogo != null || !string.IsNullOrEmpty(nav.FirmName)); }
        }

        /// <summary>
        /// Draws the firm band across the top bar: the logo on a white rounded tile, then the firm
        /// name, then a divider under both. It draws nothing without a firm.
        /// </summary>
        private void PaintFirm(Graphics g)
        {
            if (!HasFirm) return;
            Theme.Hq(g);
            float x = 32f;
            float y = 14f;
            float h = 56f;
            if (nav.FirmLogo != null)
            {
                Image logo = nav.FirmLogo;
                float logoH = 44f;
                // Logos are scaled to 44 px height. If that makes them wider than 220 px they are
                // scaled to 220 px width instead. For example, 400×100 becomes 176×44, and
                // 1000×100 becomes 220×22.
                float logoW = logo.Width * (logoH / logo.Height);
                if (logoW > 220f)
                {
                    logoW = 220f;
                    logoH = logo.Height * (logoW / logo.Width);
                }
                RectangleF box = new RectangleF(x, y, logoW + 16f, h);
                Theme.FillRound(g, box, 12f, Color.White);
                Theme.StrokeRound(g, box, 12f, Theme.Line, 1f);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(logo, box.X + 8f, box.Y + (h - logoH) / 2f, logoW, logoH);
                x += box.Width + 16f;
            }
            if (!string.IsNullOrEmpty(nav.FirmName))
                Theme.TextIn(g, nav.FirmName, Theme.S(13f), Theme.Text, new RectangleF(x, y, top.Width - x - 160f, h), StringAlignment.Near, StringAlignment.Center, true);
            using (var pen = new Pen(Theme.Line))
                g.DrawLine(pen, 32f, y + h + 10f, top.Width - 32, y + h + 10f);
        }

        /// <summary>
        /// Applies the relay's firm name and logo. The logo is reloaded only when its hash changed
        /// and either a file path is available or the hash is empty, which means the logo was
        /// removed. A changed hash without a path leaves logoHash and the old logo unchanged, so a
        /// later event can load it.
        /// </summary>
        private void OnFirm()
        {
            string hash = relay.FirmLogoHash;
            string path = relay.LogoPath;
            if (hash != logoHash)
            {
                if (path != null || string.IsNullOrEmpty(hash))
                {
                    logoHash = hash;
                    Image old = nav.FirmLogo;
                    nav.FirmLogo = null;
                    if (path != null)
                    {
                        try
                        {
                            // Image.FromStream needs its stream for the image's lifetime. Copying
                            // into a new Bitmap lets the memory stream and the decoded image be
                            // disposed here.
                            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                            using (Image img = Image.FromStream(ms))
                                nav.FirmLogo = new Bitmap(img);
                        }
                        catch (Exception e)
                        {
                            Log.E("", e);
                        }
                    }
                    // The previous logo is disposed only after nav stops referring to it, so
                    // painting never uses a disposed image.
                    if (old != null)
                        old.Dispose();
                }
            }
            nav.FirmName = relay.FirmName;
            nav.Invalidate();
            // A full layout is needed because TopH depends on whether a firm is present.
            LayoutAll();
            top.Invalidate();
            if (page == 4)
                supPage.Render();
        }

        /// <summary>
        /// Handles a licence problem reported by the relay. For any reason other than
        /// "lisans_gerekli", or whenever an expiry was known, it closes all remote, file manager
        /// and session bar windows and clears the licence details. Then, depending on the reason,
        /// it shows a notice and the activation dialog, opens activation alone, or shows a toast.
        /// </summary>
        private void OnLicenseProblem(string reason)
        {
            if (reason != "lisans_gerekli" || relay.LicenseExpiry > 0L)
            {
                // Windows are collected first, because closing them changes Application.OpenForms
                // while it is being walked.
                List<Form> toClose = new List<Form>();
                foreach (Form f in Application.OpenForms)
                {
                    if (f is RemoteForm || f is FileManagerForm || f is SessionBar)
                        toClose.Add(f);
                }
                foreach (Form f in toClose)
                {
                    try
                    {
                        if (f is RemoteForm)
                            ((RemoteForm)f).ForceClose();
                        else
                            f.Close();
                    }
                    catch { }
                }
                relay.LicenseExpiry = 0L;
                relay.LicenseName = null;
            }
            if (reason == "silindi" || reason == "iptal" || reason == "suresi_doldu")
            {
                // If activation is already open, the notice is skipped and nothing else is done.
                // Otherwise the window is restored, the reason text is shown, and activation
                // opens.
                if (activationOpen) return;
                RestoreWindow();
                Confirm.Info(this, "Lisans kaldırıldı", RelayClient.LicenseText(reason), true);
                OpenActivation();
                RefreshStatus();
                return;
            }
            if (reason == "lisans_gerekli" || reason == "kod_gecersiz" || reason == "kod_baska_cihazda" || reason == "kod_iptal")
            {
                if (activationOpen) return;
                RestoreWindow();
                OpenActivation();
            }
            else
            {
                Toast(RelayClient.LicenseText(reason), "warn");
            }
            RefreshStatus();
        }

        /// <summary>
        /// Shows the activation dialog modally. The flag is reset in finally so that a throw from
        /// the dialog cannot block later openings.
        /// </summary>
        private void OpenActivation()
        {
            if (activationOpen) return;
            activationOpen = true;
            try
            {
                using (ActivationForm dlg = new ActivationForm(relay))
                    dlg.ShowDialog(this);
            }
            finally
            {
                activationOpen = false;
            }
            RefreshStatus();
        }

        /// <summary>
        /// Re-lays out the pages that show unattended state: the hero button on home and the card
        /// buttons on settings.
        /// </summary>
        private void RefreshUa()
        {
            if (page == 0) LayoutHome();
            if (page == 3) LayoutSettings();
        }

        /// <summary>
        /// Updates the nav device count and rebuilds whichever device-showing page is visible.
        /// Cards on hidden pages are rebuilt when those pages are next shown.
        /// </summary>
        private void RefreshLists()
        {
            nav.DeviceCount = cfg.Devices().Count;
            nav.Invalidate();
            if (page == 0) RenderHomeStrip();
            if (page == 1) RenderDevices();
            if (page == 2) RenderHistory();
        }

        /// <summary>
        /// Public entry point for connecting to an id from cards, history, support requests or
        /// outside the form. Ids that do not clean to nine characters are ignored. The window is
        /// restored to the home page and the id is written into the box, which reformats it.
        /// </summary>
        public void ConnectTo(string id)
        {
            id = Ids.CleanId(id);
            if (id.Length != 9) return;
            RestoreWindow();
            if (page != 0)
                ShowPage(0);
            inpTarget.Box.Text = id;
            if (!relay.Online)
            {
                // While offline the id is queued rather than sent. RefreshStatus connects when the
                // relay comes online.
                pendingConnect = id;
                Toast("Sunucuya bağlanılınca " + Ids.FormatId(id) + " adresine bağlanılacak.", "clock");
                return;
            }
            DoConnect();
        }

        /// <summary>
        /// Validates the id in the box, refusing a malformed id, this machine's own id or an
        /// offline relay. It then disables the connect button and asks the relay for a session. The
        /// reply callback may run on another thread, so it is passed through BeginInvoke.
        /// </summary>
        private void DoConnect()
        {
            string target = Ids.CleanId(inpTarget.Box.Text);
            if (target.Length != 9)
            {
                Toast("Geçerli bir 9 haneli adres girin.", "warn");
                inpTarget.Box.Focus();
                return;
            }
            if (target == relay.Id)
            {
                Toast("Kendi bilgisayarınıza bağlanamazsınız.", "warn");
                return;
            }
            if (!relay.Online)
            {
                Toast("Önce sunucuya bağlanılmalı. İnternetinizi kontrol edin.", "warn");
                return;
            }
            btnConnect.Enabled = false;
            btnConnect.Text = "Bağlanıyor…";
            relay.RequestConnect(target, m =>
            {
                try { BeginInvoke(new Action(() => OnConnectResult(target, m))); } catch { }
            });
        }

        /// <summary>
        /// Re-enables the connect button. Any reply other than "connect_fail" is taken as success:
        /// its sid and token open the viewer, the target is added to recent connections, and a poll
        /// refreshes online dots.
        /// </summary>
        private void OnConnectResult(string target, Dictionary<string, object> m)
        {
            btnConnect.Enabled = true;
            btnConnect.Text = "Bağlan";
            if (Json.Str(m, "t", null) == "connect_fail")
            {
                Toast(RelayClient.FailText(Json.Str(m, "reason", null)), "warn");
                return;
            }
            string sid = Json.Str(m, "sid", null);
            string token = Json.Str(m, "token", null);
            cfg.AddRecent(target);
            OpenViewer(target, sid, token);
            PollStatus();
        }

        /// <summary>
        /// Joins the relay session on a background thread, because JoinSession blocks on the
        /// network. It sets up the ViewerSession's password, reconnect and result callbacks there,
        /// then creates and shows the RemoteForm on the UI thread.
        /// </summary>
        private void OpenViewer(string target, string sid, string token)
        {
            new Thread(() =>
            {
                TcpClient client = null;
                try
                {
                    // The TcpClient comes back through the out parameter so the catch block can
                    // close it when a later step throws.
                    FrameStream stream = Net.JoinSession(sid, token, out client);
                    string savedPw = cfg.DevicePassword(target);
                    ViewerSession vs = new ViewerSession(stream, savedPw, controlMode);
                    vs.Reconnector = () => Rejoin(target);
                    bool remember = false;
                    // The password callback writes the captured remember flag, which the Connected
                    // handler reads later. A password is saved only when the user ticked remember
                    // and the session used a password.
                    vs.PasswordProvider = hostName => AskPassword(target, hostName, out remember);
                    vs.Connected += () =>
                    {
                        if (remember && vs.UsedPassword != null)
                        {
                            try
                            {
                                BeginInvoke(new Action(() =>
                                {
                                    cfg.UpsertDevice(target, DefaultName(target, vs.HostName), vs.UsedPassword);
                                    RefreshLists();
                                    Toast("Şifre Cihazlarım'a kaydedildi.", "key");
                                }));
                            }
                            catch { }
                        }
                    };
                    vs.Denied += r =>
                    {
                        // When the host rejects a stored password, that password is cleared, so
                        // the next attempt prompts instead of retrying it.
                        if (r == "password" && vs.UsedSavedPassword)
                        {
                            try
                            {
                                BeginInvoke(new Action(() =>
                                {
                                    cfg.UpsertDevice(target, null, string.Empty);
                                    RefreshLists();
                                }));
                            }
                            catch { }
                        }
                    };
                    BeginInvoke(new Action(() =>
                    {
                        Settings.SavedDevice dev = cfg.FindDevice(target);
                        string title = dev != null && !string.IsNullOrEmpty(dev.Name) ? dev.Name + " · " + Ids.FormatId(target) : Ids.FormatId(target);
                        RemoteForm form;
                        // The form and its handle are created inside the context returned by
                        // EnterDpiAware. CreateControl forces handle creation before RestoreDpi
                        // restores the previous context in finally.
                        IntPtr dpiCtx = Native.EnterDpiAware();
                        try
                        {
                            form = new RemoteForm(vs, title);
                            form.CreateControl();
                        }
                        finally
                        {
                            Native.RestoreDpi(dpiCtx);
                        }
                        Interlocked.Increment(ref ActiveSessions);
                        // The counter rises when the form is shown and falls when it closes, and
                        // the session starts only after the form is visible.
                        form.FormClosed += (s2, e2) => Interlocked.Decrement(ref ActiveSessions);
                        form.Show();
                        vs.Start();
                    }));
                }
                catch (Exception e)
                {
                    Log.E("", e);
                    if (client != null)
                        client.Close();
                    try
                    {
                        BeginInvoke(new Action(() => Toast("Uzak bilgisayarla bağlantı açılamadı. " + Friendly.Net(e), "warn")));
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Blocks the calling thread while it asks the relay for a new session to the same target.
        /// It waits up to 20 seconds for a "pending" reply and returns null on timeout, another
        /// reply type, an offline relay or a join failure.
        /// </summary>
        private FrameStream Rejoin(string target)
        {
            if (!relay.Online) return null;
            ManualResetEvent done = new ManualResetEvent(false);
            Dictionary<string, object> res = null;
            relay.RequestConnect(target, m =>
            {
                res = m;
                done.Set();
            });
            if (!done.WaitOne(20000) || res == null || Json.Str(res, "t", null) != "pending")
            {
                if (res != null)
                    Log.W("yeniden bağlanma: " + Json.Str(res, "reason", null));
                return null;
            }
            TcpClient client = null;
            try
            {
                return Net.JoinSession(Json.Str(res, "sid", null), Json.Str(res, "token", null), out client);
            }
            catch (Exception e)
            {
                Log.E("", e);
                if (client != null)
                    client.Close();
                return null;
            }
        }

        /// <summary>
        /// Called from the session thread. Invoke runs the password dialog on the UI thread and
        /// waits for it. Cancel or an exception returns null with remember false.
        /// </summary>
        private string AskPassword(string target, string hostName, out bool remember)
        {
            string pw = null;
            bool rem = false;
            try
            {
                Invoke(new Action(() =>
                {
                    Settings.SavedDevice dev = cfg.FindDevice(target);
                    // The prompt names the device by its saved name, then the host's reported
                    // name, then the formatted id.
                    string name = dev != null && !string.IsNullOrEmpty(dev.Name) ? dev.Name
                        : string.IsNullOrEmpty(hostName) ? Ids.FormatId(target) : hostName;
                    using (AskPasswordDialog dlg = new AskPasswordDialog(name, true))
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            pw = dlg.Password;
                            rem = dlg.Remember;
                        }
                    }
                }));
            }
            catch (Exception e)
            {
                Log.E("", e);
            }
            remember = rem;
            return pw;
        }

        /// <summary>
        /// Name stored when saving a remembered password: the saved name, else the host name, else
        /// the formatted id.
        /// </summary>
        private string DefaultName(string id, string hostName)
        {
            Settings.SavedDevice dev = cfg.FindDevice(id);
            if (dev != null && !string.IsNullOrEmpty(dev.Name))
                return dev.Name;
            return string.IsNullOrEmpty(hostName) ? Ids.FormatId(id) : hostName;
        }

        /// <summary>
        /// The remove path asks for confirmation and then clears the password. The other path opens
        /// the password dialog, which can also turn access off. The UI is refreshed only when the
        /// store succeeded.
        /// </summary>
        private void SetUnattended(bool remove)
        {
            if (remove)
            {
                if (!Confirm.Ask(this, "Gözetimsiz erişimi kapat", "Bu bilgisayara artık yalnız sizin onayınızla bağlanılabilecek. Devam edilsin mi?", "Kapat", true))
                    return;
                if (!TrySetUa(null))
                    return;
                RefreshUa();
                Toast("Gözetimsiz erişim kapatıldı.", "shield");
                return;
            }
            using (PasswordDialog dlg = new PasswordDialog(cfg.UnattendedEnabled))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    if (!TrySetUa(dlg.Remove ? null : dlg.Password))
                        return;
                    RefreshUa();
                    Toast(dlg.Remove ? "Gözetimsiz erişim kapatıldı." : "Gözetimsiz erişim şifresi ayarlandı.", "shield");
                }
            }
        }

        /// <summary>
        /// Stores the unattended password, or null to turn it off. A failure is logged, reported as
        /// a permissions toast and returned as false so callers skip their success message.
        /// </summary>
        private bool TrySetUa(string pw)
        {
            try
            {
                cfg.SetUnattended(pw);
                return true;
            }
            catch (Exception e)
            {
                Log.E("", e);
                Toast("Ayar kaydedilemedi (yetki). CalroZo'i yeniden kurun.", "warn");
                return false;
            }
        }

        /// <summary>
        /// Relay callback for an incoming session request. It only passes the details to the UI
        /// thread.
        /// </summary>
        private void OnIncoming(string sid, string token, string fromId, string fromName)
        {
            try
            {
                BeginInvoke(new Action(() => HandleIncoming(sid, token, fromId, fromName)));
            }
            catch { }
        }

        /// <summary>
        /// Runs one hosted session on its own background thread. It joins the relay session, wires
        /// consent, elevation, chat and status callbacks to UI-thread dialogs and the session bar,
        /// then blocks in Run until the session ends.
        /// </summary>
        private void HandleIncoming(string sid, string token, string fromId, string fromName)
        {
            new Thread(() =>
            {
                TcpClient client = null;
                try
                {
                    FrameStream stream = Net.JoinSession(sid, token, out client);
                    HostSession hs = new HostSession(stream, cfg, fromId, fromName);
                    hs.ConsentPrompt = (who, unattended) =>
                    {
                        // When the ask-each-time setting is off, consent is granted without a
                        // prompt. Otherwise the consent dialog decides. Its AllowControl choice is
                        // applied even when consent is refused, and any failure to show it counts
                        // as refused.
                        if (!cfg.AskEachTime)
                            return true;
                        bool ok = false;
                        try
                        {
                            Invoke(new Action(() =>
                            {
                                using (ConsentForm dlg = new ConsentForm(who, cfg.AllowControlDefault))
                                {
                                    // The dialog uses this window as owner only while it is
                                    // visible, so a prompt can appear while the app sits hidden.
                                    ok = (Visible ? dlg.ShowDialog(this) : dlg.ShowDialog()) == DialogResult.OK;
                                    hs.AllowControl = dlg.AllowControl;
                                }
                            }));
                        }
                        catch { }
                        return ok;
                    };
                    hs.OnElevateRequest = h =>
                    {
                        bool yes = false;
                        try
                        {
                            Invoke(new Action(() =>
                            {
                                yes = Confirm.Ask(Visible ? this : null, "Yönetici izni isteniyor", (fromName ?? "Destek uzmanı") + ", kurulum programlarında ve Windows onay ekranlarında (UAC) işlem yapabilmek için yönetici izni istiyor. CalroZo hizmeti başlatılacak; bağlantı birkaç saniye kopup kendiliğinden geri gelir.", "İzin ver", false);
                            }));
                        }
                        catch { }
                        // A refusal or a failed prompt sends the "denied" elevation state. Only an
                        // explicit yes hands the session to App.ElevateToService.
                        if (!yes)
                        {
                            h.SendElevateState("denied", "user");
                            return;
                        }
                        App.ElevateToService(cfg, h);
                    };
                    SessionBar bar = null;
                    // The session bar is created synchronously on the UI thread, so that thread
                    // owns it and the callbacks below can refer to it.
                    Invoke(new Action(() =>
                    {
                        bar = new SessionBar(fromName ?? fromId);
                        bar.OnEnd = () => hs.Stop();
                        bar.OnSend = t => hs.SendChat(t);
                    }));
                    hs.OnChat = text =>
                    {
                        try
                        {
                            BeginInvoke(new Action(() =>
                            {
                                if (bar != null && !bar.IsDisposed)
                                    bar.AddIncoming(text);
                            }));
                        }
                        catch { }
                    };
                    hs.OnLeaveMessage = text =>
                    {
                        try
                        {
                            BeginInvoke(new Action(() => new LeftMessageForm(fromName ?? Ids.FormatId(fromId), text).Show()));
                        }
                        catch { }
                    };
                    hs.OnStatus = (st, det) =>
                    {
                        try
                        {
                            BeginInvoke(new Action(() =>
                            {
                                // The bar is shown only once the session reports the "bagli"
                                // status, and it is closed when the session ends.
                                if (st == "bagli")
                                    bar.ShowBar();
                            }));
                        }
                        catch { }
                    };
                    hs.OnEnded = () =>
                    {
                        try
                        {
                            BeginInvoke(new Action(() => bar.Close()));
                        }
                        catch { }
                    };
                    // The counter covers the whole time Run blocks. The finally decrement keeps it
                    // balanced when Run throws.
                    Interlocked.Increment(ref ActiveSessions);
                    try
                    {
                        hs.Run();
                    }
                    finally
                    {
                        Interlocked.Decrement(ref ActiveSessions);
                    }
                }
                catch (Exception e)
                {
                    Log.E("", e);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Asks the relay for online state of every recent id and every saved device, recent ids
        /// first, each id once. No query is sent when both lists are empty.
        /// </summary>
        private void PollStatus()
        {
            List<string> ids = new List<string>(cfg.Recent());
            foreach (Settings.SavedDevice d in cfg.Devices())
            {
                if (!ids.Contains(d.Id))
                    ids.Add(d.Id);
            }
            if (ids.Count > 0)
                relay.QueryStatus(ids);
        }

        /// <summary>
        /// Merges a status reply into lastOnline on the UI thread, and redraws the lists only when
        /// some id is new or changed. Ids missing from the reply keep their previous value.
        /// </summary>
        private void OnStatusReceived(Dictionary<string, bool> online)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    bool changed = false;
                    foreach (KeyValuePair<string, bool> kv in online)
                    {
                        bool prev;
                        if (!lastOnline.TryGetValue(kv.Key, out prev) || prev != kv.Value)
                            changed = true;
                        lastOnline[kv.Key] = kv.Value;
                    }
                    if (changed)
                        RefreshLists();
                }));
            }
            catch { }
        }

        /// <summary>
        /// Unknown ids read as offline, because TryGetValue leaves the default false.
        /// </summary>
        private bool IsOn(string id)
        {
            bool on;
            lastOnline.TryGetValue(id, out on);
            return on;
        }

        /// <summary>
        /// A null id adds a new device. An id that is not saved yet, for example from history,
        /// opens the dialog with that id filled in. A saved id edits it. An empty name is stored as
        /// the formatted id, and a poll follows so the card gets its online dot.
        /// </summary>
        private void EditDevice(string id)
        {
            Settings.SavedDevice dev = id != null ? cfg.FindDevice(id) : null;
            using (DeviceDialog dlg = new DeviceDialog(dev != null ? dev.Id : id, dev != null ? dev.Name : string.Empty, dev != null && dev.HasPw, dev != null))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                cfg.UpsertDevice(dlg.DevId, string.IsNullOrEmpty(dlg.DevName) ? Ids.FormatId(dlg.DevId) : dlg.DevName, dlg.Pw);
                RefreshLists();
                PollStatus();
                Toast(dev == null ? "Cihaz Cihazlarım'a eklendi." : "Cihaz güncellendi.", "check");
            }
        }

        /// <summary>
        /// Handles the licence device list only if the user asked for it. Entries that are not nine
        /// characters after cleaning, or that equal this machine's id, are skipped. Unknown ids are
        /// added with their name or formatted id, while online state is recorded for all valid
        /// entries.
        /// </summary>
        private void OnPkgDevices(List<Tuple<string, string, bool>> list)
        {
            if (!pkgAsked) return;
            pkgAsked = false;
            int added = 0;
            foreach (Tuple<string, string, bool> item in list)
            {
                string id = Ids.CleanId(item.Item1);
                if (id.Length != 9) continue;
                if (id == relay.Id) continue;
                if (cfg.FindDevice(id) == null)
                {
                    cfg.UpsertDevice(id, string.IsNullOrEmpty(item.Item2) ? Ids.FormatId(id) : item.Item2, null);
                    added++;
                }
                lastOnline[id] = item.Item3;
            }
            RefreshLists();
            // The toast distinguishes an empty licence list, a list with nothing new and the
            // number of devices added.
            Toast(list.Count == 0 ? "Lisansınızda bu bilgisayardan başka tanımlı cihaz yok."
                : added == 0 ? "Lisanstaki cihazlar zaten listede."
                : added + " cihaz Cihazlarım'a eklendi.", "devices");
        }

        /// <summary>
        /// A user close (title bar, Alt+F4, the close button) only hides the window. Other close
        /// reasons, such as Windows shutdown or Application.Exit, still close it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Header titles by page index, in nav order. ShowPage indexes this array and the subtitle
        /// array below with the same index.
        /// </summary>
        private static readonly string[] Titles = new string[]
        {
            "Uzak bağlantı", "Cihazlarım", "Son bağlantılar", "Ayarlar", "Destek talepleri"
        };

        private static readonly string[] Subs = new string[]
        {
            "Bu bilgisayarı paylaşın ya da başka bir masaya bağlanın",
            "Kayıtlı bilgisayarlarınıza tek tıkla bağlanın",
            "Yakın zamanda bağlandığınız bilgisayarlar",
            "Güvenlik, lisans ve uygulama tercihleri",
            "Hızlı Destek kullanıcılarından gelen bekleyen talepler"
        };
    }
}
