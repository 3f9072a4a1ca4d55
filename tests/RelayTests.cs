/*
 * Tests the relay client against a relay server, using only its public events, properties and
 * request methods. Each test subscribes to the client's events before starting or querying, then
 * polls until the expected callback has fired. Together the tests cover licence refusal, status
 * and connect requests, firm devices and support requests, the update download, and rejoining
 * after the server drops the connection. The stub alias brings the RelayStub namespace into scope.
 */
extern alias stub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using stub::RelayStub;
using Xunit;

namespace CalroZo.Tests
{
    public class RelayTests
    {
        [Fact]
        public void AddressShownLicenceAndCodeRefused()
        {
            Settings cfg = H.Cfg();
            var r = new RelayClient(cfg);
            string problem = null;
            // The handler is attached before Start so that the first licence refusal is not
            // missed.
            r.LicenseProblem += x => problem = x;
            r.Start();
            Assert.True(H.Wait(() => problem == "lisans_gerekli"));
            // Even without a licence the client must have an address: nine characters once
            // cleaned.
            Assert.Equal(9, Ids.CleanId(r.Id).Length);
            Assert.False(r.Online);
            Assert.Equal(RelayClient.LicenseText("lisans_gerekli"), r.LastError);
            // A made-up code must be refused, leaving the client unlicensed and no pending
            // activation stored in the settings.
            r.Activate("ABCD-1234");
            Assert.True(H.Wait(() => problem == "kod_gecersiz"));
            Assert.False(r.Licensed);
            Assert.Null(cfg.PendingActivation);
            // A second client built on the same settings must report the same address, so the
            // address is persisted rather than regenerated.
            Assert.Equal(r.Id, H.Client(cfg, false).Id);
        }

        [Fact]
        public void StatusConnectAndJoinedSession()
        {
            RelayClient a = H.Client(H.Cfg(), true), b = H.Client(H.Cfg(), true);
            Dictionary<string, bool> st = null;
            a.StatusReceived += x => st = x;
            // The second entry is an address that no client has registered, so the reply must map
            // it to false while mapping b's address to true.
            a.QueryStatus(new List<string> { b.Id, "999999999" });
            Assert.True(H.Wait(() => st != null));
            Assert.True(st[b.Id]);
            Assert.False(st["999999999"]);
            string[] inc = null;
            b.Incoming += (sid, token, from, name) => inc = new[] { sid, token, from };
            Dictionary<string, object> ans = null, fail = null;
            // The caller gets a "pending" reply with a session id and token, while the target's
            // Incoming event carries its own id, token and the caller's address.
            a.RequestConnect(b.Id, m => ans = m);
            Assert.True(H.Wait(() => ans != null && inc != null));
            Assert.Equal("pending", Json.Str(ans, "t", null));
            Assert.Equal(a.Id, inc[2]);
            TcpClient c1, c2;
            // Each side joins with the id and token it was given, and the frames sent afterwards
            // must pass through the relay in both directions.
            FrameStream f1 = Net.JoinSession(Json.Str(ans, "sid", null), Json.Str(ans, "token", null), out c1);
            FrameStream f2 = Net.JoinSession(inc[0], inc[1], out c2);
            f1.Send(Json.Obj("x", "merhaba"));
            Assert.Equal("merhaba", Json.Str(f2.Receive(), "x", null));
            f2.Send(Json.Obj("x", "selam"));
            Assert.Equal("selam", Json.Str(f1.Receive(), "x", null));
            // An unregistered address must fail, and the failure reason must map to the "no
            // computer at this address" text.
            a.RequestConnect("123456789", m => fail = m);
            Assert.True(H.Wait(() => fail != null));
            Assert.Equal("Bu adreste kayıtlı bir bilgisayar yok.", RelayClient.FailText(Json.Str(fail, "reason", null)));
        }

