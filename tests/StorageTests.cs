/*
 * Checks the settings store by reloading it from disk after each change, so every assertion sees
 * what was actually written. The tests cover saved devices, the recent list, the unattended key,
 * moving the identity to machine settings, and damaged files, plus the JSON and address helpers.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace CalroZo.Tests
{
    public class StorageTests
    {
        [Fact]
        public void SavedDevicesKeepProtectedPasswords()
        {
            var s = new Settings(H.Tmp());
            s.UpsertDevice("482 193 650", "Muhasebe", "gizli-şifre");
            // A five-digit address is too short to be stored, so only one device survives.
            s.UpsertDevice("12345", "Kısa", null);
            // The spaced and unspaced forms are the same device, so this updates its name, and the
            // null password keeps the stored one.
            s.UpsertDevice("482193650", "Muhasebe 2", null);
            s = Settings.Reload(s);
            Assert.Single(s.Devices());
            Assert.Equal("Muhasebe 2", s.FindDevice("482193650").Name);
            Assert.Equal("gizli-şifre", s.DevicePassword("482193650"));
            // The password is stored protected, so its text never appears in the file.
            Assert.DoesNotContain("gizli", File.ReadAllText(s.C.Path));
            // A null name keeps the stored name, while an empty password clears it.
            s.UpsertDevice("482193650", null, "");
            Assert.Null(s.DevicePassword("482193650"));
            Assert.Equal("Muhasebe 2", s.FindDevice("482193650").Name);
            s.RemoveDevice("482193650");
            Assert.Empty(Settings.Reload(s).Devices());
        }

        [Fact]
        public void RecentIsNewestFirstUniqueAndCapped()
        {
            var s = new Settings(H.Tmp());
            // This adds 100000100 to 100000113. Newest comes first and the list holds at most 12,
            // so 100000113 down to 100000102 are kept and 100000101 and 100000100 fall off.
            for (int i = 0; i < 14; i++) s.AddRecent("100000" + (100 + i));
            // Re-adding 105 in spaced form moves it to the front without a duplicate: 105, then
            // 113 down to 106, then 104 to 102, twelve in all.
            s.AddRecent("100 000 105");
            List<string> r = Settings.Reload(s).Recent();
            Assert.Equal(12, r.Count);
            Assert.Equal("100000105", r[0]);
            Assert.Equal("100000113", r[1]);
            Assert.Single(r.FindAll(x => x == "100000105"));
            Assert.DoesNotContain("100000101", r);
        }

        [Fact]
        public void UnattendedStoresOnlyDerivedKey()
        {
            var s = new Settings(H.Tmp());
            s.SetUnattended("Parola-123");
            s = Settings.Reload(s);
            Assert.True(s.UnattendedEnabled);
            Assert.Equal(20000, s.UnattendedIter);
            // Only a hex salt, an iteration count of 20000 and the derived key are stored, and
            // deriving again from the password must give the same key.
            Assert.Equal(Crypto.Hex(Secret.Derive("Parola-123", Crypto.Unhex(s.UnattendedSalt), 20000)), s.UnattendedKey);
            Assert.DoesNotContain("Parola", File.ReadAllText(s.C.Path));
            // Passing null turns unattended access off and removes the salt.
            s.SetUnattended(null);
            s = Settings.Reload(s);
            Assert.False(s.UnattendedEnabled);
            Assert.Null(s.UnattendedSalt);
        }

        [Fact]
        public void IdentityMovesToMachineOnce()
        {
            Settings user = new Settings(H.Tmp()), machine = new Settings(H.Tmp());
            string key = user.DeviceKey;
            Assert.Equal(64, key.Length);
            // The 64-character device key survives a reload, so it is persisted on first use.
            Assert.Equal(key, Settings.Reload(user).DeviceKey);
            user.DeviceName = "Ofis";
            user.SetUnattended("pw");
            Assert.True(Settings.MigrateToMachine(user, machine));
            // Migration only runs once; a second call returns false.
            Assert.False(Settings.MigrateToMachine(user, machine));
            user.Host = Settings.Reload(machine);
            Assert.Equal(key, user.DeviceKey);
            Assert.Equal("Ofis", user.DeviceName);
            Assert.True(user.UnattendedEnabled);
            user.AllowControlDefault = false;
            Assert.False(Settings.Reload(machine).AllowControlDefault);
        }

        [Fact]
        public void BrokenFilesAndJsonEdges()
        {
            string p = H.Tmp();
            // A truncated file must load as empty settings instead of throwing.
            File.WriteAllText(p, "{\"devices\": [");
            var s = new Settings(p);
            Assert.Empty(s.Devices());
            var d = (Dictionary<string, object>)Json.Parse(Json.Write(Json.Obj("a", "tırnak \" \\ \n", "n", -12L, "f", 1.5, "l", new List<string> { "x" }, "z", null)));
            Assert.Equal("tırnak \" \\ \n", d["a"]);
            Assert.Equal(-12L, Json.Lng(d, "n", 0));
            Assert.Equal(1.5, (double)d["f"]);
            Assert.Equal("x", ((List<object>)d["l"])[0]);
            Assert.Null(d["z"]);
            // Trailing text after a complete value is rejected with a FormatException.
            Assert.Throws<System.FormatException>(() => Json.Parse("{\"a\":1} x"));
            // The dash is dropped and the nine digits are grouped three by three.
            Assert.Equal("482 193 650", Ids.FormatId("4821-93650"));
        }
    }
}
