/*
 * Fills a tenant database with starting data and keeps the built-in delivery and take-away records
 * in step on later runs. Minimal writes settings, roles, one admin user, entity types, ticket
 * types, departments, payment and calculation types and an open work period, and Demo runs Minimal
 * without tables before adding users, tag groups, a menu, floor screens and sample entities.
 * YerlesikBolumler and UpgradeV2 can be run again: they look rows up before inserting, and
 * YerlesikBolumler keeps the ids it owns and its one-time flags in yerlesik_* tenant settings, so
 * repeat calls reuse rows instead of duplicating them. PaketScreens is shared by all three paths
 * to add any missing delivery screens for a ticket type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    public static class Seed
    {
        /// <summary>
        /// Comma-separated permission list given whole to the admin role; the two other roles in
        /// Minimal get literal subsets, and calc types name one of these words in their perm
        /// column.
        /// </summary>
        public static string AllPerms = "pay,discount,gift,void,move,merge,unlock,reports,workperiod,manage,cancel_ticket";

        /// <summary>
        /// Defaults tables to true, so the sample floor of twelve tables is created.
        /// </summary>
        public static void Minimal(TenantDb t, string name) { Minimal(t, name, true); }
        /// <summary>
        /// Every write runs inside one t.Tx callback. The ids returned by Insert chain the later
        /// rows: ticket types store their entity types as a comma-joined id string, each department
        /// points at one ticket type, and the calc selector lists calc ids. A null name falls back
        /// to a fixed restaurant name.
        /// </summary>
        public static void Minimal(TenantDb t, string name, bool tables)
        {
            t.Tx(() =>
            {
                t.SetSetting("name", name ?? "Restoran");
                t.SetSetting("currency", "₺");
                t.SetSetting("receipt_footer", "Afiyet olsun, yine bekleriz!");

                // Only the admin role's id is kept, because the single user seeded here is
                // attached to it.
                long adminRole = t.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Yönetici',1,?)", AllPerms);
                t.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Garson',0,'gift,move')");
                t.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Kasiyer',0,'pay,discount,gift,move,merge')");
                t.Insert("INSERT INTO users(name,pin,role_id) VALUES('Yönetici','1234',?)", adminRole);

                long menu = t.Insert("INSERT INTO screen_menus(name) VALUES('Menü')");
                long etMasa = t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Masalar','Masa','[]',1)");
                // Fields are stored as a JSON array that J.Str builds from J.Obj key/value pairs;
                // customers get three fields and couriers one.
                long etMus = t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Müşteriler','Müşteri',?,2)", J.Str(new List<object>
                {
                    J.Obj("name","Telefon","type","phone"), J.Obj("name","Adres","type","text"), J.Obj("name","Not","type","text")
                }));
                long etPaketci = t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Paketçiler','Paketçi',?,3)", J.Str(new List<object>
                {
                    J.Obj("name","Telefon","type","phone")
                }));
                // entity_types is a comma-joined id list, for example table type 1 and customer
                // type 2 give "1,2"; later code splits it on commas to tell table ticket types
                // from customer-only ones.
                long ttA = t.Insert("INSERT INTO ticket_types(name,screen_menu_id,entity_types,sort) VALUES('Adisyon',?,?,1)", menu, etMasa + "," + etMus);
                long ttP = t.Insert("INSERT INTO ticket_types(name,screen_menu_id,entity_types,sort) VALUES('Paket Servis',?,?,2)", menu, etMus + "," + etPaketci);
                long ttG = t.Insert("INSERT INTO ticket_types(name,screen_menu_id,entity_types,sort) VALUES('Gel-Al',?,'',3)", menu);
                t.Insert("INSERT INTO departments(name,ticket_type_id,sort) VALUES('Restoran',?,1)", ttA);
                t.Insert("INSERT INTO departments(name,ticket_type_id,sort) VALUES('Paket Servis',?,2)", ttP);
                t.Insert("INSERT INTO departments(name,ticket_type_id,sort) VALUES('Gel-Al',?,3)", ttG);
                // The ids are freshly created, so no screens exist yet for this ticket type and
                // all four delivery screens are inserted.
                PaketScreens(t, ttP, etMus, etPaketci);

                // Salon düzeni örnek 12 masa
                if (tables)
                {
                    // Grid-mode screen with 8 columns that ties the table entity type to the first
                    // ticket type.
                    long salon = t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Salon',?,?,'grid',8,0)", etMasa, ttA);
                    // The loop index is both the table's number in its name and its sort, so
                    // tables appear in number order.
                    for (int i = 1; i <= 12; i++)
                    {
                        long eid = t.Insert("INSERT INTO entities(type_id,name,created_at) VALUES(?,?,?)", etMasa, "Masa " + i, Schema.Now());
                        t.Run("INSERT INTO screen_entities(screen_id,entity_id,sort) VALUES(?,?,?)", salon, eid, i);
                    }
                }

                // Only the cash type sets is_cash; the account-payment type below sets
                // account_entity instead.
                t.Insert("INSERT INTO payment_types(name,color,sort,is_cash) VALUES('Nakit','#16a34a',1,1)");
                t.Insert("INSERT INTO payment_types(name,color,sort) VALUES('Kredi Kartı','#2563eb',2)");
                t.Insert("INSERT INTO payment_types(name,color,sort) VALUES('Yemek Kartı','#9333ea',3)");

                // veresiye hesabı ve pasif yemek kartı / online sağlayıcıları
                t.Insert("INSERT INTO payment_types(name,color,sort,account_entity) VALUES('Hesaba (Veresiye)','#b45309',4,1)");
                // Sort starts at 10 so these providers come after the four active types, which use
                // sorts 1 to 4.
                int so = 10;
                foreach (var e in new[] { "Sodexo|#e11d48", "Multinet|#0891b2", "Ticket Restaurant|#dc2626", "Setcard|#16a34a",
                    "Metropol|#7c3aed", "Yemeksepeti Online|#ea004b", "Getir Online|#5d3ebc", "Trendyol Online|#f27a1a",
                    "Migros Online|#f97316", "IBAN / Havale|#0f766e" })
                {
                    // Each entry is "name|color"; the split gives name at 0 and color at 1, and
                    // every row is inserted with active=0 until something turns it on, as Demo
                    // does.
                    var p = e.Split('|');
                    t.Insert("INSERT INTO payment_types(name,color,sort,active) VALUES(?,?,?,0)", p[0], p[1], so++);
                }

                // iskonto ve servis hesaplamaları
                long cD1 = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort,perm) VALUES('% 10 İskonto',0,10,1,1,'discount')");
                // Method codes and signed amounts are stored exactly as given; the three rows with
                // decrease=1 also need the 'discount' permission, while the service row has
                // decrease 0 and no perm.
                long cD2 = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort,perm) VALUES('Tutar İskonto',2,0,1,2,'discount')");
                long cD3 = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort,perm) VALUES('Aşağı Yuvarla (5)',4,-5,1,9,'discount')");
                long cS = t.Insert("INSERT INTO calc_types(name,method,amount,decrease,sort) VALUES('% 10 Servis',0,10,0,5)");
                // The selector lists all four calc ids in insertion order, for example ids 5 to 8
                // give "5,6,7,8".
                t.Insert("INSERT INTO calc_selectors(name,header,calc_types,sort) VALUES(\'İskonto\',\'İskonto\',?,1)", string.Join(",", new long[] { cD1, cD2, cD3, cS }));

                // örnek etiket grupları
                t.Insert("INSERT INTO ticket_tag_groups(name,kind,tags,sort) VALUES(\'Kişi Sayısı\',\'number\',\'\',1)");

                // satışlar hemen çalışsın diye çalışma periyodu başlatılır
                t.Insert("INSERT INTO work_periods(start_at,start_by,start_desc) VALUES(?,?,'')", Schema.Now(), "Sistem");
                // The return value only satisfies the callback's type; nothing reads it here.
                return 0;
            });
        }

        // eksik paket servis ekranlarını ekler
        public static void PaketScreens(TenantDb t, long ttPaket, long etMus, long etPaketci)
        {
            // A screen counts as present when any row has this ticket type and mode, whatever its
            // name, so renamed screens are not recreated.
            Func<string, bool> ekranVar = mode => t.Get("SELECT id FROM entity_screens WHERE ticket_type_id=? AND mode=?", ttPaket, mode) != null;
            // Paket and courier-account screens use the courier type, while search and
            // incoming-call screens use the customer type; sorts 1, 90, 91 and 92 fix their order.
            if (!ekranVar("paket")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Paket Servis',?,?,'paket',0,1)", etPaketci, ttPaket);
            if (!ekranVar("search")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Müşteri Ara',?,?,'search',0,90)", etMus, ttPaket);
            if (!ekranVar("calls")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Gelen Aramalar',?,?,'calls',0,91)", etMus, ttPaket);
            if (!ekranVar("couriers")) t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES('Paketçi Hesabı',?,?,'couriers',0,92)", etPaketci, ttPaket);
        }

        // Yerleşik bölümler (Paket Servis / Gel-Al) kurulur ya da güncellenir.
        public static void YerlesikBolumler(TenantDb t)
        {
            // Without a customer entity type (id 0 or less) nothing is set up at all.
            long etMus = App.CustomerType(t);
            if (etMus <= 0) return;
            // An existing courier type is reused; otherwise one is inserted with the same name,
            // field and sort that Minimal uses.
            var kurye = Paket.CourierType(t);
            long etPaketci = kurye != null ? Convert.ToInt64(kurye["id"]) : t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Paketçiler','Paketçi',?,3)", J.Str(new List<object>
            {
                J.Obj("name","Telefon","type","phone")
            }));
            // True when samba_cfg holds any row; this flag stops name-based adoption in
            // YerlesikTip and enables the one-time screen cleanup below.
            bool aktarildi = t.Get("SELECT tbl FROM samba_cfg LIMIT 1") != null;

            // Menu choice: the first department by sort then id supplies its ticket type's menu,
            // else its own menu, else the lowest-id screen menu, else 0. Example: tm=0 and dm=4
            // give menu 4.
            var ilk = t.Get("SELECT IFNULL(d.screen_menu_id,0) AS dm, IFNULL(tt.screen_menu_id,0) AS tm FROM departments d LEFT JOIN ticket_types tt ON tt.id=d.ticket_type_id ORDER BY d.sort, d.id LIMIT 1");
            long menu = ilk != null && Convert.ToInt64(ilk["tm"]) > 0 ? Convert.ToInt64(ilk["tm"])
                : ilk != null && Convert.ToInt64(ilk["dm"]) > 0 ? Convert.ToInt64(ilk["dm"]) : 0;
            if (menu == 0)
            {
                var ilkMenu = t.Get("SELECT id FROM screen_menus ORDER BY id LIMIT 1");
                if (ilkMenu != null) menu = Convert.ToInt64(ilkMenu["id"]);
            }

            // Sorts 90 and 91 place the built-in types after seeded ones; delivery lists customer
            // and courier, take-away lists no entity types.
            long ttPaket = YerlesikTip(t, "paket", "Paket Servis", etMus + "," + etPaketci, menu, 90, aktarildi);
            long ttGelAl = YerlesikTip(t, "gelal", "Gel-Al", "", menu, 91, aktarildi);

            // The table type is found by name prefix; without one the string "-1" stands in as its
            // id for the Contains checks below.
            var masa = t.Get("SELECT id FROM entity_types WHERE name LIKE 'Masa%' ORDER BY sort,id LIMIT 1");
            string etMasa = masa == null ? "-1" : Convert.ToString(masa["id"]);

            // mevcut bölümlerin fiyat etiketleri yeni bölümlere devredilir
            string paketFiyat = "";
            string gelAlFiyat = "";
            // Built-in ticket types are skipped. The first department whose entity list has the
            // customer id but not the table id gives the delivery price tag, and the first whose
            // ticket type name matches gel.?al case-insensitively ("Gel-Al", "gelal", "Gel Al")
            // gives the take-away tag. An empty tag keeps the search going, and rows come in no
            // set order.
            foreach (var dep in t.All("SELECT IFNULL(d.price_tag,'') AS pt, tt.name, IFNULL(tt.entity_types,'') AS et, d.ticket_type_id FROM departments d JOIN ticket_types tt ON tt.id=d.ticket_type_id"))
            {
                long tt = Convert.ToInt64(dep["ticket_type_id"]);
                if (tt == ttPaket || tt == ttGelAl) continue;
                var et = Convert.ToString(dep["et"]).Split(',').Select(x => x.Trim()).ToList();
                string pt = Convert.ToString(dep["pt"]);
                if (paketFiyat.Length == 0 && et.Contains(etMus.ToString()) && !et.Contains(etMasa)) paketFiyat = pt;
                if (gelAlFiyat.Length == 0 && Regex.IsMatch(Convert.ToString(dep["name"]), "gel.?al", RegexOptions.IgnoreCase)) gelAlFiyat = pt;
            }

            // The price tag and menu are used only when a department is newly inserted; adopted
            // departments keep their own.
            YerlesikDepartman(t, "paket", "Paket Servis", ttPaket, menu, paketFiyat, 90);
            YerlesikDepartman(t, "gelal", "Gel-Al", ttGelAl, menu, gelAlFiyat, 91);
            PaketScreens(t, ttPaket, etMus, etPaketci);
            Trendyol.EkranKur(t);
            Online.EkranKur(t);
            Rezervasyon.IlkKurulum(t);

            // masalı bölümlere adisyon ve gider ekranları bir kez eklenir
            if (t.Setting("yerlesik_ekranlar", "") != "1")
            {
                // For each department whose ticket type lists the table type, an 'adisyonlar'
                // screen (sort 80) and a 'gider' screen (sort 85) are keyed by department id and
                // added unless one with that mode already exists.
                foreach (var dep in t.All("SELECT d.id, d.ticket_type_id, IFNULL(tt.entity_types,'') AS et FROM departments d JOIN ticket_types tt ON tt.id=d.ticket_type_id"))
                {
                    if (!Convert.ToString(dep["et"]).Split(',').Select(x => x.Trim()).Contains(etMasa)) continue;
                    string depId = Convert.ToString(dep["id"]);
                    long tt = Convert.ToInt64(dep["ticket_type_id"]);
                    if (t.Get("SELECT id FROM entity_screens WHERE mode='adisyonlar' AND departments=?", depId) == null)
                        t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES('Adisyonlar',0,?,'adisyonlar',0,80,?)", tt, depId);
                    if (t.Get("SELECT id FROM entity_screens WHERE mode='gider' AND departments=?", depId) == null)
                        t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) VALUES('Giderler',0,?,'gider',0,85,?)", tt, depId);
                }
                // The flag is set after the loop, so departments added after this run get no such
                // screens from here.
                t.SetSetting("yerlesik_ekranlar", "1");
            }

            // aktarılmış kurulumlarda eski yerel ekranlar bir kez kapatılır
            if (aktarildi && t.Setting("yerlesik_temizlik", "") != "1")
            {
                // Runs once: closes local screens (samba_id null or 0) of the paket, couriers and
                // calls modes that belong to any ticket type other than the two built-in ones.
                t.Run("UPDATE entity_screens SET kapali=1 WHERE IFNULL(samba_id,0)=0 AND mode IN ('paket','couriers','calls') AND ticket_type_id NOT IN (?,?)", ttPaket, ttGelAl);
                // Local grid screens are closed only when some grid screen with a positive
                // samba_id exists.
                if (t.Get("SELECT id FROM entity_screens WHERE IFNULL(samba_id,0)>0 AND mode='grid'") != null)
                    t.Run("UPDATE entity_screens SET kapali=1 WHERE IFNULL(samba_id,0)=0 AND mode='grid'");
                t.SetSetting("yerlesik_temizlik", "1");
            }

            // Ids of screens on the two built-in ticket types are removed from the comma list in
            // samba_ui_native, which is rewritten only when it held one of them. Example: "3,7,9"
            // with screen 7 here becomes "3,9".
            var bizim = new HashSet<string>(t.All("SELECT id FROM entity_screens WHERE ticket_type_id IN (?,?)", ttPaket, ttGelAl).Select(r => Convert.ToString(r["id"])));
            var yerel = t.Setting("samba_ui_native", "").Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
            if (yerel.Any(bizim.Contains))
                t.SetSetting("samba_ui_native", string.Join(",", yerel.Where(v => !bizim.Contains(v))));
        }

        /// <summary>
        /// Returns the built-in ticket type for anahtar. The id stored in yerlesik_tt_&lt;key&gt;
        /// is reused only if the row still exists and its name equals the name stored in
        /// yerlesik_tt_&lt;key&gt;_ad; a renamed or deleted row falls through. Next the oldest type
        /// with the exact name is adopted, unless aktarildi is set. Failing both, a new row is
        /// inserted. Reused and adopted rows get their entity list rewritten.
        /// </summary>
        private static long YerlesikTip(TenantDb t, string anahtar, string ad, string varliklar, long menu, int sira, bool aktarildi)
        {
            long id;
            // The default empty setting fails TryParse, so a first run goes straight to the
            // lookup.
            if (long.TryParse(t.Setting("yerlesik_tt_" + anahtar, ""), out id))
            {
                var kayit = t.Get("SELECT name FROM ticket_types WHERE id=?", id);
                if (kayit != null && Convert.ToString(kayit["name"]) == t.Setting("yerlesik_tt_" + anahtar + "_ad", ""))
                {
                    t.Run("UPDATE ticket_types SET entity_types=? WHERE id=?", varliklar, id);
                    return id;
                }
            }
            // When aktarildi is set, a same-named type is never adopted; the insert below then
            // gets a suffixed name.
            var mevcut = aktarildi ? null : t.Get("SELECT id, name FROM ticket_types WHERE name=? ORDER BY id LIMIT 1", ad);
            string isim;
            if (mevcut != null)
            {
                id = Convert.ToInt64(mevcut["id"]);
                isim = ad;
                t.Run("UPDATE ticket_types SET entity_types=? WHERE id=?", varliklar, id);
            }
            else
            {
                // A suffix is appended to the name only when that name is already taken.
                isim = t.Get("SELECT id FROM ticket_types WHERE name=?", ad) != null ? ad + " (MimeroPOS)" : ad;
                id = t.Insert("INSERT INTO ticket_types(name,screen_menu_id,entity_types,sort) VALUES(?,?,?,?)", isim, menu, varliklar, sira);
            }
            // Both settings are written only on the adopt and insert paths; the early return keeps
            // the existing ones.
            t.SetSetting("yerlesik_tt_" + anahtar, id.ToString());
            t.SetSetting("yerlesik_tt_" + anahtar + "_ad", isim);
            return id;
        }

        /// <summary>
        /// Finds or creates the built-in department for ticket type tt. The stored id counts only
        /// if that department still points at tt; otherwise the lowest-id department on tt is
        /// adopted; only when none exists is one inserted, with the price tag, the menu and a name
        /// suffixed on a clash. The setting is rewritten every time.
        /// </summary>
        private static void YerlesikDepartman(TenantDb t, string anahtar, string ad, long tt, long menu, string fiyat, int sira)
        {
            long id;
            Dictionary<string, object> kayit = null;
            if (long.TryParse(t.Setting("yerlesik_dep_" + anahtar, ""), out id))
                kayit = t.Get("SELECT id FROM departments WHERE id=? AND ticket_type_id=?", id, tt);
            if (kayit == null)
                kayit = t.Get("SELECT id FROM departments WHERE ticket_type_id=? ORDER BY id LIMIT 1", tt);
            if (kayit != null)
            {
                id = Convert.ToInt64(kayit["id"]);
            }
            else
            {
                string isim = t.Get("SELECT id FROM departments WHERE name=?", ad) != null ? ad + " (MimeroPOS)" : ad;
                id = t.Insert("INSERT INTO departments(name,ticket_type_id,sort,price_tag,screen_menu_id) VALUES(?,?,?,?,?)", isim, tt, sira, fiyat, menu);
            }
            t.SetSetting("yerlesik_dep_" + anahtar, id.ToString());
        }

        // müşterili (masasız) adisyon tiplerine paketçi tipi ve paket ekranları eklenir
        public static void UpgradeV2(TenantDb t)
        {
            // Does nothing when samba_cfg holds any row or no type name starts with the customer
            // prefix.
            if (t.Get("SELECT tbl FROM samba_cfg LIMIT 1") != null) return;
            var mus = t.Get("SELECT id FROM entity_types WHERE name LIKE 'Müşteri%' ORDER BY sort,id LIMIT 1");
            if (mus == null) return;
            long etMus = Convert.ToInt64(mus["id"]);
            var masa = t.Get("SELECT id FROM entity_types WHERE name LIKE 'Masa%' ORDER BY sort,id LIMIT 1");
            long etMasa = masa == null ? -1L : Convert.ToInt64(masa["id"]);
            // Keeps ticket types whose entity list has the customer id but not the table id (-1
            // when there is no table type). Example: customer 2, table 1: "2,3" is kept and "1,2"
            // is not.
            var paket = t.All("SELECT id,entity_types FROM ticket_types").Where(r =>
            {
                var et = Convert.ToString(r["entity_types"]).Split(',').Select(x => x.Trim()).ToList();
                return et.Contains(etMus.ToString()) && !et.Contains(etMasa.ToString());
            }).ToList();
            // Lookups run before t.Tx; only the writes below are inside the callback.
            if (paket.Count == 0) return;
            t.Tx(() =>
            {
                var kurye = Paket.CourierType(t);
                long etPaketci = kurye != null ? Convert.ToInt64(kurye["id"]) : t.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES('Paketçiler','Paketçi',?,3)", J.Str(new List<object>
                {
                    J.Obj("name","Telefon","type","phone")
                }));
                foreach (var r in paket)
                {
                    long tt = Convert.ToInt64(r["id"]);
                    string et = Convert.ToString(r["entity_types"]);
                    // Commas are wrapped around both sides for an exact id match: with courier 3,
                    // ",2,13," has no ",3,", so 3 is appended to give "2,13,3". An empty list
                    // becomes just the courier id.
                    if (!("," + et + ",").Contains("," + etPaketci + ","))
                        t.Run("UPDATE ticket_types SET entity_types=? WHERE id=?", (et.Length > 0 ? et + "," : "") + etPaketci, tt);
                    // Runs for every selected type, including those that already had the courier,
                    // so missing screens are still added.
                    PaketScreens(t, tt, etMus, etPaketci);
                }
                return 0;
            });
        }

        /// <summary>
        /// Calls Minimal without the twelve-table floor, then adds demo data in a second callback.
        /// Rows are found by the exact names Minimal writes and indexed with ["id"] directly.
        /// </summary>
        public static void Demo(TenantDb t)
        {
            Minimal(t, "Demo Restoran", false);
            t.Tx(() =>
            {
                long garson = Convert.ToInt64(t.Get("SELECT id FROM roles WHERE name='Garson'")["id"]);
                long kasiyer = Convert.ToInt64(t.Get("SELECT id FROM roles WHERE name='Kasiyer'")["id"]);
                t.Insert("INSERT INTO users(name,pin,role_id) VALUES('Ali Garson','1111',?)", garson);
                t.Insert("INSERT INTO users(name,pin,role_id) VALUES('Ayşe Kasa','2222',?)", kasiyer);
                long menu = Convert.ToInt64(t.Get("SELECT id FROM screen_menus LIMIT 1")["id"]);

                // Inserts a tag group with its min and max selection counts, then each [name,
                // price] pair as a tag with an invariant-culture price and sort counting up from
                // 0; returns the group id. Ekstra and Çıkar pass max 0, the others 1.
                Func<string, int, int, string[][], long> grup = (grupAdi, min, max, etiketler) =>
                {
                    long gid = t.Insert("INSERT INTO tag_groups(name,min_sel,max_sel,sort) VALUES(?,?,?,?)", grupAdi, min, max, 0);
                    int es = 0;
                    foreach (var etiket in etiketler)
                        t.Insert("INSERT INTO tags(group_id,name,price,sort) VALUES(?,?,?,?)", gid, etiket[0], double.Parse(etiket[1], CultureInfo.InvariantCulture), es++);
                    return gid;
                };
                long pisirme = grup("Pişirme", 0, 1, new[] { new[] { "Az Pişmiş", "0" }, new[] { "Orta", "0" }, new[] { "İyi Pişmiş", "0" } });
                long aci = grup("Acı", 0, 1, new[] { new[] { "Acılı", "0" }, new[] { "Acısız", "0" } });
                long ekstra = grup("Ekstra", 0, 0, new[] { new[] { "Ekstra Kaşar", "30" }, new[] { "Ekstra Kıyma", "40" }, new[] { "Yumurtalı", "15" } });
                long seker = grup("Şeker", 0, 1, new[] { new[] { "Şekerli", "0" }, new[] { "Az Şekerli", "0" }, new[] { "Şekersiz", "0" } });
                long cikar = grup("Çıkar", 0, 0, new[] { new[] { "Soğansız", "0" }, new[] { "Domatessiz", "0" }, new[] { "Maydanozsuz", "0" } });
                // These maps match on group_code, which equals the category name because menu
                // items below store kat.Name as their group code; Çıkar is mapped to two codes.
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Izgaralar')", pisirme);
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Izgaralar')", aci);
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Pide & Lahmacun')", ekstra);
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Pide & Lahmacun')", cikar);
                t.Insert("INSERT INTO tag_maps(group_id,group_code) VALUES(?,'Izgaralar')", cikar);

                // ürün: "ad|fiyat|porsiyon:fiyat..."
                var kategoriler = new[]
                {
                    new { Name = "Çorbalar", Color = "#E67E22", Items = new[] { "Mercimek Çorbası|90", "Ezogelin Çorbası|90", "İşkembe Çorbası|140", "Kelle Paça|160" } },
                    new { Name = "Izgaralar", Color = "#C0392B", Items = new[] { "Adana Kebap|320|1,5 Porsiyon:450", "Urfa Kebap|320|1,5 Porsiyon:450", "Tavuk Şiş|260", "Izgara Köfte|280", "Kuzu Şiş|380", "Karışık Izgara|480" } },
                    new { Name = "Pide & Lahmacun", Color = "#D35400", Items = new[] { "Lahmacun|90", "Kıymalı Pide|220", "Kaşarlı Pide|200", "Karışık Pide|260", "Kuşbaşılı Pide|280" } },
                    new { Name = "Salatalar", Color = "#27AE60", Items = new[] { "Çoban Salata|90", "Mevsim Salata|100", "Gavurdağı Salata|120" } },
                    new { Name = "Tatlılar", Color = "#8E44AD", Items = new[] { "Künefe|160", "Sütlaç|110", "Baklava|180|Duble:320", "Katmer|190" } },
                    new { Name = "İçecekler", Color = "#2980B9", Items = new[] { "Ayran|35|Büyük:50", "Kola|50", "Şalgam|40", "Su|15", "Çay|20|Duble:30", "Türk Kahvesi|60", "Soda|30" } }
                };
                // Items use "name|price|portion:price...". Example "Adana Kebap|320|1,5
                // Porsiyon:450" gives a Normal portion at 320 with sort 0 and "1,5 Porsiyon" at
                // 450 with sort 2; the comma in the name is harmless because splits use '|' and
                // ':'.
                int ks = 0;
                foreach (var kat in kategoriler)
                {
                    long cat = t.Insert("INSERT INTO sm_categories(menu_id,name,color,sort) VALUES(?,?,?,?)", menu, kat.Name, kat.Color, ks++);
                    int sira = 0;
                    foreach (var urun in kat.Items)
                    {
                        var p = urun.Split('|');
                        long mi = t.Insert("INSERT INTO menu_items(name,group_code) VALUES(?,?)", p[0], kat.Name);
                        t.Insert("INSERT INTO portions(menu_item_id,name,price,sort) VALUES(?,'Normal',?,0)", mi, double.Parse(p[1], CultureInfo.InvariantCulture));
                        for (int r = 2; r < p.Length; r++)
                        {
                            var s = p[r].Split(':');
                            t.Insert("INSERT INTO portions(menu_item_id,name,price,sort) VALUES(?,?,?,?)", mi, s[0], double.Parse(s[1], CultureInfo.InvariantCulture), r);
                        }
                        t.Insert("INSERT INTO sm_items(category_id,menu_item_id,sort) VALUES(?,?,?)", cat, mi, sira++);
                        // The sugar group is mapped by menu_item_id for these two items only, not
                        // by group code.
                        if (p[0] == "Çay" || p[0] == "Türk Kahvesi")
                            t.Insert("INSERT INTO tag_maps(group_id,menu_item_id) VALUES(?,?)", seker, mi);
                    }
                }

                long etMasa = Convert.ToInt64(t.Get("SELECT id FROM entity_types WHERE name='Masalar'")["id"]);
                long etMus = Convert.ToInt64(t.Get("SELECT id FROM entity_types WHERE name='Müşteriler'")["id"]);
                long ttAdisyon = Convert.ToInt64(t.Get("SELECT id FROM ticket_types WHERE name='Adisyon'")["id"]);
                var salonlar = new[]
                {
                    new { Name = "Salon", Prefix = "S", Count = 16 },
                    new { Name = "Bahçe", Prefix = "B", Count = 10 },
                    new { Name = "Teras", Prefix = "T", Count = 6 }
                };
                // Three grid screens with sorts 0 to 2; tables are prefix plus number, such as B1
                // to B10, 32 in all.
                int ss = 0;
                foreach (var sl in salonlar)
                {
                    long ekran = t.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort) VALUES(?,?,?,'grid',8,?)", sl.Name, etMasa, ttAdisyon, ss++);
                    for (int i = 1; i <= sl.Count; i++)
                    {
                        long eid = t.Insert("INSERT INTO entities(type_id,name,created_at) VALUES(?,?,?)", etMasa, sl.Prefix + i, Schema.Now());
                        t.Run("INSERT INTO screen_entities(screen_id,entity_id,sort) VALUES(?,?,?)", ekran, eid, i);
                    }
                }

                // Each entry is "name|phone|address"; the three fields named in Minimal go into
                // the custom JSON, with Not left empty.
                foreach (var m in new[] { "Ahmet Örnek|05550000201|Örnek Cd. No:1", "Ayla Deneme|05550000202|Deneme Blv. 2/1",
                    "Kemal Test|05550000203|Test Mah. 3. Sk. No:3", "Selin Misal|05550000204|Misal Cd. 4" })
                {
                    var c = m.Split('|');
                    t.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,?,?,?)", etMus, c[0], J.Str(J.Obj("Telefon", c[1], "Adres", c[2], "Not", "")), Schema.Now());
                }

                // Activates five of the inactive payment types from Minimal by exact name; other
                // names stay off.
                t.Run("UPDATE payment_types SET active=1 WHERE name IN ('Sodexo','Multinet','Yemeksepeti Online','Getir Online','IBAN / Havale')");

                // Courier entities store only the phone field, matching the courier type's single
                // field.
                long etPaketci = Convert.ToInt64(t.Get("SELECT id FROM entity_types WHERE name='Paketçiler'")["id"]);
                foreach (var k in new[] { "Paketçi 1|05550000101", "Paketçi 2|05550000102", "Paketçi 3|05550000103" })
                {
                    var c = k.Split('|');
                    t.Insert("INSERT INTO entities(type_id,name,custom,created_at) VALUES(?,?,?,?)", etPaketci, c[0], J.Str(J.Obj("Telefon", c[1])), Schema.Now());
                }

                t.SetSetting("name", "Demo Restoran");
                return 0;
            });
        }
    }
}
