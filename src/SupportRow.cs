/*
 * Shows pending support requests from the RelayClient in two forms. One is a scrollable
 * SupportPage that rebuilds one SupportRow card per request, with connect, take and close buttons.
 * The other is a stack of topmost SupportNotice popups in the lower-right corner. SupportRow only
 * paints; the page owns its buttons, and their clicks call relay.SupportTake, relay.SupportClose
 * or the page's Connect callback with the request id. SupportNotice keeps a static list of open
 * popups, so one request opens only one popup and the rest restack whenever one closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;

namespace CalroZo
{
    // ================= Beklenen destek talepleri =================
    public class SupportRow : Surface
    {
        /// <summary>
        /// The request to draw. A null value still paints an empty card frame.
        /// </summary>
        public RelayClient.SupportItem Item;

        public SupportRow()
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            // The card is inset 8 px horizontally and leaves 12 px at the bottom, and the page
            // offsets rows by -8 to compensate.
            var card = new RectangleF(8, 4, Width - 16, Height - 12);
            Theme.Shadow(g, card, 14, 8, 18, 3);
            Theme.FillRound(g, card, 14, Theme.Card);
            Theme.StrokeRound(g, card, 14, Theme.Line);
            RelayClient.SupportItem it = Item;
            if (it == null) return;

            var av = new RectangleF(card.X + 18, card.Y + 20, 44, 44);
            using (GraphicsPath p = Theme.Round(av, 13))
                using (LinearGradientBrush b = Theme.BrandBrush(av, 135))
                    g.FillPath(b, p);
            Icons.Draw(g, "user", new RectangleF(av.X + 11, av.Y + 11, 22, 22), Color.White, 2f);
            Color dot = it.Online ? Theme.Online : Theme.Offline;
            // A 16 px white circle under a 10 px status circle, offset by 3 px, leaves a 3 px
            // white ring around the online/offline dot.
            using (SolidBrush wb = new SolidBrush(Color.White)) g.FillEllipse(wb, av.Right - 12, av.Bottom - 12, 16, 16);
            using (SolidBrush db = new SolidBrush(dot)) g.FillEllipse(db, av.Right - 9, av.Bottom - 9, 10, 10);

            // The text column width reserves 340 px on the right for the status pill and the
            // page's buttons. For example, with Width 816, card.Width is 800, x is 86, and mid is
            // 800 - 78 - 340 = 382.
            float x = av.Right + 16, mid = card.Width - (x - card.X) - 340f;
            string who = string.IsNullOrEmpty(it.User) ? it.Name : it.User + " · " + it.Name;
            Theme.TextIn(g, who, Theme.S(10.8f), Theme.Text, new RectangleF(x, card.Y + 14, mid, 24));
            Theme.TextIn(g, Ids.FormatId(it.Id) + "  ·  " + TimeText.Ago(it.Created) + (it.Online ? string.Empty : "  ·  çevrimdışı"),
                Theme.F(8.8f), Theme.Muted, new RectangleF(x, card.Y + 38, mid, 20));
            Theme.TextIn(g, string.IsNullOrEmpty(it.Note) ? "Not bırakılmadı" : "“" + it.Note + "”",
                Theme.F(9.4f), string.IsNullOrEmpty(it.Note) ? Theme.Subtle : Theme.Text2, new RectangleF(x, card.Y + 58, mid, 22));

            // Only "session" and "taken" get special labels, optionally naming who is involved.
            // Every other state value is shown as waiting.
            string label; Color fg, bg;
            if (it.State == "session") { label = string.IsNullOrEmpty(it.By) ? "Oturumda" : it.By + " bağlı"; fg = Theme.AccentDark; bg = Theme.AccentSoft; }
            else if (it.State == "taken") { label = string.IsNullOrEmpty(it.By) ? "İlgileniliyor" : it.By + " ilgileniyor"; fg = Theme.Blue; bg = Theme.Mix(Theme.Blue, Color.White, 0.88f); }
            else { label = "Bekliyor"; fg = Theme.Warn; bg = Theme.WarnSoft; }
            // Clips the pill to a 150 × 30 box so a long name cannot draw over the buttons. The
            // previous clip region is restored and then disposed.
            using (var keep = new Region(new RectangleF(x + mid + 8, card.Y + 14, 150, 30)))
            {
                Region saved = g.Clip;
                g.Clip = keep;
                Theme.Pill(g, x + mid + 12, card.Y + 16, label, fg, bg, true, 24);
                g.Clip = saved;
                saved.Dispose();
            }
        }
    }

    public class SupportPage : Panel
    {
        readonly RelayClient relay;
        public Action<string> Connect;
        readonly CardPanel firmCard;
        readonly Btn copyFirm;
        readonly Panel listHost;
        readonly ToolTip tip = new ToolTip();

        public SupportPage(RelayClient relay)
        {
            this.relay = relay;
            BackColor = Theme.Bg;
            AutoScroll = true;

            firmCard = new CardPanel { Gradient = true };
            // Paints the firm code on each card repaint by reading relay.FirmActiveCode, so the
            // card stays current without being rebuilt.
            firmCard.Decor = (g, r) =>
            {
                using (SolidBrush a = new SolidBrush(Color.FromArgb(22, Color.White))) g.FillEllipse(a, r.Right - 180, r.Y - 80, 260, 260);
                string code = relay.FirmActiveCode;
                Theme.Text0(g, "FİRMA KODUNUZ", Theme.S(8.2f), Color.FromArgb(215, Color.White), r.X + 24, r.Y + 20);
                // Shows the code with a space after the third character, or placeholder dashes
                // while no code is set.
                Theme.TextIn(g, string.IsNullOrEmpty(code) ? "— — —" : code.Substring(0, 3) + " " + code.Substring(3),
                    Theme.Mono(24f, FontStyle.Bold), Color.White, new RectangleF(r.X + 22, r.Y + 38, 260, 44),
                    StringAlignment.Near, StringAlignment.Center, false);
                Theme.TextWrap(g, "Müşterileriniz Hızlı Destek'te bu kodu girerek destek talebi oluşturur; talepler bu listeye ve bildirim olarak tüm uygulamalarınıza düşer.",
                    Theme.F(9.2f), Color.FromArgb(230, Color.White), new RectangleF(r.X + 24, r.Y + 86, r.Width - 48 - 150, 44));
            };
            copyFirm = new Btn("Kopyala", BtnKind.Glass, "copy") { Size = new Size(124, 40) };
            copyFirm.Click += (s, e) =>
            {
                // Copying does nothing without a code. Clipboard exceptions are swallowed, and the
                // button label then stays unchanged.
                if (!string.IsNullOrEmpty(relay.FirmActiveCode)) { try { Clipboard.SetText(relay.FirmActiveCode); copyFirm.Text = "Kopyalandı"; } catch { } }
            };
            firmCard.Controls.Add(copyFirm);
            Controls.Add(firmCard);

            listHost = new Panel { BackColor = Theme.Bg };
            Controls.Add(listHost);
            // Render is wired only to Resize here. It must also be called whenever the relay's
            // request list changes for the rows to update.
            Resize += (s, e) => Render();
        }

        /// <summary>
        /// Lays out the firm card, then rebuilds the request list from scratch. Old rows are
        /// disposed and their tooltips cleared before one row per relay.SupportItems() entry is
        /// created.
        /// </summary>
        public void Render()
        {
            // Usable width after 32 px margins on both sides and room for a scrollbar, never below
            // 400. For example, a client width of 900 with a 17 px scrollbar gives 819.
            int w = Math.Max(400, ClientSize.Width - 64 - SystemInformation.VerticalScrollBarWidth);
            int x = 32;
            // The card bounds are grown by Pad on every side, so its visible body starts at x =
            // 32, y = 8 and measures w × 150.
            firmCard.Bounds = new Rectangle(x - firmCard.Pad, 8 - firmCard.Pad, w + firmCard.Pad * 2, 150 + firmCard.Pad * 2);
            copyFirm.Location = new Point(firmCard.Width - firmCard.Pad - 24 - copyFirm.Width, firmCard.Pad + 28);
            firmCard.Invalidate();

            listHost.SuspendLayout();
            tip.RemoveAll();
            // A copy of the collection is taken because disposing a control removes it from
            // Controls during iteration.
            foreach (Control c in listHost.Controls.Cast<Control>().ToArray()) c.Dispose();
            listHost.Controls.Clear();

            var list = relay.SupportItems();
            int y = 0;
            if (list.Count == 0)
            {
                var es = new EmptyState { Icon = "bell", Title = "Bekleyen destek talebi yok", Body = "Yeni talepler burada listelenir ve bildirim olarak gelir." };
                es.Bounds = new Rectangle(0, 0, w, 220);
                listHost.Controls.Add(es);
                y = 220;
            }
            foreach (RelayClient.SupportItem it in list)
            {
                // Rows start at -8 and are 16 px wider to cancel SupportRow's internal card inset.
                // Each row takes 104 px and advances y by 108, leaving 4 px gaps.
                var row = new SupportRow { Item = it, Bounds = new Rectangle(-8, y, w + 16, 104) };
                // A per-row copy for the click handlers below.
                RelayClient.SupportItem cur = it;
                var go = new Btn("Bağlan", BtnKind.Primary, "arrow") { IconRight = true, Size = new Size(112, 40), Font = Theme.S(9.5f), Enabled = it.Online };
                go.Click += (s, e) => { if (Connect != null) Connect(cur.Id); };
                // Right-aligns the connect button 18 px inside the card edge, which sits 8 px from
                // the row edge. It is disabled while the requester is offline.
                go.Location = new Point(row.Width - 8 - 18 - go.Width, 30);
                // Taking a request is offered only while its state is "waiting".
                var take = new Btn("İlgileniyorum", BtnKind.Secondary) { Size = new Size(120, 40), Font = Theme.S(9f), Visible = it.State == "waiting" };
                take.Click += (s, e) => relay.SupportTake(cur.Rid);
                take.Location = new Point(go.Left - 8 - take.Width, 30);
                var close = new Btn(string.Empty, BtnKind.Ghost, "close") { Size = new Size(40, 40) };
                close.Click += (s, e) => { if (Confirm.Ask(FindForm(), "Talebi kapat", "Bu destek talebi tüm uygulamalarınızdan kaldırılacak. Devam edilsin mi?", "Kapat", true)) relay.SupportClose(cur.Rid); };
                // The close button sits left of the take button when that is shown, otherwise left
                // of connect.
                close.Location = new Point((take.Visible ? take.Left : go.Left) - 6 - close.Width, 30);
                tip.SetToolTip(close, "Talebi kapat");
                row.Controls.Add(go); row.Controls.Add(take); row.Controls.Add(close);
                listHost.Controls.Add(row);
                y += 108;
            }
            // The list starts below the firm card and is at least 240 px tall, so the empty state
            // or a short list still keeps a fixed area.
            listHost.Bounds = new Rectangle(x, 184, w, Math.Max(240, y + 20));
            listHost.ResumeLayout();
        }
    }

    public class SupportNotice : ModernForm
    {
        /// <summary>
        /// Open popups in opening order. Restack positions them from this order, and each popup's
        /// FormClosed handler removes it.
        /// </summary>
        static readonly List<SupportNotice> open = new List<SupportNotice>();
        readonly RelayClient.SupportItem item;
        const int W = 400, H = 164;

        SupportNotice(RelayClient.SupportItem it, Action<string> connect, Action showList)
        {
            item = it;
            Text = "Yeni destek talebi";
            ShowInTaskbar = true;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(W, H);
            BackColor = Theme.Card;

            var close = new WinBtn("close", true) { Location = new Point(354, 8) };
            close.Click += (s, e) => Close();
            Controls.Add(close);
            var go = new Btn("Bağlan", BtnKind.Primary, "arrow") { IconRight = true, Bounds = new Rectangle(260, 106, 120, 40), Font = Theme.S(9.5f), Enabled = it.Online };
            go.Click += (s, e) => { Close(); if (connect != null) connect(it.Id); };
            var list = new Btn("Talepler", BtnKind.Secondary, "bell") { Bounds = new Rectangle(130, 106, 120, 40), Font = Theme.S(9.5f) };
            list.Click += (s, e) => { Close(); if (showList != null) showList(); };
            Controls.Add(go); Controls.Add(list);
            MakeDraggable(this);
        }

        /// <summary>
        /// Ignores a request whose Rid already has an open popup. Otherwise it registers, positions
        /// and shows a new popup and plays the exclamation sound, ignoring sound errors.
        /// </summary>
        public static void Show(RelayClient.SupportItem it, string firmName, Action<string> connect, Action showList)
        {
            // Aynı talep zaten açıksa tekrar açma
            foreach (SupportNotice o in open) if (o.item.Rid == it.Rid) return;
            var n = new SupportNotice(it, connect, showList);
            open.Add(n);
            // Closing restacks the remaining popups so no gap is left where this one was.
            n.FormClosed += (s, e) => { open.Remove(n); Restack(); };
            // Runs before Show, so the new popup appears directly at its stacked location, since
            // StartPosition is Manual.
            Restack();
            n.Show();
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        }

        public static void Dismiss(string rid)
        {
            // Iterates over a copy because Close fires FormClosed, which removes the form from the
            // open list.
            foreach (SupportNotice o in open.ToArray()) if (o.item.Rid == rid) o.Close();
        }

        // Her açık talep sağ alt köşede ayrı bir pencere olarak üst üste dizilir
        static void Restack()
        {
            // Stacks upward from 16 px above the bottom of the primary screen's working area, with
            // the oldest popup lowest. For a bottom edge of 1040, the first popup goes to y 860
            // and the second to 686, since each takes 164 px plus a 10 px gap.
            Rectangle w = Screen.PrimaryScreen.WorkingArea;
            int y = w.Bottom - 16;
            foreach (SupportNotice n in open)
            {
                y -= H;
                n.Location = new Point(w.Right - W - 16, y);
                y -= 10;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }    // açılınca odağı çalmaz

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try { Native.Flash(Handle); } catch { }    // görev çubuğunda yanıp söner
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Hq(g);
            // A 6 px brand-gradient strip across the top edge.
            var accent = new RectangleF(0, 0, W, 6);
            using (LinearGradientBrush b = Theme.BrandBrush(accent, 0f)) g.FillRectangle(b, accent);

            var av = new RectangleF(20, 24, 42, 42);
            using (GraphicsPath p = Theme.Round(av, 12))
                using (LinearGradientBrush b = Theme.BrandBrush(av, 135))
                    g.FillPath(b, p);
            Icons.Draw(g, "bell", new RectangleF(av.X + 10, av.Y + 10, 22, 22), Color.White, 2f);

            Theme.Text0(g, "YENİ DESTEK TALEBİ", Theme.S(8f), Theme.Accent, av.Right + 14, 24);
            string who = string.IsNullOrEmpty(item.User) ? item.Name : item.User + " · " + item.Name;
            Theme.TextIn(g, who, Theme.S(11f), Theme.Text, new RectangleF(av.Right + 14, 38, W - av.Right - 70, 24));
            // The second line shows the note in quotes when one exists, otherwise the formatted
            // id. The bottom line always shows the id with the relative creation time.
            Theme.TextIn(g, string.IsNullOrEmpty(item.Note) ? Ids.FormatId(item.Id) : "“" + item.Note + "”",
                Theme.F(9.2f), Theme.Text2, new RectangleF(av.Right + 14, 62, W - av.Right - 30, 22));
            Theme.TextIn(g, Ids.FormatId(item.Id) + " · " + TimeText.Ago(item.Created),
                Theme.F(8.4f), Theme.Muted, new RectangleF(20, 114, 140, 24));

            using (Pen pen = new Pen(Theme.LineStrong)) g.DrawRectangle(pen, 0, 0, W - 1, H - 1);
        }
    }
}
