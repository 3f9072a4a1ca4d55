/*
 * Builds the app's dialogs on one base form that stacks labelled fields and checkboxes down the
 * window, then places the error line and buttons when the form loads. Subclasses add their
 * controls in the constructor through AddField and AddCheck, which move the shared Y cursor, and
 * override Check to validate. Accept runs Check and either shows its message or closes with OK,
 * after which callers read the subclass's public result fields. ActivationForm instead waits for
 * RelayClient events and moves their answers onto the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalroZo
{
    // Ortak iletişim kutusu: başlık, açıklama, alanlar, hata satırı ve düğmeler
    public class Dialog : ModernForm
    {
        /// <summary>
        /// Title and body are not controls; OnPaint draws them from these fields.
        /// </summary>
        readonly string title, body;
        readonly bool warn;
        /// <summary>
        /// Pixel height reserved for the wrapped body text plus 14 of padding, or 0 when there is
        /// no body; it pushes the first field down.
        /// </summary>
        readonly int bodyH;
        /// <summary>
        /// Shared message line that starts empty; OnLoad places it below the last field, and Accept
        /// or a subclass writes into it.
        /// </summary>
        protected readonly Txt Error = new Txt(string.Empty, Theme.F(9f), Theme.Danger, true);
        public readonly Btn Ok, Cancel;
        /// <summary>
        /// Layout cursor holding the next free vertical pixel: it starts at 66 + bodyH, AddField
        /// adds 78 and AddCheck adds 34. OnLoad reads it to place the error line and buttons, so
        /// every control has to be added before the form loads.
        /// </summary>
        protected int Y;

        public Dialog(string title, string body, string okText, bool danger, string cancelText = "Vazgeç", bool warn = false)
        {
            this.title = title;
            this.body = body;
            this.warn = warn;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Width = 440;
            // The text is measured at width 392 with word breaks, the same width OnPaint wraps
            // into, so the painted body fits the height reserved here.
            bodyH = body == null ? 0 : TextRenderer.MeasureText(body, Theme.F(9.5f), new Size(392, 0), TextFormatFlags.WordBreak).Height + 14;
            Y = 66 + bodyH;
            Ok = new Btn(okText, danger ? BtnKind.DangerGhost : BtnKind.Primary) { Width = 130 };
            Ok.Click += (s, e) => Accept();
            Controls.Add(Ok);
            // Enter triggers Ok, so it also goes through Accept and its validation.
            AcceptButton = Ok;
            // A null cancelText leaves out the cancel button, and Cancel then stays null, which
            // OnLoad checks for.
            if (cancelText != null)
            {
                Cancel = new Btn(cancelText, BtnKind.Secondary) { Width = 110 };
                // Cancelling skips Check entirely, so the subclass result fields stay unset.
                Cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
                Controls.Add(Cancel);
                CancelButton = Cancel;
            }
            Controls.Add(Error);
            MakeDraggable(this);
        }

        /// <summary>
        /// Puts a 20-pixel label at Y and a 44-pixel field 22 below it, then moves Y down 78. For
        /// example, with no body the first label sits at 66 and its box at 88, and the next label
        /// at 144.
        /// </summary>
        protected Field AddField(string label, string placeholder, bool password)
        {
            Controls.Add(new Txt(label, Theme.S(9f), Theme.Text2, false) { Bounds = new Rectangle(24, Y, 392, 20) });
            var f = new Field { Placeholder = placeholder, Bounds = new Rectangle(24, Y + 22, 392, 44) };
            f.Box.UseSystemPasswordChar = password;
            Controls.Add(f);
            Y += 78;
            return f;
        }

        /// <summary>
        /// The checkbox is 26 pixels tall and takes a 34-pixel row.
        /// </summary>
        protected CheckBox AddCheck(string text, bool on)
        {
            var c = new CheckBox { Text = text, Checked = on, Bounds = new Rectangle(24, Y, 392, 26), ForeColor = Theme.Text2, BackColor = Theme.Bg };
            Controls.Add(c);
            Y += 34;
            return c;
        }

        /// <summary>
        /// Runs after the constructors have added everything, so Y is final. For example, with no
        /// body and one field Y is 144: the error line goes at 144, the buttons at 186 and the
        /// client height is 244.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Error.Bounds = new Rectangle(24, Y, 392, 34);
            ClientSize = new Size(440, Y + 100);
            // Ok is right-aligned at x 416, keeping the same 24-pixel margin as the fields inside
            // the 440 width, and Cancel sits 10 pixels to its left.
            Ok.Location = new Point(416 - Ok.Width, Y + 42);
            if (Cancel != null) Cancel.Location = new Point(Ok.Left - 10 - Cancel.Width, Y + 42);
        }

        // Hata metni ya da her şey yolundaysa null
        protected virtual string Check() { return null; }

        public virtual void Accept()
        {
            string err = Check();
            // A passed check clears any earlier message, while a failure keeps the dialog open
            // with the text shown.
            Error.Text = err ?? string.Empty;
            if (err != null) return;
            DialogResult = DialogResult.OK;
            // In a modal dialog, setting DialogResult already ends ShowDialog, so Close is only
            // needed when the form was opened with Show.
            if (!Modal) Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Hq(g);
            // The title turns the warning colour only for dialogs built with warn.
            Theme.Text0(g, title, Theme.S(13f), warn ? Theme.Warn : Theme.Text, 22, 22);
            if (body != null) Theme.TextWrap(g, body, Theme.F(9.5f), Theme.Muted, new RectangleF(24, 58, 392, bodyH));
        }
    }

    /// <summary>
    /// One-shot helpers that show a plain Dialog and dispose of it once ShowDialog returns.
    /// </summary>
    public static class Confirm
    {
        public static bool Ask(IWin32Window owner, string title, string text, string okText, bool danger)
        {
            // Returns true only when Accept set OK; Cancel, Esc or closing the window all give
            // false.
            using (var d = new Dialog(title, text, okText, danger)) return d.ShowDialog(owner) == DialogResult.OK;
        }

        public static void Info(IWin32Window owner, string title, string text, bool warn)
        {
            // Passing null for the cancel text leaves a single confirm button.
            using (var d = new Dialog(title, text, "Tamam", false, null, warn)) d.ShowDialog(owner);
        }
    }

    /// <summary>
    /// DevId, DevName and Pw are filled only by a successful Check, so they are meaningful only
    /// after the dialog returns OK.
    /// </summary>
    public class DeviceDialog : Dialog
    {
        readonly Field id, name, pw;
        readonly CheckBox forget;
        public string DevId, DevName, Pw;

        public DeviceDialog(string devId, string devName, bool hasPw, bool editing)
            : base(editing ? "Cihazı düzenle" : "Cihaz ekle", "Cihazlarım'a eklenen bilgisayarlara tek tıkla bağlanırsınız.", "Kaydet", false)
        {
            id = AddField("Adres", "9 haneli adres", false);
            id.Text = Ids.FormatId(devId);
            // When editing, the address cannot be changed and only the name and password can.
            id.Box.ReadOnly = editing;
            name = AddField("Ad", "Örn. Muhasebe bilgisayarı", false);
            name.Text = devName ?? string.Empty;
            pw = AddField("Gözetimsiz erişim şifresi", hasPw ? "Kayıtlı şifre korunur" : "İsteğe bağlı", true);
            // The forget checkbox exists only when a password is already stored; otherwise it is
            // null, and Check tests for that.
            if (hasPw) forget = AddCheck("Kayıtlı şifreyi sil", false);
        }

        protected override string Check()
        {
            // The cleaned address must have exactly 9 characters before any result field is
            // written.
            if (Ids.CleanId(id.Text).Length != 9) return "Geçerli bir 9 haneli adres girin.";
            DevId = Ids.CleanId(id.Text);
            DevName = name.Text.Trim();
            // null = kayıtlı şifreye dokunma, "" = sil
            Pw = forget != null && forget.Checked ? string.Empty : pw.Text.Length > 0 ? pw.Text : null;
            return null;
        }
    }

    public class PasswordDialog : Dialog
    {
        readonly Field a, b;
        public string Password;
        public bool Remove;

        public PasswordDialog(bool exists)
            : base(exists ? "Şifreyi değiştir" : "Gözetimsiz erişim şifresi", "Bu şifreyi bilen, onayınızı beklemeden bu bilgisayara bağlanabilir.", "Kaydet", false)
        {
            a = AddField("Yeni şifre", string.Empty, true);
            b = AddField("Şifre (tekrar)", string.Empty, true);
            if (!exists) return;
            // This row is placed at the current Y, below both fields, and Y += 48 reserves it
            // before OnLoad lays out the rest.
            var off = new Btn("Gözetimsiz erişimi kapat", BtnKind.DangerGhost, "power") { Location = new Point(18, Y) };
            off.Width = off.PreferredWidth();
            // This button skips Check, so Password stays null whenever Remove is true.
            off.Click += (s, e) => { Remove = true; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(off);
            Y += 48;
        }

        protected override string Check()
        {
            if (a.Text.Length == 0) return "Şifre boş olamaz.";
            // The two entries are compared exactly, so case and spacing count.
            if (a.Text != b.Text) return "Şifreler eşleşmiyor.";
            Password = a.Text;
            return null;
        }
    }

    public class AskPasswordDialog : Dialog
    {
        readonly Field pw;
        readonly CheckBox remember;
        public string Password;
        public bool Remember;

        public AskPasswordDialog(string name, bool allowRemember)
            : base("Şifre gerekli", name + " gözetimsiz erişim şifresiyle korunuyor. Şifre girmezseniz karşı tarafın onayı istenir.", "Bağlan", false)
        {
            pw = AddField("Şifre", string.Empty, true);
            if (allowRemember) remember = AddCheck("Şifreyi Cihazlarım'a kaydet", false);
        }

        protected override string Check()
        {
            if (pw.Text.Length == 0) return "Şifreyi girin.";
            Password = pw.Text;
            // Remember can be true only when the checkbox was offered and ticked.
            Remember = remember != null && remember.Checked;
            return null;
        }
    }

    public class ConsentForm : Dialog
    {
        readonly CheckBox control;

        public ConsentForm(string who, bool allowControlDefault)
            : base("Gelen bağlantı isteği", who + " bu bilgisayara bağlanmak istiyor.", "Kabul et", false, "Reddet")
        {
            // Kept above other windows, and AllowControl is read once the dialog returns.
            TopMost = true;
            control = AddCheck("Fare ve klavye denetimine izin ver", allowControlDefault);
        }

        /// <summary>
        /// OK means accept and Cancel, labelled with the reject text, means refuse; this flag
        /// matters only after OK.
        /// </summary>
        public bool AllowControl { get { return control.Checked; } }
    }

    public class LeftMessageForm : Dialog
    {
        public LeftMessageForm(string name, string text)
            : base(name + " bir mesaj bıraktı", text, "Tamam", false, null)
        {
            TopMost = true;
            // The dialog is centred on the screen rather than on an owner, and text becomes the
            // body.
            StartPosition = FormStartPosition.CenterScreen;
        }
    }

    // Bağlanılan taraftaki çubuk: kim bağlı, sohbet, bitir
    public class SessionBar : ModernForm
    {
        /// <summary>
        /// The other side's name shows in the header and labels that side's incoming messages in
        /// the log.
        /// </summary>
        readonly string name;
        readonly ChatLog log = new ChatLog();
        readonly Field input = new Field { Placeholder = "Mesaj yazın" };
        /// <summary>
        /// Callbacks set by the owner; while they are null, end and send clicks do nothing beyond
        /// the local effects.
        /// </summary>
        public Action OnEnd;
        public Action<string> OnSend;

        public SessionBar(string name)
        {
            this.name = name;
            Text = "CalroZo oturumu";
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(420, 230);
            var end = new Btn("Bitir", BtnKind.DangerGhost, "power") { Bounds = new Rectangle(310, 12, 96, 36) };
            end.Click += (s, e) => { if (OnEnd != null) OnEnd(); };
            var send = new Btn(string.Empty, BtnKind.Primary, "arrow") { Bounds = new Rectangle(366, 178, 40, 40) };
            send.Click += (s, e) => Send();
            input.Bounds = new Rectangle(14, 178, 344, 40);
            // Enter sends the message, and SuppressKeyPress stops the key from also reaching the
            // text box.
            input.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Send(); } };
            log.Bounds = new Rectangle(14, 60, 392, 108);
            Controls.AddRange(new Control[] { end, send, input, log });
            MakeDraggable(this);
        }

        /// <summary>
        /// Blank or whitespace-only input is ignored. Otherwise the box is cleared and the message
        /// is logged locally before OnSend, so the local copy does not wait on delivery.
        /// </summary>
        void Send()
        {
            string t = input.Text.Trim();
            if (t.Length == 0) return;
            input.Text = string.Empty;
            log.Append("Siz", t);
            if (OnSend != null) OnSend(t);
        }

        public void AddIncoming(string text)
        {
            // A message also re-shows and repositions the bar, so a hidden bar comes back when
            // someone writes.
            log.Append(name, text);
            ShowBar();
        }

        public void ShowBar()
        {
            Rectangle w = Screen.PrimaryScreen.WorkingArea;
            // Centres the bar horizontally on the primary screen's working area, 8 pixels from the
            // top; for a 1920-wide area and a 420-wide window, x is 750.
            Location = new Point(w.X + (w.Width - Width) / 2, w.Y + 8);
            Show();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Theme.Hq(g);
            using (var b = new SolidBrush(Theme.Online)) g.FillEllipse(b, 16, 24, 10, 10);
            Theme.TextIn(g, name + " bağlı", Theme.S(10.5f), Theme.Text, new RectangleF(34, 12, 270, 36));
        }
    }

    /// <summary>
    /// Accept here does not close the form: it sends the code and waits, and the result arrives
    /// through relay events.
    /// </summary>
    public class ActivationForm : Dialog
    {
        readonly RelayClient relay;
        readonly Field code;
        readonly Action<string> onProblem;
        readonly Action onState;

        public ActivationForm(RelayClient relay)
            : base("Lisans aktivasyonu", "Size verilen aktivasyon kodunu girin. Kod sunucuya gönderilir ve bu cihaza bağlanır.", "Etkinleştir", false, "Kapat")
        {
            this.relay = relay;
            code = AddField("Aktivasyon kodu", "XXXX-XXXX-XXXX", false);
            // Shows the last license error right away when the device is still unlicensed.
            if (!relay.Licensed && !string.IsNullOrEmpty(relay.LastError)) Error.Text = relay.LastError;
            // The handlers are kept in fields so that FormClosed can remove the same delegate
            // instances and stop the relay from calling a closed form.
            onProblem = r => Answer(RelayClient.LicenseText(r), false);
            // StateChanged fires for many reasons, so the form closes only once Licensed is true.
            onState = () => { if (relay.Licensed) Answer("Lisans etkinleştirildi.", true); };
            relay.LicenseProblem += onProblem;
            relay.StateChanged += onState;
            FormClosed += (s, e) => { relay.LicenseProblem -= onProblem; relay.StateChanged -= onState; };
        }

        /// <summary>
        /// Called from the relay thread; BeginInvoke posts the text update and any close to the UI
        /// thread, and any exception BeginInvoke throws is swallowed.
        /// </summary>
        void Answer(string text, bool done)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    Error.Text = text;
                    if (done) { DialogResult = DialogResult.OK; Close(); }
                }));
            }
            catch { }
        }

        public override void Accept()
        {
            string c = code.Text.Trim();
            // Does not call the base Accept, so Check is never used; only Answer sets OK.
            if (c.Length == 0) { Error.Text = "Aktivasyon kodunu girin."; return; }
            Error.Text = "Kod gönderildi, yanıt bekleniyor…";
            relay.Activate(c);
        }
    }

    // Dosya aktarımı penceresi: henüz içeriği yok
    public class FileManagerForm : Form
    {
    }
}
