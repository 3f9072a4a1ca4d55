/*
 * Drives a host session and a viewer session over a real loopback socket pair, each side running
 * its own threads. The host runs on a background thread, and its consent prompt calls back into
 * the test, which can count prompts or set permissions first. The tests check the unattended
 * password and consent decisions, that mouse control needs both sides to allow it, and that chat,
 * leave messages, elevation, reconnecting and ending work. The viewer's Connected, Denied and
 * Ended events are the only signals the tests wait on.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalroZo.Tests
{
    public class SessionTests
    {
        // Bir döngü soketinin iki ucu: [0] izleyen, [1] bağlanılan
        static FrameStream[] Pair(out TcpClient hostSide)
        {
            // Port 0 lets the OS pick a free loopback port, and the listener is stopped after its
            // single accept.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var c = new TcpClient();
            c.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            hostSide = l.AcceptTcpClient();
            l.Stop();
            return new[] { new FrameStream(c.GetStream()), new FrameStream(hostSide.GetStream()) };
        }

        static HostSession Host(FrameStream f, Settings cfg, Func<HostSession, bool> consent)
        {
            var h = new HostSession(f, cfg, "111222333", "Uzman");
            // The prompt ignores the caller details and passes the session itself, so a test can
            // change its settings before answering.
            h.ConsentPrompt = (who, ua) => consent(h);
            // Run blocks for the whole session, so it gets its own thread, marked background so
            // that a hung session cannot keep the test process alive.
            new Thread(h.Run) { IsBackground = true }.Start();
            return h;
        }

        static string Outcome(Settings host, string saved, bool consent, out int asked)
        {
            TcpClient t;
            FrameStream[] p = Pair(out t);
            int n = 0;
            Host(p[1], host, h => { n++; return consent; });
            // Returning null from PasswordProvider means the viewer never types a password, so
            // only the saved one can be tried.
            var vs = new ViewerSession(p[0], saved, true) { PasswordProvider = name => null };
            string result = null;
            vs.Connected += () => result = "bağlandı";
            vs.Denied += r => result = r;
            vs.Start();
            Assert.True(H.Wait(() => result != null));
            vs.Stop();
            // asked counts how many times the host prompted for consent.
            asked = n;
            return result;
        }

        [Fact]
        public void UnattendedPasswordOrConsentDecides()
        {
            var cfg = new Settings(H.Tmp());
            cfg.SetUnattended("doğru");
            int asked;
            // The correct saved password connects even though consent would be refused, and no
            // prompt is shown.
            Assert.Equal("bağlandı", Outcome(cfg, "doğru", false, out asked));
            Assert.Equal(0, asked);
            // A wrong password is denied with the "password" reason without prompting, even though
            // consent would be given.
            Assert.Equal("password", Outcome(cfg, "yanlış", true, out asked));
            Assert.Equal(0, asked);
            // Without a saved password the host falls back to asking, exactly once.
            Assert.Equal("bağlandı", Outcome(cfg, null, true, out asked));
            Assert.Equal(1, asked);
            Assert.Equal("consent", Outcome(new Settings(H.Tmp()), null, false, out asked));
        }

        static Point MoveAfterConnect(bool viewerControl, bool allowAtConsent, Point to)
        {
            TcpClient t;
            FrameStream[] p = Pair(out t);
            bool ended = false;
            // Permission to control is set inside the consent answer, before the host replies.
            HostSession hs = Host(p[1], new Settings(H.Tmp()), h => { h.AllowControl = allowAtConsent; return true; });
            hs.OnEnded = () => ended = true;
            var vs = new ViewerSession(p[0], null, viewerControl);
            bool connected = false;
            vs.Connected += () => connected = true;
            vs.Start();
            Assert.True(H.Wait(() => connected));
            // The cursor starts at (5,5), so a pointer left unmoved cannot equal the target.
            Cursor.Position = new Point(5, 5);
            vs.SendMouse(to.X, to.Y, -1, false);
            // The result of this wait is ignored; the caller compares the final position.
            H.Wait(() => Cursor.Position == to, 1500);
            vs.Stop();
            Assert.True(H.Wait(() => ended));
            return Cursor.Position;
        }

        [Fact]
        public void OnlyAllowedControlMovesThePointer()
        {
            // Only when both the viewer asks for control and the host allows it does the pointer
            // reach the target.
            Assert.Equal(new Point(123, 77), MoveAfterConnect(true, true, new Point(123, 77)));
            Assert.NotEqual(new Point(300, 200), MoveAfterConnect(false, true, new Point(300, 200)));
            Assert.NotEqual(new Point(310, 210), MoveAfterConnect(true, false, new Point(310, 210)));
        }

        [Fact]
        public void ChatMessageElevationDropAndEnd()
        {
            TcpClient hostSock;
            FrameStream[] p = Pair(out hostSock);
            var cfg = new Settings(H.Tmp());
            string chat = null, left = null, heard = null, elevate = null;
            HostSession first = Host(p[1], cfg, h => true);
            first.OnChat = x => heard = x;
            first.OnLeaveMessage = x => left = x;
            first.OnElevateRequest = h => App.ElevateToService(cfg, h);
            HostSession second = null;
            var vs = new ViewerSession(p[0], null, true);
            // When the socket drops, the viewer asks for a new stream, and a second host with the
            // same settings answers on a fresh pair.
            vs.Reconnector = () =>
            {
                TcpClient t2;
                FrameStream[] q = Pair(out t2);
                second = Host(q[1], cfg, h => true);
                return q[0];
            };
            int connected = 0;
            bool ended = false;
            Size frame = Size.Empty;
            vs.Connected += () => connected++;
            vs.Chat += x => chat = x;
            vs.ElevateState += (s, r) => elevate = s;
            vs.Frame += b => frame = b.Size;
            vs.Ended += () => ended = true;
            vs.Start();
            Assert.True(H.Wait(() => connected == 1 && frame != Size.Empty));
            // The first frame must be the size of the primary screen.
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, frame);
            first.SendChat("merhaba");
            vs.SendChat("selam");
            vs.LeaveMessage("yarın ararım");
            vs.RequestElevate();
            // Elevation is handled by App.ElevateToService, and the viewer must end up in the
            // "failed" state here.
            Assert.True(H.Wait(() => chat == "merhaba" && heard == "selam" && left == "yarın ararım" && elevate == "failed"));
            // Closing the host's socket makes the viewer reconnect, and connected counts 2 once
            // the second host answers.
            hostSock.Close();
            Assert.True(H.Wait(() => connected == 2));
            second.Stop();
            Assert.True(H.Wait(() => ended));
        }
    }
}
