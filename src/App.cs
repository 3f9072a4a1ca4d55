/*
 * Starts the program either as a Windows service, when launched with --service, or as a tray
 * application. The tray path loads user and machine settings, migrates between them, then builds
 * the relay client and main form and enters a message loop that has no main form, so only the tray
 * Exit item ends it. ElevateToService writes a short-lived grant naming the viewer into machine
 * settings, then installs and starts the service. The service's own relay client accepts an
 * incoming session only when its sender matches that grant, and TakeGrant consumes the grant on
 * first use.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace CalroZo
{
    public static class App
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // The service registered by ElevateToService launches this same executable with this
            // switch; ServiceBase.Run blocks until the service stops.
            if (Array.IndexOf(args, "--service") >= 0)
            {
                ServiceBase.Run(new Service());
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings user = Settings.User(), machine = Settings.Machine();
            // Migration runs on both objects before the user settings are pointed at the machine
            // settings below.
            Settings.MigrateToMachine(user, machine);
            user.Host = machine;    // kimlik, gözetimsiz erişim ve tercihler makine ayarında
            var relay = new RelayClient(user);
            var form = new MainForm(user, relay);
            // Reading Handle must come before relay.Start so the window already exists when the
            // first event arrives.
            IntPtr h = form.Handle;    // tepside başlasa da sunucu olayları pencereye ulaşsın
            relay.Start();
            var tray = new NotifyIcon { Text = "CalroZo", Icon = TrayIcon(), Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("CalroZo'yu aç", null, (s, e) => form.RestoreWindow());
            menu.Items.Add("Çıkış", null, (s, e) =>
            {
                tray.Visible = false;
                Application.Exit();
            });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => form.RestoreWindow();
            // The balloon is requested for 6000 ms.
            form.Notify = (title, text) => tray.ShowBalloonTip(6000, title, text, ToolTipIcon.Info);
            // Startup.Set registers --startup for login launches, so in that case the window stays
            // hidden and only the tray icon shows.
            if (Array.IndexOf(args, "--startup") < 0) form.Show();
            // Running without a form keeps the loop alive after the window closes;
            // Application.Exit from the tray menu is the way out.
            Application.Run();
        }

        /// <summary>
        /// Draws the logo into a 32x32 bitmap and turns it into an icon; any drawing failure falls
        /// back to the stock application icon.
        /// </summary>
        static Icon TrayIcon()
        {
            try
            {
                using (var b = new Bitmap(32, 32))
                {
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        Theme.Hq(g);
                        Theme.DrawLogo(g, new RectangleF(1, 1, 30, 30));
                    }
                    // The HICON from GetHicon is separate from the bitmap, so disposing the bitmap
                    // afterwards leaves the icon usable.
                    return Icon.FromHandle(b.GetHicon());
                }
            }
            catch { return SystemIcons.Application; }
        }

        // Yönetici hizmetini başlatır; izin verilen izleyen hizmete onaysız yeniden bağlanır
        public static void ElevateToService(Settings cfg, HostSession hs)
        {
            try
            {
                Settings m = Settings.Machine();
                // The grant is the viewer id and UTC ticks joined by '|'; TakeGrant splits on that
                // same character and rejects the grant after two minutes.
                m.C.Set("elevated", hs.FromId + "|" + DateTime.UtcNow.Ticks);
                m.C.Save();
                string exe = typeof(App).Assembly.Location;
                // sc.exe registers a demand-start service that runs this executable with
                // --service; the escaped inner quotes keep a path with spaces intact. The exit
                // code is not checked, so an existing registration does not stop the next step.
                using (Process p = Process.Start(new ProcessStartInfo("sc.exe", "create CalroZo binPath= \"\\\"" + exe + "\\\" --service\" start= demand") { CreateNoWindow = true, UseShellExecute = false }))
                    p.WaitForExit();
                using (var sc = new ServiceController("CalroZo"))
                {
                    if (sc.Status != ServiceControllerStatus.Running) sc.Start();
                    // Waits at most 20 seconds; WaitForStatus throws on timeout, which lands in
                    // the catch and reports "failed".
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20));
                }
                // On success the viewer is told, then this user-level host session is stopped.
                hs.SendElevateState("ok", null);
                hs.Stop();
            }
            catch (Exception e)
            {
                Log.E("hizmet", e);
                hs.SendElevateState("failed", e.Message);
            }
        }

        // Hizmette gelen bağlantı yalnız az önce yönetici izni verilmiş izleyen içindir
        static bool TakeGrant(Settings m, string from)
        {
            // Reloads from disk because the user-level process wrote the grant after this service
            // loaded its settings.
            m = Settings.Reload(m);
            string[] g = m.C.Get("elevated", string.Empty).Split('|');
            // Refuses a grant from another viewer or one older than two minutes. For example, a
            // grant written at T and checked at T + 3 minutes exceeds 2 × TicksPerMinute and
            // returns false.
            if (g.Length != 2 || g[0] != from || DateTime.UtcNow.Ticks - long.Parse(g[1]) > TimeSpan.TicksPerMinute * 2) return false;
            // Removing and saving the grant makes it single-use: a second connection from the same
            // viewer finds no entry and is refused.
            m.C.D.Remove("elevated");
            m.C.Save();
            return true;
        }

        /// <summary>
        /// Runs with its own relay client on machine settings. Each incoming session gets a
        /// background thread, so one session does not block the relay or others.
        /// </summary>
        class Service : ServiceBase
        {
            protected override void OnStart(string[] args)
            {
                Settings m = Settings.Machine();
                var relay = new RelayClient(m);
                relay.Incoming += (sid, token, from, name) => new Thread(() =>
                {
                    try
                    {
                        TcpClient c;
                        var hs = new HostSession(Net.JoinSession(sid, token, out c), m, from, name);
                        // No user is asked; the consent callback approves only when a fresh grant
                        // for this viewer exists.
                        hs.ConsentPrompt = (who, ua) => TakeGrant(m, from);
                        hs.Run();
                    }
                    catch (Exception e) { Log.E("hizmet oturumu", e); }
                }) { IsBackground = true }.Start();
                relay.Start();
            }
        }
    }
}