        [Fact]
        public void FirmDevicesAndSupportRequests()
        {
            // Both settings use the same firm code, which is why b appears in a's device list.
            Settings ca = H.Cfg(0, "482193"), cb = H.Cfg(0, "482193");
            ca.DeviceName = "Teknisyen A";
            RelayClient a = H.Client(ca, true), b = H.Client(cb, true);
            Assert.True(H.Wait(() => a.LogoPath != null));
            Assert.Equal("Örnek Bilişim", a.FirmName);
            Assert.Equal("482193", a.FirmActiveCode);
            Assert.True(File.ReadAllBytes(a.LogoPath).Length > 100);
            List<Tuple<string, string, bool>> pkg = null;
            a.PkgDevicesReceived += l => pkg = l;
            a.QueryPkgDevices();
            Assert.True(H.Wait(() => pkg != null));
            Assert.Contains(pkg, t => t.Item1 == b.Id && t.Item3);
            // The firm device list excludes the asking client itself, and Item3 is true for b.
            Assert.DoesNotContain(pkg, t => t.Item1 == a.Id);

            var kinds = new List<string>();
            b.SupportChanged += (k, it) => { if (it != null && it.User == "Ayşe") kinds.Add(k); };
            // A raw socket plays the customer: it says hello with a fresh key, then opens a
            // support request for the firm.
            var customer = new TcpClient("127.0.0.1", H.Relay.Port);
            var fs = new FrameStream(customer.GetStream());
            fs.Send(Json.Obj("t", "hello", "key", Guid.NewGuid().ToString(), "name", "Kasa"));
            fs.Send(Json.Obj("t", "support_new", "firm", "482193", "user", "Ayşe", "note", "Yazıcı"));
            Func<RelayClient.SupportItem> item = () => b.SupportItems().Find(x => x.User == "Ayşe");
            Assert.True(H.Wait(() => item() != null && item().Online && item().State == "waiting"));
            a.SupportTake(item().Rid);
            Assert.True(H.Wait(() => item().State == "taken" && item().By == "Teknisyen A"));
            customer.Close();
            Assert.True(H.Wait(() => !item().Online));
            a.SupportClose(item().Rid);
            Assert.True(H.Wait(() => item() == null));
            // The expected events are new on open, upd on take, upd on disconnect and del on
            // close, filtered to this customer's item.
            Assert.Equal(new[] { "new", "upd", "upd", "del" }, kinds.ToArray());
        }

        [Fact]
        public void UpdateAnnouncedFetchedAndReported()
        {
            string file = Path.Combine(Path.GetTempPath(), "kurulum-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllText(file, "yeni sürüm");
            // A separate server announces version 9.9.9 and serves the temporary file as the
            // installer.
            var srv = new RelayServer(H.FreePort(), "9.9.9", file);
            srv.Start();
            var seen = new List<string>();
            // Status is a static event, so it also collects messages caused by other clients in
            // the same process.
            Updater.Status += s => seen.Add(s);
            RelayClient r = H.Client(H.Cfg(srv.Port), false);
            Assert.True(H.Wait(() => seen.Count >= 2));
            Assert.Equal("9.9.9", r.UpdateVersion);
            Assert.Contains("indiriliyor", seen[0]);
            // The download is saved under the temp folder as CalroZo-9.9.9.bin, and its content
            // must match the served file byte for byte.
            Assert.Equal("yeni sürüm", File.ReadAllText(Path.Combine(Path.GetTempPath(), "CalroZo-9.9.9.bin")));
        }

        [Fact]
        public void DroppedConnectionIsRejoined()
        {
            // RetryMs is static; lowering it to 200 keeps the reconnect wait short.
            RelayClient.RetryMs = 200;
            RelayClient r = H.Client(H.Cfg(), true);
            bool dropped = false, back = false;
            r.StateChanged += () =>
            {
                // Going offline while still licensed marks the drop, and only a later return to
                // online counts as rejoining.
                if (!r.Online && r.Licensed) dropped = true;
                else if (dropped && r.Online) back = true;
            };
            H.Relay.DropAll();
            Assert.True(H.Wait(() => back));
        }
    }
}
