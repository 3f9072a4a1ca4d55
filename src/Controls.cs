/*
 * Custom WinForms controls drawn with the shared Theme and Icons helpers: a borderless window
 * base, owner-drawn surfaces, buttons, fields, toggles, side navigation, cards and a toast. Most
 * controls derive from Surface, which turns on double-buffered user painting and tracks hover, so
 * subclasses only override OnPaint. Card draws the shared rounded, shadowed card and returns its
 * rectangle for content layout. Callers drive the controls by setting public fields and by
 * handling plain events or callbacks such as Navigate, Changed and CheckedChanged. Fields that
 * feed painting, such as those on SideNav, do not repaint by themselves, so callers must call
 * Invalidate after changing them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalroZo
{
    // Sistem çerçevesi olmayan pencere
    public class ModernForm : Form
    {
        /// <summary>
        /// Resizable is checked on every hit-test message, while Minimizable only matters if set
        /// before the handle is created, because CreateParams is read then.
        /// </summary>
        public bool Resizable, Minimizable;

        public ModernForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            Font = Theme.F(9.5f);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (Minimizable) cp.Style |= 0x20000;    // WS_MINIMIZEBOX: görev çubuğundan küçültülebilir
                return cp;
            }
        }

        // Kenardan boyutlandırma (WM_NCHITTEST)
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first, so any point not on the 6-pixel border keeps its
            // default result.
            base.WndProc(ref m);
            // Edge sizing is offered only in the normal state; maximized or minimized windows keep
            // the base result.
            if (m.Msg != 0x84 || !Resizable || WindowState != FormWindowState.Normal) return;
            Point p = PointToClient(Cursor.Position);
            bool l = p.X < 6, r = p.X >= Width - 6, t = p.Y < 6, b = p.Y >= Height - 6;
            // Corners are tested before edges, so a point 3 px from both the top and left gets the
            // top-left code rather than the plain left code; 0 means the point is not on a border.
            int hit = t && l ? 13 : t && r ? 14 : b && l ? 16 : b && r ? 17 : l ? 10 : r ? 11 : t ? 12 : b ? 15 : 0;
            // Returning a sizing code makes Windows run its own resize loop for this borderless
            // window.
            if (hit != 0) m.Result = (IntPtr)hit;
        }

        /// <summary>
        /// Lets any control act as a title bar. The window moves by the cursor's screen offset
        /// since the press, so moving the window under the cursor does not feed back into the
        /// delta. For example, a press at (500,300) with the window at (100,50), then the cursor at
        /// (520,310), puts the window at (120,60). Each control keeps its own captured drag state.
        /// </summary>
        public void MakeDraggable(Control c)
        {
            Point grab = Point.Empty, from = Point.Empty;
            bool down = false;
            c.MouseDown += (s, e) =>
            {
                // Presses while maximized or minimized are ignored, so dragging never moves a
                // window out of those states.
                if (e.Button != MouseButtons.Left || WindowState != FormWindowState.Normal) return;
                down = true;
                grab = Cursor.Position;
                from = Location;
            };
            c.MouseMove += (s, e) =>
            {
                if (down) Location = new Point(from.X + Cursor.Position.X - grab.X, from.Y + Cursor.Position.Y - grab.Y);
            };
            c.MouseUp += (s, e) => { down = false; };
        }

        /// <summary>
        /// Shows the window and brings it out of the minimized state; the tray menu and a tray
        /// double-click both use this.
        /// </summary>
        public void RestoreWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel outline replaces the missing system border; Width-1 and Height-1 keep
            // the right and bottom lines inside the client area.
            using (var pen = new Pen(Theme.LineStrong)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // Çift tamponlu, kendini çizen yüzey
    public class Surface : Control
    {
        public Surface()
        {
            // SupportsTransparentBackColor is what allows the transparent BackColor below, which
            // lets the parent show around rounded shapes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        // Gölgeli beyaz kart; kartın dikdörtgenini döndürür
        protected RectangleF Card(Graphics g, bool hover)
        {
            Theme.Hq(g);
            // Insets of 8 px left and right, 4 px at the top and 12 px at the bottom leave room
            // for the shadow; a 200x120 control gets a 184x108 card at (8,4).
            var r = new RectangleF(8, 4, Width - 16, Height - 12);
            Theme.Shadow(g, r, 16, hover ? 14 : 8, 16, 3);
            Theme.FillRound(g, r, 16, Theme.Card);
            Theme.StrokeRound(g, r, 16, hover ? Theme.LineStrong : Theme.Line);
            return r;
        }

        /// <summary>
        /// Set on mouse enter and leave, and each change invalidates, so subclasses repaint their
        /// hover styling.
        /// </summary>
        protected bool Hover;
        protected override void OnMouseEnter(EventArgs e) { Hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { Hover = false; Invalidate(); base.OnMouseLeave(e); }
    }

    public class CardPanel : Panel
    {
        /// <summary>
        /// When true, the card is filled with the brand gradient and gets a stronger shadow;
        /// otherwise it is white with an outline.
        /// </summary>
        public bool Gradient;
        public int Radius = 18, Pad = 12;
        /// <summary>
        /// Optional extra drawing, clipped to the card's rounded shape.
        /// </summary>
        public Action<Graphics, RectangleF> Decor;

        public CardPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Bg;
        }

        /// <summary>
        /// The card area is inset by Pad on every side, with 4 more pixels at the bottom for the
        /// shadow; with Pad 12, a 300x200 panel gives (12,12,276,172).
        /// </summary>
        public RectangleF Body { get { return new RectangleF(Pad, Pad, Width - Pad * 2, Height - Pad * 2 - 4); } }

        /// <summary>
        /// Drawing in the background pass lets child controls paint over the card.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing first is needed because the shadow and rounded corners leave parts of the
            // rectangle undrawn.
            g.Clear(BackColor);
            Theme.Hq(g);
            RectangleF r = Body;
            Theme.Shadow(g, r, Radius, Gradient ? 30 : 8, Pad, 3);
            using (GraphicsPath p = Theme.Round(r, Radius))
            {
                if (Gradient) using (LinearGradientBrush b = Theme.BrandBrush(r, 135)) g.FillPath(b, p);
                else
                {
                    g.FillPath(Brushes.White, p);
                    using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, p);
                }
                // Returning inside the using block still disposes the path.
                if (Decor == null) return;
                // The previous clip is saved and restored, so Decor cannot draw outside the
                // rounded card and later painting is not left clipped; the saved Region is
                // disposed once it has been put back.
                Region keep = g.Clip;
                g.SetClip(p, CombineMode.Intersect);
                Decor(g, r);
                g.Clip = keep;
                keep.Dispose();
            }
        }
    }

    /// <summary>
    /// Only Primary draws the brand gradient; the other kinds use the flat fills and lines chosen
    /// in OnPaint.
    /// </summary>
    public enum BtnKind { Primary, Secondary, Ghost, Glass, Soft, DangerGhost }

    public class Btn : Button
    {
        public readonly BtnKind Kind;
        public string Icon;
        public bool IconRight;
        bool hover;

        public Btn(string text, BtnKind kind, string icon = null)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            Text = text;
            Kind = kind;
            Icon = icon;
            BackColor = Color.Transparent;
            Font = Theme.S(9.5f);
            Height = 40;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Returns the text width plus 36 px of padding, plus 24 px when an icon sits beside text,
        /// and never less than the height, so an icon-only button stays at least square. For
        /// example, 60 px of text with an icon gives 120.
        /// </summary>
        public int PreferredWidth()
        {
            int w = TextRenderer.MeasureText(Text, Font).Width + 36;
            if (Icon != null) w += string.IsNullOrEmpty(Text) ? 0 : 24;
            return Math.Max(w, Height);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Paints the parent's background into the button first, so the rounded corners blend
            // with what is behind it.
            if (Parent != null) InvokePaintBackground(this, e);
            Theme.Hq(g);
            // The half-pixel inset keeps the antialiased 1-pixel outline inside the bounds.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Color.Empty means no fill or no outline for that kind; Ghost and DangerGhost get a
            // fill only while hovered.
            Color fg = Theme.Text, bg = Color.Empty, line = Color.Empty;
            switch (Kind)
            {
                case BtnKind.Primary: fg = Color.White; break;
                case BtnKind.Secondary: bg = hover ? Theme.Field : Theme.Card; line = Theme.LineStrong; break;
                case BtnKind.Ghost: fg = Theme.Text2; bg = hover ? Theme.Field : bg; break;
                case BtnKind.Glass: fg = Color.White; bg = Color.FromArgb(hover ? 70 : 46, Color.White); line = Color.FromArgb(60, Color.White); break;
                case BtnKind.Soft: fg = Theme.Accent; bg = hover ? Theme.Mix(Theme.AccentSoft, Theme.Accent, 0.1f) : Theme.AccentSoft; break;
                case BtnKind.DangerGhost: fg = Theme.Danger; bg = hover ? Color.FromArgb(254, 226, 226) : bg; break;
            }
            if (Kind == BtnKind.Primary)
                using (GraphicsPath p = Theme.Round(r, 10))
                using (LinearGradientBrush b = Theme.BrandBrush(r, 0))
                {
                    // On hover the gradient peaks near the middle instead of running from edge to
                    // edge.
                    if (hover) b.SetBlendTriangularShape(0.5f, 0.85f);
                    g.FillPath(b, p);
                }
            else if (bg != Color.Empty) Theme.FillRound(g, r, 10, bg);
            if (line != Color.Empty) Theme.StrokeRound(g, r, 10, line);
            // Disabled buttons draw their text and icon with alpha 120.
            if (!Enabled) fg = Color.FromArgb(120, fg);
            float tw = string.IsNullOrEmpty(Text) ? 0 : Theme.Measure(g, Text, Font).Width;
            // The icon takes 24 px with text (16 px icon plus 8 px gap) and 16 px alone, and icon
            // and text are centred as one block. For example, a 100 px button with 40 px of text
            // and an icon gives x = (100-40-24)/2 = 18, so the text starts at 42.
            float iw = Icon == null ? 0 : tw > 0 ? 24 : 16;
            float x = (Width - tw - iw) / 2;
            if (Icon != null)
                Icons.Draw(g, Icon, new RectangleF(IconRight && tw > 0 ? x + tw + 8 : x, (Height - 16) / 2f, 16, 16), fg, 1.8f);
            if (tw > 0)
                Theme.TextIn(g, Text, Font, fg, new RectangleF(IconRight ? x : x + iw, 0, tw + 2, Height), StringAlignment.Near, StringAlignment.Center, false);
        }
    }

    /// <summary>
    /// When wrap is false, over-long text ends in an ellipsis instead of being cut.
    /// </summary>
    public class Txt : Label
    {
        public Txt(string text, Font font, Color color, bool wrap)
        {
            Text = text;
            Font = font;
            ForeColor = color;
            BackColor = Color.Transparent;
            AutoEllipsis = !wrap;
        }
    }

    // Pencere köşesindeki küçült / büyüt / kapat düğmesi
    public class WinBtn : Surface
    {
        public string Icon;
        /// <summary>
        /// The close button hovers with a red fill and a white icon; the others get a light fill.
        /// </summary>
        readonly bool isClose;

        public WinBtn(string icon, bool isClose)
        {
            Icon = icon;
            this.isClose = isClose;
            Size = new Size(36, 36);
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            if (Hover) Theme.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), 9, isClose ? Theme.Danger : Theme.Line);
            Icons.Draw(g, Icon, new RectangleF(Width / 2f - 8, Height / 2f - 8, 16, 16), Hover && isClose ? Color.White : Theme.Text2, 1.6f);
        }
    }

    // Yuvarlak kenarlı giriş kutusu; Text kutunun metnidir
    public class Field : Surface
    {
        /// <summary>
        /// The real input is a borderless TextBox placed inside; its back colour matches the
        /// painted field, so the rounded frame reads as the box's border.
        /// </summary>
        public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text };
        /// <summary>
        /// The placeholder is a Label laid over the TextBox and shown only while the box is empty.
        /// </summary>
        readonly Label hint = new Label { BackColor = Theme.Field, ForeColor = Theme.Subtle, AutoEllipsis = true };
        public string Icon;

        public Field()
        {
            Box.Font = hint.Font = Theme.F(10.5f);
            // Hint visibility follows text changes only, so assigning Text from code also shows or
            // hides it.
            Box.TextChanged += (s, e) => { hint.Visible = Box.Text.Length == 0; };
            // Repaints so the frame switches to the accent colour while focused.
            Box.GotFocus += (s, e) => Invalidate();
            Box.LostFocus += (s, e) => Invalidate();
            // Clicks on the hint or the frame pass focus to the TextBox.
            hint.MouseDown += (s, e) => Box.Focus();
            MouseDown += (s, e) => Box.Focus();
            Controls.Add(hint);
            Controls.Add(Box);
            // The hint must sit above the TextBox to cover it.
            hint.BringToFront();
        }

        public string Placeholder { get { return hint.Text; } set { hint.Text = value; } }
        public override string Text { get { return Box.Text; } set { Box.Text = value; } }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Text starts 44 px in when an icon is drawn at x=16, otherwise 14 px in. The box
            // keeps its own font height and is centred vertically.
            int x = Icon == null ? 14 : 44;
            Box.Bounds = new Rectangle(x, (Height - Box.Height) / 2, Width - x - 12, Box.Height);
            // The hint gets the same bounds, so it lines up exactly where typed text appears.
            hint.Bounds = Box.Bounds;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            Theme.FillRound(g, r, 12, Theme.Field);
            // Focus shows as a thicker accent outline.
            Theme.StrokeRound(g, r, 12, Box.Focused ? Theme.Accent : Theme.Line, Box.Focused ? 1.6f : 1f);
            if (Icon != null) Icons.Draw(g, Icon, new RectangleF(16, Height / 2f - 9, 18, 18), Theme.Muted, 1.8f);
        }
    }

    public class Segmented : Surface
    {
        /// <summary>
        /// IconNames is optional and may be shorter than Items; segments without an entry draw no
        /// icon.
        /// </summary>
        public string[] Items = new string[0], IconNames;
        public event EventHandler Changed;
        int sel;

        public int SelectedIndex
        {
            get { return sel; }
            // Changed fires only on a real change, including when the value is set from code. The
            // value is not range-checked, so callers must keep it within Items.
            set { if (sel == value) return; sel = value; Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Maps the click x to an equal-width segment. With 3 items in 300 px, a click at x=250
            // gives 250*3/300 = 2. Math.Min covers the right edge, and Math.Max(1,Width) avoids
            // division by zero.
            if (Items.Length > 0) SelectedIndex = Math.Min(Items.Length - 1, e.X * Items.Length / Math.Max(1, Width));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            Theme.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), 11, Theme.Field);
            // Segments share the width minus 4 px on each side; with no items, Math.Max keeps the
            // divisor at 1.
            float w = (Width - 8f) / Math.Max(1, Items.Length);
            for (int i = 0; i < Items.Length; i++)
            {
                var r = new RectangleF(4 + i * w, 4, w, Height - 9);
                if (i == sel) { Theme.Shadow(g, r, 8, 10, 4, 1); Theme.FillRound(g, r, 8, Theme.Card); }
                Color c = i == sel ? Theme.Accent : Theme.Muted;
                Font f = Theme.S(9.5f);
                // The icon-plus-text block (text width plus 22 px for icon and gap) is centred in
                // the segment.
                float tw = Theme.Measure(g, Items[i], f).Width, x = r.X + (w - tw - 22) / 2;
                if (IconNames != null && i < IconNames.Length) Icons.Draw(g, IconNames[i], new RectangleF(x, r.Y + r.Height / 2 - 8, 16, 16), c, 1.7f);
                Theme.TextIn(g, Items[i], f, c, new RectangleF(x + 22, r.Y, tw + 2, r.Height), StringAlignment.Near, StringAlignment.Center, false);
            }
        }
    }

    // Sohbet kutusu: "kim: metin" satırları
    public class ChatLog : TextBox
    {
        public ChatLog()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
            BorderStyle = BorderStyle.None;
            BackColor = Theme.Card;
        }

        /// <summary>
        /// Each entry is "who: text" followed by a newline; AppendText also scrolls to the end.
        /// </summary>
        public void Append(string who, string t) { AppendText(who + ": " + t + Environment.NewLine); }
    }

    public class Toggle : Surface
    {
        bool on;
        public event EventHandler CheckedChanged;

        public Toggle()
        {
            Size = new Size(46, 26);
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get { return on; }
            // As with Segmented, setting Checked from code also raises CheckedChanged when the
            // value changes.
            set { if (on == value) return; on = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
        }

        protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            Theme.FillRound(g, new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f, on ? Theme.Accent : Theme.LineStrong);
            // The knob diameter is Height-7 (19 px at the default 26). Off it sits at x=3; on it
            // sits at Width-Height+2, which is 22 at the default size.
            g.FillEllipse(Brushes.White, on ? Width - Height + 2 : 3, 3, Height - 7, Height - 7);
        }
    }

    public class NavItem
    {
        public readonly string Icon, Text;
        public NavItem(string icon, string text) { Icon = icon; Text = text; }
    }

    // Sol menü: sayfalar, bağlantı ve lisans durumu, güncelleme bilgisi
    public class SideNav : Surface
    {
        /// <summary>
        /// All fields are read only during painting, so callers must call Invalidate after changing
        /// them.
        /// </summary>
        public NavItem[] Items = new NavItem[0];
        public int Selected, DeviceCount, SupportCount;
        public bool Compact, Online;
        public Action<int> Navigate;
        public string StatusText, LicenseText, UpdateText, FirmName;
        public Image FirmLogo;

        public SideNav() { BackColor = Theme.Card; }

        /// <summary>
        /// Items are stacked 50 px apart from y=96 and are 44 px high, leaving 6 px gaps; item 2
        /// spans y 196–240.
        /// </summary>
        RectangleF ItemRect(int i) { return new RectangleF(12, 96 + i * 50, Width - 24, 44); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            for (int i = 0; i < Items.Length; i++)
                if (ItemRect(i).Contains(e.Location) && Navigate != null) Navigate(i);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            using (var pen = new Pen(Theme.Line)) g.DrawLine(pen, Width - 1, 0, Width - 1, Height);
            Theme.DrawLogo(g, new RectangleF(Compact ? 19 : 24, 24, 40, 40));
            if (!Compact) Theme.DrawWordmark(g, 74, 30, Theme.Text, 15f, Theme.Accent);
            for (int i = 0; i < Items.Length; i++)
            {
                RectangleF r = ItemRect(i);
                bool sel = i == Selected;
                if (sel) Theme.FillRound(g, r, 11, Theme.AccentSoft);
                Color c = sel ? Theme.Accent : Theme.Text2;
                Icons.Draw(g, Items[i].Icon, new RectangleF(Compact ? r.X + r.Width / 2 - 10 : r.X + 14, r.Y + 12, 20, 20), c, 1.8f);
                // Badges are tied to positions: index 1 shows DeviceCount and index 4 shows
                // SupportCount, whatever items occupy those slots.
                int count = i == 1 ? DeviceCount : i == 4 ? SupportCount : 0;
                if (Compact)
                {
                    // In compact mode only a warning dot marks a support count, with no number.
                    if (i == 4 && count > 0) using (var b = new SolidBrush(Theme.Warn)) g.FillEllipse(b, r.Right - 18, r.Y + 8, 9, 9);
                    continue;
                }
                Theme.TextIn(g, Items[i].Text, sel ? Theme.S(10f) : Theme.F(10f), c, new RectangleF(r.X + 46, r.Y, r.Width - 90, r.Height));
                if (count > 0)
                {
                    string t = count.ToString();
                    float w = Theme.Measure(g, t, Theme.S(8.5f)).Width + 22;
                    // The pill is right-aligned and is as wide as the count text plus 22 px; the
                    // support count uses warning colours.
                    Theme.Pill(g, r.Right - w - 8, r.Y + 11, t, i == 4 ? Color.White : Theme.Muted, i == 4 ? Theme.Warn : Theme.Field, false, 22);
                }
            }
            // The status box sits 86 px above the bottom. An update notice is drawn 56 px above
            // it, and y is then restored so the status box does not move.
            float y = Height - 86;
            if (UpdateText != null)
            {
                y -= 56;
                var u = new RectangleF(12, y, Width - 24, 46);
                Theme.FillRound(g, u, 11, Theme.AccentSoft);
                Icons.Draw(g, "download", new RectangleF(u.X + 12, u.Y + 14, 18, 18), Theme.Accent, 1.8f);
                if (!Compact) Theme.TextIn(g, UpdateText, Theme.S(8.8f), Theme.AccentDark, new RectangleF(u.X + 40, u.Y, u.Width - 48, u.Height));
                y += 56;
            }
            var s = new RectangleF(12, y, Width - 24, 72);
            Theme.FillRound(g, s, 12, Theme.Bg);
            using (var b = new SolidBrush(Online ? Theme.Online : Theme.Warn)) g.FillEllipse(b, s.X + 14, s.Y + 17, 9, 9);
            // Compact mode shows only the status dot.
            if (Compact) return;
            Theme.TextIn(g, StatusText, Theme.S(9.5f), Theme.Text, new RectangleF(s.X + 32, s.Y + 8, s.Width - 40, 26));
            Theme.TextIn(g, LicenseText, Theme.F(8.8f), Theme.Muted, new RectangleF(s.X + 14, s.Y + 38, s.Width - 24, 22));
        }
    }

    // Pencerenin altında kısa süre görünen bildirim
    public class Toaster
    {
        /// <summary>
        /// Hosts one reusable label on the given form; each Show repositions it, and the timer
        /// hides it 3.5 s after the last Show.
        /// </summary>
        readonly Form form;
        readonly Label view = new Label { Name = "toast", Visible = false, ForeColor = Color.White, BackColor = Theme.Text, Height = 44, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(40, 0, 16, 0) };
        readonly Timer timer = new Timer { Interval = 3500 };
        string icon;

        public Toaster(Form form)
        {
            this.form = form;
            view.Font = Theme.S(9.5f);
            // The icon is drawn inside the 40 px left padding.
            view.Paint += (s, e) => { Theme.Hq(e.Graphics); Icons.Draw(e.Graphics, icon, new RectangleF(14, 13, 18, 18), Color.White, 1.8f); };
            timer.Tick += (s, e) => { timer.Stop(); view.Visible = false; };
            form.Controls.Add(view);
        }

        public void Show(string msg, string icon)
        {
            this.icon = icon;
            view.Text = msg;
            // The width is the text plus 70 px for icon and padding, capped at the client width
            // minus 40, so a long message keeps 20 px on each side.
            view.Width = Math.Min(form.ClientSize.Width - 40, TextRenderer.MeasureText(msg, view.Font).Width + 70);
            // Centred horizontally, 28 px above the bottom edge.
            view.Location = new Point((form.ClientSize.Width - view.Width) / 2, form.ClientSize.Height - view.Height - 28);
            view.Visible = true;
            view.BringToFront();
            // Stopping and then starting restarts the countdown, so a toast shown early still gets
            // its full 3.5 s.
            timer.Stop();
            timer.Start();
        }
    }

    public class EmptyState : Surface
    {
        public string Icon, Title, Body;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            float cx = Width / 2f;
            using (var b = new SolidBrush(Theme.AccentSoft)) g.FillEllipse(b, cx - 32, 30, 64, 64);
            Icons.Draw(g, Icon, new RectangleF(cx - 14, 48, 28, 28), Theme.Accent, 2f);
            Theme.TextIn(g, Title, Theme.S(11.5f), Theme.Text, new RectangleF(0, 104, Width, 28), StringAlignment.Center);
            Theme.TextIn(g, Body, Theme.F(9.5f), Theme.Muted, new RectangleF(0, 132, Width, 24), StringAlignment.Center);
        }
    }

    // Kayıtlı cihaz kartı; sağ üstteki "…" menüyü açar
    public class DeviceCard : Surface
    {
        public string DevName, DevId;
        public bool IsOnline, HasPw;
        public ContextMenuStrip Menu;
        /// <summary>
        /// Stores the mouse-down point, because Click carries no coordinates; OnClick uses it to
        /// tell a menu hit from a card click.
        /// </summary>
        Point down;

        public DeviceCard() { Cursor = Cursors.Hand; }

        /// <summary>
        /// A 32 px square near the top right, 50 px in from the right edge.
        /// </summary>
        RectangleF MenuRect { get { return new RectangleF(Width - 50, 12, 32, 32); } }

        protected override void OnMouseDown(MouseEventArgs e) { down = e.Location; base.OnMouseDown(e); }

        protected override void OnClick(EventArgs e)
        {
            // A press inside the dots area opens the menu at the press point; anywhere else raises
            // Click as usual.
            if (Menu != null && MenuRect.Contains(down)) Menu.Show(this, down);
            else base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RectangleF r = Card(g, Hover);
            DeviceBadge(g, new RectangleF(r.X + 18, r.Y + 18, 42, 42), IsOnline);
            // Three 3.5 px dots, 6 px apart, form the "…" glyph.
            for (int i = 0; i < 3; i++) using (var b = new SolidBrush(Theme.Muted)) g.FillEllipse(b, MenuRect.X + 9 + i * 6, MenuRect.Y + 14, 3.5f, 3.5f);
            Theme.TextIn(g, DevName, Theme.S(10.5f), Theme.Text, new RectangleF(r.X + 18, r.Y + 68, r.Width - 36, 22));
            Theme.TextIn(g, Ids.FormatId(DevId), Theme.Mono(9.5f, FontStyle.Regular), Theme.Muted, new RectangleF(r.X + 18, r.Y + 90, r.Width - 60, 20));
            if (HasPw) Icons.Draw(g, "key", new RectangleF(r.Right - 34, r.Y + 90, 16, 16), Theme.Accent, 1.7f);
        }

        // Degrade zeminli ekran simgesi ve çevrimiçi noktası
        public static void DeviceBadge(Graphics g, RectangleF av, bool online)
        {
            using (GraphicsPath p = Theme.Round(av, 12))
            using (LinearGradientBrush b = Theme.BrandBrush(av, 135)) g.FillPath(b, p);
            Icons.Draw(g, "monitor", new RectangleF(av.X + 10, av.Y + 10, av.Width - 20, av.Height - 20), Color.White, 1.9f);
            // A white ring behind the status dot separates it from the gradient.
            g.FillEllipse(Brushes.White, av.Right - 12, av.Bottom - 12, 16, 16);
            using (var b = new SolidBrush(online ? Theme.Online : Theme.Offline)) g.FillEllipse(b, av.Right - 9, av.Bottom - 9, 10, 10);
        }
    }

    public class AddCard : Surface
    {
        public AddCard() { Cursor = Cursors.Hand; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Hq(g);
            // Uses the same inset as Surface.Card, so it lines up with the device cards.
            var r = new RectangleF(8, 4, Width - 16, Height - 12);
            if (Hover) Theme.FillRound(g, r, 16, Theme.AccentSoft);
            using (GraphicsPath p = Theme.Round(r, 16))
            using (var pen = new Pen(Hover ? Theme.Accent : Theme.LineStrong, 1.5f) { DashStyle = DashStyle.Dash }) g.DrawPath(pen, p);
            Icons.Draw(g, "plus", new RectangleF(r.X + r.Width / 2 - 14, r.Y + r.Height / 2 - 30, 28, 28), Theme.Accent, 2f);
            Theme.TextIn(g, "Cihaz ekle", Theme.S(10f), Theme.Accent, new RectangleF(r.X, r.Y + r.Height / 2 + 6, r.Width, 24), StringAlignment.Center);
        }
    }

    public class HistoryRow : Surface
    {
        public string DevId, DevName;
        public bool IsOnline, HasPw;

        public HistoryRow() { Cursor = Cursors.Hand; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            RectangleF r = Card(g, Hover);
            DeviceCard.DeviceBadge(g, new RectangleF(r.X + 16, r.Y + 12, 42, 42), IsOnline);
            float x = r.X + 72;
            // Falls back to the formatted ID when there is no name; the width leaves the right 400
            // px of the card free.
            Theme.TextIn(g, DevName ?? Ids.FormatId(DevId), Theme.S(10.5f), Theme.Text, new RectangleF(x, r.Y + 12, r.Width - 400, 22));
            // When a name exists, the ID moves into the subtitle ahead of the online or offline
            // text.
            string sub = (DevName != null ? Ids.FormatId(DevId) + "  ·  " : string.Empty) + (IsOnline ? "Çevrimiçi" : "Çevrimdışı");
            Theme.TextIn(g, sub, Theme.F(9f), IsOnline ? Theme.Online : Theme.Muted, new RectangleF(x, r.Y + 36, r.Width - 400, 20));
            // The key icon is placed 6 px after the measured title.
            if (HasPw) Icons.Draw(g, "key", new RectangleF(x + Theme.Measure(g, DevName ?? Ids.FormatId(DevId), Theme.S(10.5f)).Width + 6, r.Y + 15, 15, 15), Theme.Accent, 1.7f);
        }
    }

    public static class Menus
    {
        public static ContextMenuStrip Create()
        {
            return new ContextMenuStrip { Font = Theme.F(9.5f), ShowImageMargin = true, BackColor = Theme.Card };
        }

        /// <summary>
        /// Renders the icon into a new 16x16 bitmap for the item image; danger items get a red icon
        /// and red text.
        /// </summary>
        public static void Add(ContextMenuStrip menu, string text, string icon, Action action, bool danger)
        {
            Color c = danger ? Theme.Danger : Theme.Text2;
            var img = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(img)) Icons.Draw(g, icon, new RectangleF(0, 0, 16, 16), c, 1.6f);
            var item = new ToolStripMenuItem(text, img, (s, e) => action()) { ForeColor = danger ? c : Theme.Text };
            menu.Items.Add(item);
        }
    }
}
