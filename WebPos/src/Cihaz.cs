/*
 * Keeps a per-tenant `devices` table of tablets and other clients, and serves the device and
 * server-setup screens. A tablet's heartbeat creates its row on first contact, refreshes its
 * last-seen details and gets back its configuration. The settings list adds an online flag,
 * kitchen stations and server addresses. Managers can rename, reassign or delete devices, and a
 * save also publishes a change notice. The same screen checks for an inbound Windows firewall rule
 * and, only from the server machine itself, adds it through `netsh`; the check and the add share
 * the rule name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// Cihaz kayıtları: cihaz kimliği, ad, açılış ekranı, mutfak istasyonu, son görülme IP/kullanıcı.
    /// </summary>
    public static class Cihaz
    {
        /// <summary>
        /// Beat tests ids against this only after trimming and lowercasing, so uppercase input
        /// still passes; 8 to 40 lowercase letters, digits or hyphens. Save and Forget do not apply
        /// the pattern.
        /// </summary>
        static readonly Regex IdOk = new Regex("^[a-z0-9-]{8,40}$");
        /// <summary>
        /// `IF NOT EXISTS` makes the statement harmless to repeat, so EnsureSchema can run on every
        /// start.
        /// </summary>
        public const string Ddl = @"
CREATE TABLE IF NOT EXISTS devices(id TEXT PRIMARY KEY, name TEXT DEFAULT '', start_view TEXT DEFAULT '', station_id INTEGER DEFAULT 0,
  created_at TEXT, last_seen TEXT, last_ip TEXT DEFAULT '', last_user TEXT DEFAULT '', last_view TEXT DEFAULT '', agent TEXT DEFAULT '');";
        /// <summary>
        /// Save rejects any start view not in this list; the empty entry lets a device have no
        /// start view stored.
        /// </summary>
        static readonly string[] Views = new[] { "", "ana", "masalar", "paket", "mutfak" };
        /// <summary>
        /// List marks a device online when its last_seen is no older than this. Seen at 12:00:00,
        /// it is still online at 12:01:30 and offline a second later.
        /// </summary>
        const int OnlineSeconds = 90;
        public const string FirewallRule = "MimeroPOS Gelismis Web";

        /// <summary>
        /// L and S turn NULL and DBNull into 0 or "" with invariant culture, so rows holding only
        /// defaulted or missing columns still read cleanly.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        public static void EnsureSchema(TenantDb t) { t.Db.Exec(Ddl); }

        static Dictionary<string, object> Cfg(Dictionary<string, object> r)
        {
            // Holds the subset of fields a device needs to configure itself. Beat and Save return
            // it, and List extends it with status fields.
            return J.Obj("id", S(r["id"]), "name", S(r["name"]), "startView", S(r["start_view"]), "stationId", L(r["station_id"]));
        }

        // ---- tablet açılışı ----
        public static Dictionary<string, object> Beat(Session s, Req req, Dictionary<string, object> b)
        {
            var t = s.T;
            string id = J.S(b, "id").Trim().ToLowerInvariant();
            if (!IdOk.IsMatch(id)) throw new PosError(400, "Geçersiz cihaz kimliği.");
            string now = Schema.Now();
            // The forwarded header wins over the socket address, and the value is empty when
            // neither is present.
            string ip = req.Header("X-Forwarded-For") ?? req.RemoteIp ?? "";
            var row = t.Get("SELECT * FROM devices WHERE id=?", id);
            if (row == null)
            {
                // A missing count row is treated as zero. With 3 existing rows the new device is
                // labelled "Cihaz 4"; the count drops after deletions, so labels can repeat.
                var cnt = t.Get("SELECT COUNT(*) AS n FROM devices") ?? new Dictionary<string, object> { { "n", 0 } };
                long n = L(cnt["n"]) + 1;
                string label = Sistem.IsLocal(req) ? "Sunucu bilgisayarı" : "Cihaz " + n;
                // Only id, name and created_at are written here, so the other columns take their
                // table defaults.
                t.Upsert("devices", new[] { "id" }, new[] { "id", "name", "created_at" }, id, label, now);
            }
            // This runs for new and existing rows alike, so a device's first beat already records
            // its last-seen fields.
            t.Run("UPDATE devices SET last_seen=?, last_ip=?, last_user=?, last_view=?, agent=? WHERE id=?",
                now, J.Clip(ip, 60), s.UserName, J.Clip(J.S(b, "view"), 30), J.Clip(J.S(b, "agent"), 160), id);
            // The row is re-read so the reply carries the name, start view and station currently
            // set through Save.
            return Cfg(t.Get("SELECT * FROM devices WHERE id=?", id));
        }

        // ---- ayarlar / kurulum ----
        public static Dictionary<string, object> List(Session s, Req req, int port, bool lanOk)
        {
            var t = s.T;
            var now = DateTime.Now;
            var cut = now.AddSeconds(-OnlineSeconds);
            var devices = t.All("SELECT * FROM devices ORDER BY last_seen DESC").Select(r =>
            {
                // An empty or unparsable last_seen counts as offline rather than raising an error.
                DateTime seen; bool online = DateTime.TryParse(S(r["last_seen"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out seen) && seen >= cut;
                var o = Cfg(r);
                o["online"] = online; o["lastSeen"] = S(r["last_seen"]); o["ip"] = S(r["last_ip"]); o["user"] = S(r["last_user"]);
                o["view"] = S(r["last_view"]); o["agent"] = S(r["agent"]); o["created"] = S(r["created_at"]);
                return (object)o;
            }).ToList();
            // The firewall check runs only for local requests; remote callers get null for it.
            bool local = Sistem.IsLocal(req);
            return J.Obj("devices", devices,
                "agents", Istasyon.Agents(t),
                "stations", Mutfak.Stations(t).Select(p => (object)J.Obj("id", L(p["id"]), "name", S(p["name"]))).ToList(),
                "server", J.Obj("host", Environment.MachineName, "port", port, "urls", Sistem.LanUrls(port).Cast<object>().ToList(),
                    "lanOk", lanOk, "firewall", local ? FirewallOpen() : null, "local", local),
                "canManage", s.Can("manage"));
        }

        public static Dictionary<string, object> Save(Session s, Dictionary<string, object> b)
        {
            // The permission check comes before any lookup, so unauthorised callers cannot tell
            // which ids exist.
            s.Need("manage", "cihaz ayarları");
            var t = s.T;
            string id = J.S(b, "id").Trim().ToLowerInvariant();
            if (t.Get("SELECT id FROM devices WHERE id=?", id) == null) throw new PosError(404, "Cihaz bulunamadı.");
            string name = J.Clip(J.S(b, "name").Trim(), 40);
            string view = J.S(b, "startView");
            // The name is trimmed before this test, so a whitespace-only name is rejected.
            if (name.Length == 0) throw new PosError(400, "Cihaz adı gerekli.");
            if (!Views.Contains(view)) throw new PosError(400, "Geçersiz açılış ekranı.");
            // A station id of zero or below stores no station; any positive id must match an
            // existing kitchen station.
            long stationId = (long)J.Num(b, "stationId");
            if (stationId > 0 && !Mutfak.Stations(t).Any(p => L(p["id"]) == stationId)) throw new PosError(400, "Mutfak istasyonu bulunamadı.");
            t.Run("UPDATE devices SET name=?, start_view=?, station_id=? WHERE id=?", name, view, stationId, id);
            Hub.Publish(t.Code, "cihaz", J.Obj("id", id));
            return Cfg(t.Get("SELECT * FROM devices WHERE id=?", id));
        }

        public static Dictionary<string, object> Forget(Session s, Dictionary<string, object> b)
        {
            s.Need("manage", "cihaz silme");
            // No existence check is made, so an unknown id still returns ok.
            s.T.Run("DELETE FROM devices WHERE id=?", J.S(b, "id").Trim().ToLowerInvariant());
            return J.Obj("ok", true);
        }

        // ---- güvenlik duvarı (netsh) ----
        static bool? FirewallOpen()
        {
            try
            {
                // Returns true only when `netsh` exits with 0 and its output contains the rule
                // name. A failure to run `netsh` yields null, which List passes on as unknown.
                var r = Netsh("advfirewall firewall show rule name=\"" + FirewallRule + "\"");
                return r.Item1 == 0 && r.Item2.Contains(FirewallRule);
            }
            catch { return null; }
        }

        public static Dictionary<string, object> OpenFirewall(Session s, Req req, int port)
        {
            s.Need("manage", "güvenlik duvarı");
            if (!Sistem.IsLocal(req)) throw new PosError(403, "Güvenlik duvarı yalnızca sunucu bilgisayarının kendisinden açılabilir.");
            // An existing rule short-circuits with `already`, so repeated clicks do not add
            // duplicate rules.
            if (FirewallOpen() == true) return J.Obj("ok", true, "already", true);
            // The rule allows only inbound TCP on the given port, and only for the private and
            // domain profiles.
            var r = Netsh("advfirewall firewall add rule name=\"" + FirewallRule + "\" dir=in action=allow protocol=TCP localport=" + port + " profile=private,domain");
            if (r.Item1 != 0) throw new PosError(500, "Güvenlik duvarı kuralı eklenemedi (program yönetici yetkisiyle / Windows hizmeti olarak çalışmalı): " + J.Clip(r.Item2.Trim(), 200));
            Log.Write("[cihaz] guvenlik duvari acildi: TCP " + port + " (ozel/etki alani aglari)");
            return J.Obj("ok", true);
        }

        static Tuple<int, string> Netsh(string args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Standard output is read to its end first, then standard error, and both are
                // returned as one string.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                // The process waits up to 8 seconds after its streams close, before ExitCode is
                // read.
                p.WaitForExit(8000);
                return Tuple.Create(p.ExitCode, output);
            }
        }
    }
}
