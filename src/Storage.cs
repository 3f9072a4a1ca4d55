/*
 * Keeps per-user and per-machine settings in JSON-backed Config files and exposes them as typed
 * properties that write back on every set. Each Settings wraps its own Config in C. When Host is
 * assigned, identity, device name, unattended-access, firm and permission values are read from and
 * written to the host's Config instead. Activation, autostart, saved devices and recent
 * connections always stay in the instance's own file. Saved device passwords are encrypted with
 * DPAPI for the current Windows user before being stored. TimeText turns epoch milliseconds into
 * short relative labels used by the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalroZo
{
    public class Settings
    {
        public readonly Config C;

        /// <summary>
        /// When non-null, redirects every property that goes through H to this other instance's
        /// Config, so a user-level Settings can share identity values from a machine-level one.
        /// </summary>
        public Settings Host;

        public Settings(string path) { C = new Config(path); }
        /// <summary>
        /// Target Config for the shared values: the host's Config if a host is set, otherwise this
        /// instance's own.
        /// </summary>
        Config H { get { return Host != null ? Host.C : C; } }

        public static Settings User()
        { return new Settings(Path.Combine(Paths.UserDir, "ayarlar.json")); }

        public static Settings Machine()
        { return new Settings(Path.Combine(Paths.MachineDir, "makine.json")); }

        public string PendingActivation
        {
            get { return C.Get("activation", null); }
            set { C.Set("activation", value); C.Save(); }
        }

        public string DeviceKey { get { return H.DeviceKey(); } }    // hex64
        public string DeviceName
        {
            get { return H.Get("device_name", Environment.MachineName); }
            set { H.Set("device_name", value); H.Save(); }
        }

        /// <summary>
        /// Copies the identity from the user file into the machine file once. It returns false if
        /// the machine file is already marked migrated, if the user device_key is missing or is not
        /// 64 characters, or if any step throws (the exception is logged). It returns true only
        /// after the machine file has been saved.
        /// </summary>
        public static bool MigrateToMachine(Settings user, Settings machine)
        {
            try
            {
                if (Json.Bool(machine.C.D, "migrated", false)) return false;
                string id = user.C.Get("device_key", null);
                if (id == null || id.Length != 64) return false;
                // Overwrites any device_key already present in the machine file.
                machine.C.Set("device_key", id);
                // Only keys that exist in the user file with a non-null value are copied, so
                // absent keys keep whatever the machine file had.
                foreach (string k in new[] { "device_name", "ua_salt", "ua_key", "ua_iter", "allow_control", "ask_each" })
                {
                    object val;
                    if (user.C.D.TryGetValue(k, out val) && val != null) machine.C.Set(k, val);
                }
                // The flag is saved together with the copied values, so later calls stop at the
                // first check.
                machine.C.Set("migrated", true);
                machine.C.Save();
                Log.W("kimlik makine ayarına taşındı");
                return true;
            }
            catch (Exception e) { Log.E("", e); return false; }
        }

        /// <summary>
        /// Re-reads the same file into a fresh instance. The returned object has no Host, so shared
        /// properties read its own Config until a host is assigned again.
        /// </summary>
        public static Settings Reload(Settings s) { return new Settings(s.C.Path); }

        public string UnattendedSalt { get { return H.Get("ua_salt", null); } }
        public string UnattendedKey { get { return H.Get("ua_key", null); } }
        /// <summary>
        /// Falls back to 20000 iterations when no iteration count is stored.
        /// </summary>
        public long UnattendedIter { get { return Json.Lng(H.D, "ua_iter", 20000); } }
        public bool UnattendedEnabled { get { return !string.IsNullOrEmpty(UnattendedKey); } }

        /// <summary>
        /// An empty or null password turns unattended access off by deleting the salt, key and
        /// iteration entries. Otherwise the three values derived by Secret.FromPassword replace
        /// them. Either path saves the file.
        /// </summary>
        public void SetUnattended(string password)
        {
            Config c = H;
            if (string.IsNullOrEmpty(password)) { c.D.Remove("ua_salt"); c.D.Remove("ua_key"); c.D.Remove("ua_iter"); }
            else
            {
                Secret s = Secret.FromPassword(password);
                c.Set("ua_salt", Crypto.Hex(s.Salt));
                c.Set("ua_key", Crypto.Hex(s.Key));
                c.Set("ua_iter", (long)s.Iter);
            }
            c.Save();
        }

        public string Firm
        {
            get { return H.Get("firm", string.Empty); }
            set { H.Set("firm", value ?? string.Empty); H.Save(); }
        }

        public bool StartWithWindows
        {
            get { return Json.Bool(C.D, "start_boot", false); }
            set { C.Set("start_boot", value); C.Save(); }
        }

        public bool AllowControlDefault
        {
            get { return Json.Bool(H.D, "allow_control", true); }
            set { H.Set("allow_control", value); H.Save(); }
        }
        public bool AskEachTime
        {
            get { return Json.Bool(H.D, "ask_each", true); }
            set { H.Set("ask_each", value); H.Save(); }
        }

        public class SavedDevice
        {
            public string Id, Name, Pw;     // Pw = düz değil, DPAPI+entropi; boş = kaydedilmedi
            public bool HasPw { get { return !string.IsNullOrEmpty(Pw); } }
        }

        public List<SavedDevice> Devices()
        {
            var r = new List<SavedDevice>();
            object o;
            // Returns an empty list when "devices" is missing or is not a sequence.
            if (!C.D.TryGetValue("devices", out o) || !(o is System.Collections.IEnumerable)) return r;
            foreach (object it in (System.Collections.IEnumerable)o)
            {
                var d = it as Dictionary<string, object>;
                if (d == null) continue;
                string id = Ids.CleanId(Json.Str(d, "id", string.Empty));
                // Entries that are not objects, or whose cleaned id is not exactly 9 characters,
                // are skipped silently.
                if (id.Length != 9) continue;
                r.Add(new SavedDevice { Id = id, Name = Json.Str(d, "name", string.Empty), Pw = Json.Str(d, "pw", string.Empty) });
            }
            return r;
        }

        /// <summary>
        /// Rewrites the whole "devices" array from the list. Because callers build that list with
        /// Devices(), any malformed entries that Devices() skipped are dropped from the file on
        /// every write.
        /// </summary>
        void SaveDevices(List<SavedDevice> l)
        {
            var a = new List<Dictionary<string, object>>();
            foreach (SavedDevice d in l)
                a.Add(Json.Obj(new object[] { "id", d.Id, "name", d.Name ?? string.Empty, "pw", d.Pw ?? string.Empty }));
            C.Set("devices", a);
            C.Save();
        }

        public SavedDevice FindDevice(string id)
        {
            id = Ids.CleanId(id);
            foreach (SavedDevice d in Devices()) if (d.Id == id) return d;
            return null;
        }

        // Yoksa eklenir, varsa SADECE verilen alan güncellenir (null = dokunma, "" = sil)
        public void UpsertDevice(string id, string name, string password)
        {
            // The id must be 9 characters after cleaning. Anything else is ignored without saving.
            id = Ids.CleanId(id);
            if (id.Length != 9) return;
            List<SavedDevice> l = Devices();
            SavedDevice d = null;
            // The loop keeps scanning, so if the list holds several entries with the same id, the
            // last one is updated.
            foreach (SavedDevice x in l) if (x.Id == id) d = x;
            if (d == null) { d = new SavedDevice { Id = id, Name = string.Empty, Pw = string.Empty }; l.Add(d); }
            if (name != null) d.Name = name.Trim();
            // An empty string clears the stored password. Any other value is encrypted with
            // Protect before storage, so plaintext is never written.
            if (password != null) d.Pw = password.Length == 0 ? string.Empty : Protect(password);
            SaveDevices(l);
        }

        public void RemoveDevice(string id)
        {
            id = Ids.CleanId(id);
            List<SavedDevice> l = Devices();
            // Removes every entry with that id. The list is rewritten even when nothing matched.
            l.RemoveAll(x => x.Id == id);
            SaveDevices(l);
        }

        // Parola kaydedilmemişse null
        public string DevicePassword(string id)
        {
            // Returns null when the device is unknown, when it has no saved password, or when
            // decryption fails inside Unprotect.
            SavedDevice d = FindDevice(id);
            return d != null && d.HasPw ? Unprotect(d.Pw) : null;
        }

        /// <summary>
        /// Extra entropy mixed into DPAPI. Changing these bytes makes every previously saved
        /// password undecryptable, and DevicePassword then returns null for them.
        /// </summary>
        static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("CalroZo.Cihazlarim.v1");

        // DPAPI, geçerli kullanıcı kapsamında
        static string Protect(string plain)
        {
            // CurrentUser scope means only the same Windows account can decrypt the result. The
            // ciphertext is stored as Base64 text.
            byte[] e = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), DpapiEntropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(e);
        }

        static string Unprotect(string enc)
        {
            try
            {
                // Bad Base64 or a DPAPI failure (another user, other entropy) is logged, and null
                // is returned.
                byte[] p = ProtectedData.Unprotect(Convert.FromBase64String(enc), DpapiEntropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(p);
            }
            catch (Exception e) { Log.E("", e); return null; }
        }

        // ----- Son bağlanılanlar: isimsiz; en yeni başta, 12 ile sınırlı
        public List<string> Recent()
        {
            var r = new List<string>();
            object o;
            // A string is itself IEnumerable of characters, so it is excluded explicitly rather
            // than being split into single characters.
            if (C.D.TryGetValue("recent", out o) && o is System.Collections.IEnumerable && !(o is string))
                foreach (object x in (System.Collections.IEnumerable)o) if (x != null) r.Add(Convert.ToString(x));
            return r;
        }

        public void AddRecent(string id)
        {
            id = Ids.CleanId(id);
            // Empty ids after cleaning are ignored, but no length check like the device list's is
            // applied.
            if (id.Length == 0) return;
            List<string> r = Recent();
            // Removing an existing occurrence first moves a repeated id to the front instead of
            // duplicating it. For example, with [A, B, C], adding B gives [B, A, C].
            r.Remove(id);
            // With 12 ids stored, inserting a new one gives 13, and the loop below drops the
            // oldest from the end.
            r.Insert(0, id);
            while (r.Count > 12) r.RemoveAt(r.Count - 1);
            C.Set("recent", r);
            C.Save();
        }
    }

    // ================= Ortak parçalar (ekranlar arası) =================

    // "az önce / 5 dk önce": zaman epoch ms olarak gelir
    public static class TimeText
    {
        /// <summary>
        /// Returns an empty string for zero or negative input. The value is read as milliseconds
        /// after the Unix epoch in UTC.
        /// </summary>
        public static string Ago(long ms)
        {
            if (ms <= 0) return string.Empty;
            DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
            TimeSpan d = DateTime.UtcNow - t;
            // Timestamps in the future give a negative span and also land in this first branch.
            if (d.TotalSeconds < 60) return "az önce";
            // Minutes and hours are truncated, not rounded. For example, 150 seconds gives
            // TotalMinutes 2.5, shown as 2.
            if (d.TotalMinutes < 60) return (int)d.TotalMinutes + " dk önce";
            if (d.TotalHours < 24) return (int)d.TotalHours + " sa önce";
            // Anything 24 hours or older shows the absolute local day, month and time instead.
            return t.ToLocalTime().ToString("dd.MM HH:mm");
        }
    }
}
