/*
 * Serves the admin API paths under /api/admin: backup import and export, generic editing of a
 * fixed set of tables, settings, printers and receipt templates, the server-side caller-ID reader,
 * and live pulling from another POS. Handle checks the manage permission once, then matches the
 * path, and some paths act differently on POST. Table edits go through Tablo and Anahtar, which
 * whitelist the table name and give its key columns, because both names are concatenated into SQL.
 * Every write ends in AyarSonrasi, which tells open clients about the change and restarts the
 * caller-ID reader when a cid_* setting changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    // Yönetim: App.cs'in kendisi karşılamadığı /api/admin/* yolları. İçe / dışa aktarma, ayar tabloları,
    // ayarlar, yazıcılar ve fiş şablonları, sunucudaki Caller ID, SambaPOS'tan canlı çekme.
    public static class Yonetim
    {
        // Düzenlenebilen tablolar: dışa aktarmanın tabloları ve yazıcılar. Anahtarı "id" olmayanlar ayrıca.
        static readonly string[] Tablolar = Aktarma.Own.Concat(new[] { "printers", "print_routes" }).ToArray();
        /// <summary>
        /// Key columns of the tables whose key is not a single "id". They decide the ORDER BY in
        /// Liste, the WHERE in Kaydet and Sil, and which fields a save or delete must carry.
        /// </summary>
        static readonly Dictionary<string, string[]> Anahtarlar = new Dictionary<string, string[]> {
            { "settings", new[] { "k" } }, { "portion_prices", new[] { "portion_id", "price_tag" } }, { "screen_entities", new[] { "screen_id", "entity_id" } },
            { "entity_states", new[] { "entity_id", "state_name" } }, { "samba_cfg", new[] { "tbl", "id" } } };

        /// <summary>
        /// Matches the request path against each branch in order, and the first match writes its
        /// response and returns. A path that matches nothing, or a POST-only path called with
        /// another method, falls through to the 404 at the end.
        /// </summary>
        public static void Handle(Session s, Req req, Res res)
        {
            // Checked before any path is matched, so every admin path goes through it, unknown
            // ones too.
            s.Need("manage", "yönetim");
            var T = s.T; var p = req.Path; var post = req.Method == "POST";
            // ----- içe / dışa aktarma -----
            if (p == "/api/admin/import" && post) { res.Json(200, Aktarma.Import(s, req.JsonBody(160 << 20))); return; }
            if (p == "/api/admin/export")
            {
                res.Json(200, Aktarma.Export(s));
                // The download name is the tenant code plus local time as yyyyMMdd-HHmm, formatted
                // with the invariant culture so the digits stay ASCII.
                res.SetHeader("Content-Disposition", "attachment; filename=\"mimeropos-" + T.Code + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".json\"");
                return;
            }
            // ----- ayar tabloları -----
            if (p == "/api/admin/tablolar") { res.Json(200, J.Obj("tablolar", Tablolar.Select(t => (object)J.Obj("ad", t, "anahtar", Anahtar(t).ToList<object>())).ToList())); return; }
            if (p == "/api/admin/tablo") { res.Json(200, Liste(T, Tablo(req.Q("ad")))); return; }
            if (p == "/api/admin/tablo/kaydet" && post) { res.Json(200, Kaydet(s, req.JsonBody(2000000))); return; }
            if (p == "/api/admin/tablo/sil" && post) { res.Json(200, Sil(s, req.JsonBody(1000000))); return; }
            if (p == "/api/admin/ayarlar")
            {
                if (post)
                {
                    // Every key is checked before any is written, so one bad name rejects the
                    // whole batch with nothing saved. Names are 1–80 characters from letters,
                    // digits, underscore, dot and dash.
                    var yeni = J.DD(J.Get(req.JsonBody(2000000), "ayarlar"));
                    foreach (var kv in yeni) if (!Regex.IsMatch(kv.Key, @"^[A-Za-z0-9_.\-]{1,80}$")) throw new PosError(400, "Geçersiz ayar adı: " + kv.Key);
                    foreach (var kv in yeni) T.SetSetting(kv.Key, Metin(kv.Value));
                    // A "name" setting also renames the tenant, beyond being stored as a setting.
                    if (yeni.ContainsKey("name")) Tenants.Rename(T.Code, Metin(yeni["name"]));
                    AyarSonrasi(T, "settings", yeni.Keys.ToArray());
                }
                // After a save or on a GET, the whole settings table is returned, so the client
                // sees the stored values.
                var a = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var r in T.All("SELECT k,v FROM settings ORDER BY k")) a[J.S(r, "k")] = J.S(r, "v");
                res.Json(200, J.Obj("ayarlar", a)); return;
            }
            // ----- yazıcılar, yönlendirmeler, fiş şablonları -----
            if (p == "/api/admin/yazicilar")
            {
                // If listing the system printers fails, the error is logged and an empty list is
                // used, so the page still loads.
                List<string> sistem; try { sistem = Yazici.SystemPrinters(); } catch (Exception e) { Log.Write("[yonetim] yazıcı listesi: " + e.Message); sistem = new List<string>(); }
                // The receipt and kitchenPrices flags are true only when the stored setting is
                // exactly "1".
                res.Json(200, J.Obj("printers", T.All("SELECT * FROM printers ORDER BY sort,id").Cast<object>().ToList(), "routes", T.All("SELECT * FROM print_routes ORDER BY printer_id,id").Cast<object>().ToList(),
                    "stations", Istasyon.Agents(T), "system", sistem.Cast<object>().ToList(), "billPrinter", Yazici.BillPrinterId(T),
                    "receipt", T.Setting("print_receipt", "") == "1", "kitchenPrices", T.Setting("print_kitchen_prices", "") == "1", "barcode", T.Setting("print_barcode", ""))); return;
            }
            if (p == "/api/admin/yazici/test" && post) { Yazici.Test(T, (long)J.Num(req.JsonBody(1000000), "id"), s.UserName); res.Json(200, J.Obj("ok", true)); return; }
            if (p == "/api/admin/sablonlar")
            {
                if (post)
                {
                    var b = req.JsonBody(2000000);
                    if (J.Has(b, "sablonlar"))
                    {
                        // A template without an id gets one; Yazici.Sablonlar drops entries without it.
                        var liste = J.LL(J.Get(b, "sablonlar")).Select(J.DD).ToList();
                        foreach (var x in liste) if (J.S(x, "id").Length == 0) x["id"] = Crypto.RandomHex(4);
                        T.SetSetting("fis_sablonlari", J.Str(liste));
                    }
                    // Only known template types are kept, each stored as "sablon_<type>". Other
                    // keys in "secili" are skipped without an error.
                    foreach (var kv in J.DD(J.Get(b, "secili"))) if (Yazici.SablonTurleri.Contains(kv.Key)) T.SetSetting("sablon_" + kv.Key, J.S(kv.Value));
                    if (J.Has(b, "yazici")) T.SetSetting("sablon_yazici", J.Str(J.DD(J.Get(b, "yazici"))));
                    AyarSonrasi(T, "settings");
                }
                var secili = new Dictionary<string, object>(); var ornek = new Dictionary<string, object>();
                foreach (var t in Yazici.SablonTurleri) { secili[t] = T.Setting("sablon_" + t, ""); ornek[t] = Yazici.OrnekSablon(t); }
                // An unreadable stored sablon_yazici value gives an empty object instead of
                // failing the request.
                object yaz; try { yaz = J.DD(J.Parse(T.Setting("sablon_yazici", "{}"))); } catch { yaz = new Dictionary<string, object>(); }
                res.Json(200, J.Obj("sablonlar", Yazici.Sablonlar(T).Cast<object>().ToList(), "turler", Yazici.SablonTurleri.Cast<object>().ToList(),
                    "alanlar", Yazici.Alanlar.Select(a => (object)J.Obj("ad", a[0], "aciklama", a[1], "bolum", a[2])).ToList(), "secili", secili, "yazici", yaz, "ornek", ornek)); return;
            }
            if (p == "/api/admin/sablon/onizle" && post)
            {
                var b = req.JsonBody(1000000);
                // A width that is missing or not a number becomes 42 columns, and a missing
                // ticketId becomes 0.
                res.Json(200, Yazici.SablonOnizle(T, J.S(b, "metin"), J.S(b, "tur"), (int)J.NumOr(J.Get(b, "genislik"), 42), (long)J.NumOr(J.Get(b, "ticketId"), 0), s.UserName)); return;
            }
            // ----- sunucudaki Caller ID (seri port / köprü) -----
            if (p == "/api/admin/callerid")
            {
                if (post)
                {
                    var b = req.JsonBody(1000000);
                    // Each field is written only if the body has it. Text is trimmed and cut to
                    // 40, 60 or 100 characters, and a baud that is not a number becomes 9600.
                    if (J.Has(b, "com")) T.SetSetting("cid_com", J.Clip(J.S(b, "com").Trim(), 40));
                    if (J.Has(b, "baud")) T.SetSetting("cid_baud", ((long)J.NumOr(J.Get(b, "baud"), 9600)).ToString(CultureInfo.InvariantCulture));
                    if (J.Has(b, "mode")) T.SetSetting("cid_mode", J.Clip(J.S(b, "mode").Trim(), 40));
                    if (J.Has(b, "device")) T.SetSetting("callerid_device", J.Clip(J.S(b, "device").Trim(), 60));
                    if (J.Has(b, "key")) T.SetSetting("callerid_key", J.Clip(J.S(b, "key").Trim(), 100));
                    // A new key for the caller-ID program is made here on request, never left guessable.
                    if (J.IsTrue(b, "yeniAnahtar")) T.SetSetting("callerid_key", Crypto.RandomHex(16));
                    // "cid_com" is always passed, so any save here restarts the reader, even one
                    // that only changed the key.
                    AyarSonrasi(T, "settings", "cid_com");
                }
                var st = SabitHat.State(T);
                st["key"] = T.Setting("callerid_key", ""); st["device"] = App.CidDeviceName(T);
                res.Json(200, st); return;
            }
            if (p == "/api/admin/callerid/portlar") { res.Json(200, J.Obj("ports", SabitHat.Ports().Cast<object>().ToList(), "names", SabitHat.PortNames())); return; }
            if (p == "/api/admin/callerid/tara" && post)
            {
                var b = req.JsonBody(1000000);
                // Defaults are 9600 baud for 10 seconds; "modem" is passed through as a flag.
                res.Json(200, SabitHat.Tara(T, (int)J.NumOr(J.Get(b, "baud"), 9600), (int)J.NumOr(J.Get(b, "saniye"), 10), J.IsTrue(b, "modem"))); return;
            }
            // ----- SambaPOS'tan canlı çekme -----
            if (p == "/api/admin/samba-cek") { if (post) SambaCek.Ayar(T, req.JsonBody(1000000)); res.Json(200, SambaCek.Durum(T)); return; }
            if (p == "/api/admin/samba-cek/cek" && post) { res.Json(200, SambaCek.Cek(s, true)); return; }
            throw new PosError(404, "Bulunamadı");
        }

        /// <summary>
        /// A null name is treated as "" and fails the whitelist, so only listed tables ever reach
        /// the SQL text.
        /// </summary>
        static string Tablo(string ad) { if (!Tablolar.Contains(ad ?? "")) throw new PosError(400, "Düzenlenemeyen tablo: " + ad); return ad; }
        /// <summary>
        /// Tables missing from Anahtarlar use the single key "id".
        /// </summary>
        static string[] Anahtar(string ad) { string[] k; return Anahtarlar.TryGetValue(ad, out k) ? k : new[] { "id" }; }
        // JSON değeri sütun değerine: nesne ve listeler JSON metni, mantıksal değerler 1/0.
        static object Deger(object v) { return v is bool ? ((bool)v ? 1 : 0) : J.D(v) != null || J.IsArray(v) ? J.Str(v) : v; }
        /// <summary>
        /// Like Deger, but scalars become strings through J.S, since settings are stored as text.
        /// </summary>
        static string Metin(object v) { return J.D(v) != null || J.IsArray(v) ? J.Str(v) : J.S(v); }

        static Dictionary<string, object> Liste(TenantDb T, string ad)
        {
            // The table name has already passed Tablo at the caller, and the key columns come from
            // Anahtar, so both can be concatenated.
            var rows = T.All("SELECT * FROM " + ad + " ORDER BY " + string.Join(",", Anahtar(ad)));
            // PINs are not shown; pinVar tells whether one is set (an empty pin on save keeps it).
            if (ad == "users") foreach (var r in rows) { r["pinVar"] = J.S(r, "pin").Length > 0; r["pin"] = ""; }
            return J.Obj("ad", ad, "anahtar", Anahtar(ad).ToList<object>(), "rows", rows.Cast<object>().ToList());
        }

        /// <summary>
        /// Upserts one row. The row is looked up by its key columns; if found, the non-key columns
        /// are updated, and if not, it is inserted. Returns the row, with the new id for id tables.
        /// </summary>
        static Dictionary<string, object> Kaydet(Session s, Dictionary<string, object> b)
        {
            var T = s.T; var ad = Tablo(J.S(b, "ad")); var keys = Anahtar(ad);
            // Column names follow the restore's rule (ImportOwn): only lower-case letters and underscores.
            var row = J.DD(J.Get(b, "row")).Where(kv => Regex.IsMatch(kv.Key, "^[a-z_]+$")).ToDictionary(kv => kv.Key, kv => Deger(kv.Value));
            if (ad == "users" && row.ContainsKey("pin"))
            {
                var pin = J.S(row["pin"]).Trim();
                // An empty PIN removes the field, so the stored PIN is kept, matching Liste, which
                // blanks PINs.
                if (pin.Length == 0) row.Remove("pin");
                else
                {
                    if (pin.Length < 4 || pin.Length > 12 || !pin.All(char.IsDigit)) throw new PosError(400, "PIN 4-12 rakam olmalı.");
                    // The uniqueness check leaves out the user's own row. A new user has id 0
                    // here, so any existing match is a clash.
                    if (T.Get("SELECT id FROM users WHERE pin=? AND id<>?", pin, (long)J.NumOr(J.Get(row, "id"), 0)) != null) throw new PosError(400, "Bu PIN başka bir kullanıcıda var.");
                    row["pin"] = pin;
                }
            }
            // A printer may leave its station empty, but a named station must exist.
            if (ad == "printers" && J.S(row, "station").Length > 0 && !Istasyon.Exists(T, J.S(row, "station"))) throw new PosError(400, "Sipariş istasyonu bulunamadı.");
            // An "id" table without a positive id gets a new row; otherwise the key finds the row to update.
            bool idTablo = keys.Length == 1 && keys[0] == "id";
            // Here id 0, a negative id or no id means insert: the id is removed so the database
            // assigns one. Tables with other keys must send every key.
            if (idTablo && J.NumOr(J.Get(row, "id"), 0) <= 0) row.Remove("id");
            else if (keys.Any(k => !row.ContainsKey(k))) throw new PosError(400, "Anahtar eksik: " + string.Join(", ", keys));
            var nerede = " WHERE " + string.Join(" AND ", keys.Select(k => k + "=?"));
            try
            {
                // With the id removed, keys[0] is missing, so bulundu is false and the row is
                // inserted.
                bool bulundu = row.ContainsKey(keys[0]) && T.Get("SELECT " + keys[0] + " FROM " + ad + nerede, keys.Select(k => row[k]).ToArray()) != null;
                var set = row.Keys.Where(k => !keys.Contains(k)).ToList();
                // If only key columns were sent for an existing row, nothing is updated, but the
                // call still succeeds and is audited.
                if (bulundu) { if (set.Count > 0) T.Run("UPDATE " + ad + " SET " + string.Join(",", set.Select(c => c + "=?")) + nerede, set.Select(c => row[c]).Concat(keys.Select(k => row[k])).ToArray()); }
                else
                {
                    // Only the insert path rejects an empty row, because an update with no columns
                    // is skipped instead.
                    if (row.Count == 0) throw new PosError(400, "Boş satır.");
                    long id = T.Insert("INSERT INTO " + ad + "(" + string.Join(",", row.Keys) + ") VALUES(" + string.Join(",", row.Keys.Select(c => "?")) + ")", row.Values.ToArray());
                    if (idTablo) row["id"] = id;
                }
            }
            catch (Exception e) when (!(e is PosError)) { throw new PosError(400, "Kaydedilemedi: " + e.Message); }
            Adisyon.Audit(T, s, "Yönetim: " + ad, "kaydedildi " + string.Join(",", keys.Where(row.ContainsKey).Select(k => J.S(row[k]))));
            // Only the settings table has a "k" column, so only a settings row can name a cid_*
            // key and restart the reader.
            AyarSonrasi(T, ad, J.S(row, "k"));
            return J.Obj("ok", true, "row", row);
        }

        static Dictionary<string, object> Sil(Session s, Dictionary<string, object> b)
        {
            // Deletes one row by its full key and returns how many rows matched. It fails with 404
            // when none did.
            var T = s.T; var ad = Tablo(J.S(b, "ad")); var keys = Anahtar(ad); var row = J.DD(J.Get(b, "row"));
            if (keys.Any(k => !row.ContainsKey(k))) throw new PosError(400, "Anahtar eksik: " + string.Join(", ", keys));
            // Keys get the same conversion as in Kaydet, so a value matches the form it was stored
            // in.
            var vals = keys.Select(k => Deger(row[k])).ToArray();
            // Removing the routes, counting and deleting run in one transaction. The count is
            // taken before the delete so the result reports how many rows it removed.
            int n = T.Tx(() =>
            {
                // A printer takes its routes with it.
                if (ad == "printers") T.Run("DELETE FROM print_routes WHERE printer_id=?", vals[0]);
                var on = T.Get("SELECT COUNT(*) AS n FROM " + ad + " WHERE " + string.Join(" AND ", keys.Select(k => k + "=?")), vals);
                T.Run("DELETE FROM " + ad + " WHERE " + string.Join(" AND ", keys.Select(k => k + "=?")), vals);
                return (int)J.Num(on, "n");
            });
            // The error is thrown after the transaction, so an unknown key has changed nothing but
            // the already-empty route delete.
            if (n == 0) throw new PosError(404, "Satır bulunamadı.");
            Adisyon.Audit(T, s, "Yönetim: " + ad, "silindi " + string.Join(",", vals.Select(v => J.S(v))));
            AyarSonrasi(T, ad, J.S(row, "k"));
            return J.Obj("ok", true, "silinen", n);
        }

        // Değişiklik açık istemcilere duyurulur; bir Caller ID ayarı (cid_*) değiştiyse okuyucu yeniden başlar.
        static void AyarSonrasi(TenantDb T, string tablo, params string[] ayarlar)
        {
            // Any changed key starting with "cid_" restarts the reader, so a new port or baud
            // takes effect at once.
            if (ayarlar.Any(k => k.StartsWith("cid_"))) SabitHat.Restart(T);
            Kural.Invalidate(T.Code);
            // The message carries only the table name, so clients learn what changed and must read
            // the new data themselves.
            Hub.Publish(T.Code, "config", J.Obj("table", tablo));
        }
    }
}
