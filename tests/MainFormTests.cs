/*
 * End-to-end tests that drive MainForm and its dialogs against real RelayClients connected to the
 * local relay. Each test builds settings and clients through H, opens windows on the shared UI
 * thread, clicks buttons by their visible text, and then waits for toasts, dialogs or changes in
 * settings. Licences are granted or revoked by passing license messages straight to
 * RelayClient.Handle, because the relay only ever refuses them. Dispose closes every window so
 * each test starts from none.
 */
extern alias stub;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace CalroZo.Tests
{
    public class MainFormTests : IDisposable
    {
        public void Dispose() { H.CloseAll(); }

        // App'in kurduğu gibi: ayar, aracı istemci, pencere
        static MainForm Open(Settings cfg, RelayClient r) { return H.Ui(() => { var f = new MainForm(cfg, r); f.Show(); return f; }); }
        /// <summary>
        /// Takes the first visible Btn whose text matches exactly, and posts the click without
        /// waiting for it, so a dialog the click opens cannot hold up the test thread.
        /// </summary>
        static void Click(Control root, string text) { H.Later(() => H.Find<Btn>(root, b => b.Text == text && b.Visible).PerformClick()); }
        /// <summary>
        /// In these tests page 1 holds devices, 2 history, 3 settings and 4 support requests.
        /// </summary>
        static void Page(MainForm f, int i) { H.Ui(() => H.Find<SideNav>(f, n => true).Navigate(i)); }
        static string Toast(Form f) { return H.Ui(() => f.Controls["toast"].Text); }
        static T Nav<T>(MainForm f, Func<SideNav, T> get) { return H.Ui(() => get(H.Find<SideNav>(f, n => true))); }
        static void Fill(Form d, params string[] texts)
        {
            // Fields are filled in tree order, and a null entry leaves its field as it is; for
            // example Fill(d, null, "Muhasebe") changes only the second field.
            H.Ui(() => { var fields = H.All<Field>(d).ToList(); for (int i = 0; i < texts.Length; i++) if (texts[i] != null) fields[i].Text = texts[i]; });
        }
        static void Accept(Dialog d) { H.Later(d.Accept); }
        static Dialog Titled(string title) { Dialog d = null; Assert.True(H.Wait(() => (d = H.Ui(() => Application.OpenForms.OfType<Dialog>().FirstOrDefault(x => x.Text == title && x.Visible))) != null)); return d; }
        static int Cards(MainForm f) { return H.Ui(() => H.All<DeviceCard>(f).Count()); }
        /// <summary>
        /// The address box is the Field whose placeholder starts with "Örn".
        /// </summary>
        static void Target(MainForm f, string id) { H.Ui(() => H.Find<Field>(f, x => x.Placeholder.StartsWith("Örn")).Box.Text = id); }

        [Fact]
        public void StartsOnConnectCopiesAddressAndHidesOnClose()
        {
            Settings cfg = H.Cfg();
            RelayClient r = H.Client(cfg, false);
            MainForm f = Open(cfg, r);
            // The client was started without a licence, so the side bar reports that one is
            // needed.
            Assert.True(H.Wait(() => Nav(f, n => n.StatusText) == "Lisans gerekli"));
            Assert.NotNull(H.Ui(() => H.Find<Txt>(f, t => t.Text == "Uzak bağlantı" && t.Visible)));
            Click(f, "Kopyala");
            Assert.True(H.Wait(() => Toast(f) == "Bağlantı adresi panoya kopyalandı."));
            // The clipboard must hold the address in the same form that Ids.FormatId gives.
            Assert.Equal(Ids.FormatId(r.Id), H.Ui(() => Clipboard.GetText()));
            Click(f, "Gözetimsiz erişim");
            Assert.True(H.Wait(() => H.Ui(() => H.Find<Txt>(f, t => t.Text == "Ayarlar") != null)));
            H.Ui(f.Close);
            // Closing only hides the main window: it stays undisposed and becomes invisible.
            Assert.False(H.Ui(() => f.Visible || f.IsDisposed));
        }

        [Fact]
        public void ConnectAfterChecksThenIncomingSessionWithChatMessageElevationAndEnd()
        {
            Settings ca = H.Cfg(), cb = H.Cfg();
            RelayClient ra = H.Client(ca, false), rb = H.Client(cb, true);
            MainForm fa = Open(ca, ra), fb = Open(cb, rb);
            // With only five digits the address is rejected by the form itself; the next attempt
            // is rejected as the client's own id.
            Target(fa, "123 45");
            Click(fa, "Bağlan");
            Assert.True(H.Wait(() => Toast(fa) == "Geçerli bir 9 haneli adres girin."));
            Target(fa, ra.Id);
            Click(fa, "Bağlan");
            Assert.True(H.Wait(() => Toast(fa) == "Kendi bilgisayarınıza bağlanamazsınız."));
            // ra has no licence yet, so ConnectTo only shows a toast; passing a licence to ra next
            // lets the connection go ahead and brings up the consent window.
            H.Ui(() => fa.ConnectTo(rb.Id));
            Assert.StartsWith("Sunucuya bağlanılınca", Toast(fa));
            ra.Handle(Json.Obj("t", "license", "ok", true));
            ConsentForm consent = H.Open<ConsentForm>();
            Accept(consent);
            RemoteForm rf = H.Open<RemoteForm>();
            SessionBar bar = H.Open<SessionBar>();
            // Once the session is open, the target's id comes first in the caller's recent list.
            Assert.Equal(rb.Id, ca.Recent()[0]);
            Click(rf, "Sohbet");
            Fill(rf, "selam");
            Click(rf, "Gönder");
            // Text sent from the viewer's chat must show up in the session bar's multiline box.
            Assert.True(H.Wait(() => H.Ui(() => H.Find<TextBox>(bar, t => t.Multiline).Text).Contains("selam")));
            Fill(rf, "yarın ararım");
            Click(rf, "Mesaj bırak");
            H.Open<LeftMessageForm>();
            Click(rf, "Yönetici izni iste");
            Accept(Titled("Yönetici izni isteniyor"));
            // The elevation request is accepted, but the test expects the message that the admin
            // service could not be started.
            Assert.True(H.Wait(() => H.Ui(() => H.Find<Txt>(rf, t => t.Text == "Yönetici hizmeti başlatılamadı.") != null)));
            Click(bar, "Bitir");
            // Ending the session from the bar disposes the viewer and hides the bar.
            Assert.True(H.Wait(() => H.Ui(() => rf.IsDisposed && !bar.Visible)));
        }

        [Fact]
        public void SavedPasswordWrongOneDeletedAskedOneRemembered()
        {
            Settings ca = H.Cfg(), cb = H.Cfg();
            // b requires the password "doğru", while a has saved the wrong one for b.
            cb.SetUnattended("doğru");
            RelayClient ra = H.Client(ca, true), rb = H.Client(cb, true);
            ca.UpsertDevice(rb.Id, "Depo", "yanlış");
            MainForm fa = Open(ca, ra);
            Open(cb, rb);
            H.Ui(() => fa.ConnectTo(rb.Id));
            Accept(Titled("Bağlantı kurulamadı"));
            // The failed attempt shows an error dialog and removes the saved password, so the next
            // attempt has to ask for one.
            Assert.True(H.Wait(() => !ca.FindDevice(rb.Id).HasPw));
            H.Ui(() => fa.ConnectTo(rb.Id));
            AskPasswordDialog ask = H.Open<AskPasswordDialog>();
            Fill(ask, "doğru");
            // The dialog's only check box is ticked so that the typed password is saved.
            H.Ui(() => H.Find<CheckBox>(ask, c => true).Checked = true);
            Accept(ask);
            Assert.True(H.Wait(() => ca.DevicePassword(rb.Id) == "doğru"));
            Assert.True(H.Wait(() => H.Ui(() => H.Find<Txt>(H.Open<RemoteForm>(), t => t.Text.StartsWith("Bağlı")) != null)));
        }

        [Fact]
        public void DevicesAddSearchEditRemoveAndLicenceDevices()
        {
            // Both devices carry the same firm code, and the relay lists devices whose firm string
            // is equal and not empty, so a's licence view shows b under its name Depo.
            Settings ca = H.Cfg(0, "482193"), cb = H.Cfg(0, "482193");
            cb.DeviceName = "Depo";
            RelayClient ra = H.Client(ca, true), rb = H.Client(cb, true);
            MainForm f = Open(ca, ra);
            Page(f, 1);
            Click(f, "Cihaz ekle");
            DeviceDialog d = H.Open<DeviceDialog>();
            Fill(d, "12345");
            H.Ui(d.Accept);
            // Accept runs synchronously here, and the invalid address keeps the dialog open with
            // an error shown in Theme.Danger.
            Assert.Equal("Geçerli bir 9 haneli adres girin.", H.Ui(() => H.Find<Txt>(d, t => t.ForeColor == Theme.Danger).Text));
            // An address typed with spaces is accepted; the last check finds it stored as
            // "123456789".
            Fill(d, "123 456 789", "Muhasebe");
            Accept(d);
            Assert.True(H.Wait(() => Cards(f) == 1));
            Click(f, "Lisanstaki cihazlar");
            Assert.True(H.Wait(() => H.Ui(() => H.Find<DeviceCard>(f, c => c.DevId == rb.Id && c.DevName == "Depo" && c.IsOnline) != null)));
            Field search = H.Ui(() => H.Find<Field>(f, x => x.Placeholder == "Ad ya da adres ile ara"));
            // Each count is read straight after the text is set, so the filter must apply at once;
            // matching works on a lowercase part of the name ("muh") and on the spaced address
            // ("456 7" crosses a group break).
            H.Ui(() => search.Box.Text = "muh");
            Assert.Equal(1, Cards(f));
            H.Ui(() => search.Box.Text = "456 7");
            Assert.Equal(1, Cards(f));
            H.Ui(() => search.Box.Text = "xyz");
            Assert.Equal(0, Cards(f));
            H.Ui(() => search.Box.Text = string.Empty);
            // The menu item is looked up again on every call instead of being held, so it always
            // comes from the card that is shown at the time.
            Func<string, ToolStripItem> item = t => H.Ui(() => H.Find<DeviceCard>(f, c => c.DevName == "Muhasebe").Menu.Items.Cast<ToolStripItem>().First(i => i.Text == t));
            H.Later(item("Düzenle").PerformClick);
            d = H.Open<DeviceDialog>();
            Fill(d, null, "Muhasebe");
            Accept(d);
            // This only waits for the edit dialog to go away and does not check the result.
            H.Wait(() => !H.Ui(() => d.Visible));
            H.Later(item("Cihazlarımdan kaldır").PerformClick);
            Accept(Titled("Cihazı kaldır"));
            Assert.True(H.Wait(() => ca.FindDevice("123456789") == null));
        }

        [Fact]
        public void HistoryListsConnectsAndSaves()
        {
            Settings cfg = H.Cfg();
            // One recent address is seeded before the window opens, so the history page lists
            // exactly that row.
            cfg.AddRecent("987654321");
            MainForm f = Open(cfg, H.Client(cfg, false));
            Page(f, 2);
            Assert.Equal("987654321", H.Ui(() => H.Find<HistoryRow>(f, r => true).DevId));
            Click(f, "Kaydet");
            // Accepting the dialog that Kaydet opens, without changing anything, saves the device
            // under that address.
            Accept(H.Open<DeviceDialog>());
            Assert.True(H.Wait(() => cfg.FindDevice("987654321") != null));
            Page(f, 2);
            Click(f, "Bağlan");
            // The client has no licence, so connecting from history ends in the same toast, here
            // with the address in spaced form.
            Assert.True(H.Wait(() => Toast(f).StartsWith("Sunucuya bağlanılınca 987 654 321")));
        }

        [Fact]
        public void SettingsPasswordTogglesAndActivation()
        {
            Settings cfg = H.Cfg();
            MainForm f = Open(cfg, H.Client(cfg, false));
            Page(f, 3);
            Click(f, "Şifre belirle");
            PasswordDialog p = H.Open<PasswordDialog>();
            Fill(p, "bir", "iki");
            H.Ui(p.Accept);
            // Because the two passwords differ, the synchronous Accept leaves the dialog open.
            Assert.True(H.Ui(() => p.Visible));
            Fill(p, "bir", "bir");
            Accept(p);
            Assert.True(H.Wait(() => cfg.UnattendedEnabled));
            Click(f, "Kapat");
            Accept(Titled("Gözetimsiz erişimi kapat"));
            Assert.True(H.Wait(() => !cfg.UnattendedEnabled));
            var toggles = H.Ui(() => H.All<Toggle>(f).ToList());
            // Toggles are taken in tree order: the first is the default for allowing control, the
            // second starts the app with Windows, and Startup.Enabled has to follow it both ways.
            H.Ui(() => { toggles[0].Checked = false; toggles[1].Checked = true; });
            Assert.False(cfg.AllowControlDefault);
            Assert.True(Startup.Enabled() && cfg.StartWithWindows);
            H.Ui(() => toggles[1].Checked = false);
            Assert.False(Startup.Enabled());
            Click(f, "Aktivasyon kodu gir");
            ActivationForm a = H.Open<ActivationForm>();
            Fill(a, "KOD-1");
            Accept(a);
            // Any code gets the invalid-code message, because the relay answers every activation
            // with a refusal.
            Assert.True(H.Wait(() => H.Ui(() => H.Find<Txt>(a, t => t.Text == "Aktivasyon kodu geçersiz.") != null)));
        }

        [Fact]
        public void LicenceProblemAsksForCodeAndClosesRemoteWindows()
        {
            Settings cfg = H.Cfg();
            RelayClient r = H.Client(cfg, true);
            MainForm f = Open(cfg, r);
            // A RemoteForm over a session on an empty MemoryStream, made only so there is a remote
            // window for the revoked licence to close.
            RemoteForm rf = H.Ui(() => { var x = new RemoteForm(new ViewerSession(new FrameStream(new System.IO.MemoryStream()), null, true), "x"); x.Show(); return x; });
            // A revoked licence has to show the notice, open the activation form, dispose the
            // remote windows and reset the status.
            r.Handle(Json.Obj("t", "license", "ok", false, "reason", "iptal"));
            Accept(Titled("Lisans kaldırıldı"));
            H.Open<ActivationForm>();
            Assert.True(H.Ui(() => rf.IsDisposed));
            Assert.Equal("Lisans gerekli", Nav(f, n => n.StatusText));
        }

        [Fact]
        public void SupportRequestsNotifyTakeAndClose()
        {
            Settings cfg = H.Cfg(0, "482193");
            MainForm f = null;
            // The form is opened in beforeStart, before the client connects, so it gets the first
            // relay messages; because there is no licence, an activation form opens.
            RelayClient r = H.Client(cfg, false, x => f = Open(cfg, x));
            ActivationForm a = H.Open<ActivationForm>();
            r.Handle(Json.Obj("t", "license", "ok", true));
            Assert.True(H.Wait(() => H.Ui(() => a.IsDisposed || !a.Visible)));
            string notified = null;
            f.Notify = (t, x) => notified = x;
            // The firm name and logo come from the relay after the hello names firm 482193.
            Assert.True(H.Wait(() => Nav(f, n => n.FirmName == "Örnek Bilişim" && n.FirmLogo != null)));
            Page(f, 4);
            // A raw connection acts as a customer device with no firm; the relay sends its new
            // request to every connected device whose firm code matches, which here is the form's
            // client.
            var customer = new TcpClient("127.0.0.1", H.Relay.Port);
            var fs = new FrameStream(customer.GetStream());
            fs.Send(Json.Obj("t", "hello", "key", Guid.NewGuid().ToString(), "name", "Kasa"));
            fs.Send(Json.Obj("t", "support_new", "firm", "482193", "user", "Mehmet", "note", "Ekran dondu"));
            H.Open<SupportNotice>();
            // The notice text is the user and device name joined by " · ", then the note on a new
            // line.
            Assert.Equal("Mehmet · Kasa\nEkran dondu", notified);
            Func<SupportRow> row = () => H.Ui(() => H.Find<SupportRow>(f, x => x.Item.User == "Mehmet"));
            Assert.True(H.Wait(() => row() != null));
            H.Later(() => H.Find<Btn>(row(), b => b.Text == "İlgileniyorum").PerformClick());
            // Taking the request marks it "taken" and closes the open notice.
            Assert.True(H.Wait(() => row().Item.State == "taken" && !H.Ui(() => Application.OpenForms.OfType<SupportNotice>().Any())));
            H.Later(() => H.Find<Btn>(row(), b => b.Text == "Bağlan").PerformClick());
            // Connecting from the row makes the relay set that customer's request to "session" and
            // send out the change.
            Assert.True(H.Wait(() => r.SupportItems().Exists(x => x.User == "Mehmet" && x.State == "session")));
            Page(f, 4);
            // Yeniden çizilen listenin eski düğmeleri bellekte kalmamalı
            var gone = new System.Collections.Generic.List<WeakReference>();
            // Each visit to page 4 rebuilds the list, and each of the ten rounds keeps a weak
            // reference to the close button of the row shown then; after a full collection fewer
            // than half may still be alive.
            for (int i = 0; i < 10; i++) { gone.Add(H.Ui(() => new WeakReference(H.Find<Btn>(row(), b => b.Icon == "close")))); Page(f, 4); }
            GC.Collect();
            Assert.True(gone.Count(w => w.IsAlive) < 5);
            H.Later(() => H.Find<Btn>(row(), b => b.Icon == "close").PerformClick());
            Accept(Titled("Talebi kapat"));
            // Closing the request, once confirmed, makes the relay send a delete, and the row goes
            // away.
            Assert.True(H.Wait(() => row() == null));
        }

        [Fact]
        public void UpdateProgressShownInSideBar()
        {
            string file = System.IO.Path.GetTempFileName();
            // A separate relay offers version 9.9.10 with an empty temp file as the download; it
            // announces the update to a client whose version differs and serves the file over HTTP
            // on the next port.
            var srv = new stub::RelayStub.RelayServer(H.FreePort(), "9.9.10", file);
            srv.Start();
            Settings cfg = H.Cfg(srv.Port);
            MainForm f = null;
            H.Client(cfg, false, x => f = Open(cfg, x));
            // The side bar's update text may be null at first, so it is treated as empty; the test
            // passes once it reports the download finished or the install running.
            Assert.True(H.Wait(() => (Nav(f, n => n.UpdateText) ?? string.Empty).Contains("9.9.10 indirildi") || (Nav(f, n => n.UpdateText) ?? string.Empty).Contains("9.9.10 kuruluyor")));
        }
    }
}
