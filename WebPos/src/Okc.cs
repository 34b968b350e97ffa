/*
 * Sends closed restaurant tickets to a cash register as fiscal sales and records every attempt per
 * tenant in the okc_fis table. A closed ticket becomes a 'bekliyor' row through Kapandi or the
 * /api/okc/gonder route, and the background thread started by Baslat visits each active tenant. On
 * each visit it applies the tenant's settings to a per-tenant register connection (an in-process
 * test register or an external bridge process) and sends the oldest waiting row. Hazirla converts
 * the ticket into item lines, discounts and payments in kuruş whose totals must agree exactly. The
 * register's reply moves the row from 'gonderiliyor' to 'basildi', 'hata' or 'belirsiz', or
 * Hazirla marks it 'atlandi'.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Globalization;
using System.Threading;
using Alfa;
using Schema = WebPos.Schema;

namespace WebPos
{
  // ════════════════════════════════════════════════════════════════
  // YAZAR KASA — Inpos ECR modülü (sunucu tarafı).
  //
  //   • Adisyon kapanınca sunucu Inpos köprü sürecine satış komutu gönderir.
  //   • Test modunda deneme kasası kullanılır: gerçek fiş basılmaz.
  //   • Gönderim işi sıraya alınır; her deneme okc_fis tablosuna yazılır; hata gizlenmez.
  //
  // Köprüye giden satır {id,op,...} — gelen cevap satırı {id,ok,...}.
  // Z raporu kuyruk boşaldıktan sonra alınır.
  // ════════════════════════════════════════════════════════════════
  public static class Okc
  {
    // ── Veritabanı ──
    public const string Ddl =
@"CREATE TABLE IF NOT EXISTS okc_fis(ticket_id INTEGER PRIMARY KEY, durum TEXT DEFAULT 'bekliyor', fis_no INTEGER DEFAULT 0, z_no INTEGER DEFAULT 0, eku_no INTEGER DEFAULT 0,
  tutar REAL DEFAULT 0, hata TEXT DEFAULT '', deneme INTEGER DEFAULT 0, gonderilen TEXT DEFAULT '', olusturma TEXT, guncelleme TEXT, kullanici TEXT DEFAULT '', mod TEXT DEFAULT '');
CREATE INDEX IF NOT EXISTS ix_okc_fis_durum ON okc_fis(durum);";
    /// <summary>
    /// Tenant codes whose okc_fis table has already been ensured in this process, so the DDL and
    /// the recovery update in Sema run once per tenant per process.
    /// </summary>
    static readonly ConcurrentDictionary<string, bool> _sema = new ConcurrentDictionary<string, bool>();

    public static void Sema(TenantDb db)
    {
      // Later calls for the same tenant return here, so the 'gonderiliyor' to 'belirsiz' recovery
      // only happens on the first call after the process starts.
      if (_sema.ContainsKey(db.Code)) return;
      db.Db.Exec(Ddl);
      // A row still 'gonderiliyor' was left by an earlier process that stopped mid-send: whether
      // it printed is unknown.
      db.Run("UPDATE okc_fis SET durum='belirsiz', hata=? WHERE durum='gonderiliyor'", "Gönderim sırasında sunucu kapandı; fişin basılıp basılmadığı bilinmiyor.");
      _sema[db.Code] = true;
    }

    // ── Ayar (panel "okc_ayar") ──
    public class Ayar
    {
      /// <summary>
      /// Settings with their defaults; Oku starts from these values and overwrites only keys
      /// present in the stored JSON, so a tenant with no saved settings is inactive in test mode.
      /// </summary>
      public bool Aktif;
      public bool Otomatik = true;
      public bool OnlineAtla = true;
      public string Mod = "test";            // test | inpos (gerçek satış)
      public string Seri = "";               // 12 hane kasa sicil no
      public string Ip = "0.0.0.0";
      public int Port = 59000;
      public int Uygulama = 1;
      /// <summary>
      /// Fallback VAT rate, used for products with no product or group override and for positive
      /// charge lines such as service fees.
      /// </summary>
      public int Kdv = 10;
      public Dictionary<string, int> GrupKdv = new Dictionary<string, int>();
      public Dictionary<string, int> UrunKdv = new Dictionary<string, int>();
      /// <summary>
      /// Maps a VAT rate, written as a string key, to a register section number; Kisim looks sales
      /// lines up here and throws when a rate has no entry.
      /// </summary>
      public Dictionary<string, int> KdvKisim = new Dictionary<string, int>() { { "10", 1 }, { "20", 2 }, { "1", 3 }, { "0", 4 } };
      public Dictionary<string, string> Odeme = new Dictionary<string, string>();  // ödeme tipi id → nakit|kart|yemek|gonderme|online
    }

    /// <summary>
    /// The only VAT rates accepted anywhere; Oran rejects any other rounded value, and Api only
    /// keeps section mappings whose key is one of these.
    /// </summary>
    public static readonly int[] Oranlar = { 0, 1, 10, 20 };

    public static Ayar Oku(TenantDb db)
    {
      Ayar a = new Ayar();
      // A missing or unparseable setting reaches Parse as an empty or bad string and comes back as
      // an empty dictionary, so the defaults are returned unchanged.
      var d = J.DD(Parse(db.Setting("okc_ayar", "")));
      if (d.Count == 0) return a;
      a.Aktif = J.IsTrue(d, "aktif");
      // IsFalse is used here so that an absent key keeps the default true; only an explicit false
      // turns automatic sending or online skipping off.
      a.Otomatik = !J.IsFalse(J.Get(d, "otomatik"));
      a.OnlineAtla = !J.IsFalse(J.Get(d, "onlineAtla"));
      a.Mod = J.S(d, "mod") == "inpos" ? "inpos" : "test";
      a.Seri = J.S(d, "seri").Trim().ToUpperInvariant();
      a.Ip = J.S(d, "ip").Trim(); if (a.Ip == "") a.Ip = "0.0.0.0";
      a.Port = I(J.Get(d, "port"), 59000);
      a.Uygulama = I(J.Get(d, "uygulama"), 1);
      a.Kdv = Oran(J.Get(d, "kdv"), 10);
      // Entries whose rate is not one of Oranlar get -1 from Oran and are dropped, for example a
      // group stored at 8 falls back to the default rate.
      foreach (var kv in J.DD(J.Get(d, "grupKdv"))) { int k = Oran(kv.Value, -1); if (k >= 0) a.GrupKdv[kv.Key] = k; }
      foreach (var kv in J.DD(J.Get(d, "urunKdv"))) { int k = Oran(kv.Value, -1); if (k >= 0) a.UrunKdv[kv.Key] = k; }
      var kisim = J.DD(J.Get(d, "kdvKisim"));
      // A stored section map replaces the defaults completely; if every entry is outside 1–8 the
      // map ends up empty and every sale then fails in Kisim.
      if (kisim.Count > 0)
      {
        a.KdvKisim.Clear();
        foreach (var kv in kisim) { int k = I(kv.Value, 0); if (k >= 1 && k <= 8) a.KdvKisim[kv.Key] = k; }
      }
      foreach (var kv in J.DD(J.Get(d, "odeme")))
        a.Odeme[kv.Key] = J.S(kv.Value);
      return a;
    }

    /// <summary>
    /// Produces the same keys Oku reads, so a save through Api followed by Oku round-trips the
    /// settings.
    /// </summary>
    static Dictionary<string, object> AyarJson(Ayar a)
    {
      return J.Obj("aktif", a.Aktif, "otomatik", a.Otomatik, "onlineAtla", a.OnlineAtla,
        "mod", a.Mod, "seri", a.Seri, "ip", a.Ip, "port", a.Port, "uygulama", a.Uygulama, "kdv", a.Kdv,
        "grupKdv", a.GrupKdv.ToDictionary(x => x.Key, x => (object)x.Value),
        "urunKdv", a.UrunKdv.ToDictionary(x => x.Key, x => (object)x.Value),
        "kdvKisim", a.KdvKisim.ToDictionary(x => x.Key, x => (object)x.Value),
        "odeme", a.Odeme.ToDictionary(x => x.Key, x => (object)x.Value));
    }

    /// <summary>
    /// Rate precedence: a product override by menu item id, then a group override by group code,
    /// then the default; a null group is looked up as the empty string.
    /// </summary>
    public static int UrunKdvOrani(Ayar a, long menuItemId, string grup)
    {
      int k;
      if (a.UrunKdv.TryGetValue(menuItemId.ToString(CultureInfo.InvariantCulture), out k)) return k;
      if (a.GrupKdv.TryGetValue(grup ?? "", out k)) return k;
      return a.Kdv;
    }

    static int Oran(object o, int def)
    {
      // Worked example: 9.6 rounds to 10, which is in Oranlar, so 10 is returned; 8 or a
      // non-number returns the caller's default.
      double v = J.Num(o);
      if (!J.Finite(v)) return def;
      int k = (int)Math.Round(v);
      return Oranlar.Contains(k) ? k : def;
    }

    // ── Köprü süreci: her kiracının kendi kasası ──
    static readonly ConcurrentDictionary<string, IBag> _bag = new ConcurrentDictionary<string, IBag>();
    /// <summary>
    /// Last applied settings signature per tenant; Uygula compares against it to decide whether the
    /// current bridge can stay or must be stopped and replaced.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> _imza = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// One wake-up signal shared by all tenants; Set lets the worker skip the rest of its 3-second
    /// wait after a new queue row or a settings change.
    /// </summary>
    static readonly AutoResetEvent _uyan = new AutoResetEvent(false);

    /// <summary>
    /// Common face of the real bridge and the test register: Komut sends one command and blocks up
    /// to ms milliseconds for a reply dictionary.
    /// </summary>
    interface IBag
    {
      bool Bagli { get; }
      string Mesaj { get; }
      Dictionary<string, object> Komut(Dictionary<string, object> k, int ms);
      void Durdur();
    }

    public static string KopruExe
    {
      get { return Path.Combine(App.Root, "inpos", "MimeroPOSInposKopru.exe"); }
    }

    static void Uygula(TenantDb db)
    {
      // The settings save and the worker may both get here for one tenant: one at a time, so a
      // second bridge is never made beside the first.
      lock (_imza)
      {
        Ayar a = Oku(db);
        string imza = a.Aktif ? (a.Mod + "|" + a.Seri + "|" + a.Ip + "|" + a.Port + "|" + a.Uygulama) : "";
        string eski;
        _imza.TryGetValue(db.Code, out eski);
        // An unchanged signature keeps the running bridge; the first call for a tenant always
        // continues because the stored value is still null.
        if (eski == imza) return;
        IBag bag;
        // The old bridge is removed and stopped before the new signature is stored, so at most one
        // bridge per tenant is kept in the dictionary.
        if (_bag.TryRemove(db.Code, out bag)) { try { bag.Durdur(); } catch { } }
        _imza[db.Code] = imza;
        // Turning the module off leaves no bridge, and Bag then returns null for this tenant.
        if (!a.Aktif) return;
        if (a.Mod == "test") _bag[db.Code] = new DenemeKasasi(db.Code);
        else _bag[db.Code] = new KopruBag(db.Code, J.Obj("op", "baslat", "uygulama", a.Uygulama, "seri", a.Seri, "ip", a.Ip, "port", a.Port));
        Log.Write("[okc] " + db.Code + ": " + (a.Mod == "test" ? "deneme kasası" : "Inpos köprüsü (sicil " + a.Seri + ", port " + a.Port + ")"));
      }
    }

    /// <summary>
    /// Reapplies settings on every call, so callers always get a bridge matching the current saved
    /// settings, or null when the module is inactive.
    /// </summary>
    static IBag Bag(TenantDb db)
    {
      Uygula(db);
      IBag b;
      return _bag.TryGetValue(db.Code, out b) ? b : null;
    }

    // ── Kuyruğa ekle ──
    public static void Kapandi(Session s, object ticket)
    {
      try
      {
        // The ticket id arrives as a loosely typed value and is read as a number; zero, negative
        // or non-numeric values end the call.
        long tid = (long)J.Num(ticket);
        if (tid <= 0) return;
        TenantDb db = s.T;
        Ayar a = Oku(db);
        if (!a.Aktif || !a.Otomatik) return;
        // The disabled-modules setting is a comma list; wrapping it in commas makes "okc" match
        // only as a whole entry, so ",stok,okc," matches but ",okcx," does not.
        if (("," + db.Setting("moduller_kapali", "") + ",").Contains(",okc,")) return;
        var t = db.Get("SELECT is_closed, closed_at, paid, total FROM tickets WHERE id=?", tid);
        // Only closed tickets with a positive paid amount are queued.
        if (t == null || Convert.ToInt64(t["is_closed"]) != 1 || Convert.ToDouble(t["paid"], CultureInfo.InvariantCulture) <= 0) return;
        // Köprüler veya sunucu yeni açılınca zamanı geçmiş eski adisyonların fişi kesilmesin.
        DateTime kapanis;
        // A closing time that cannot be parsed, or one more than 15 minutes ago, skips queueing
        // entirely.
        if (!DateTime.TryParse(Convert.ToString(t["closed_at"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out kapanis)
            || (DateTime.Now - kapanis).TotalMinutes > 15) return;
        Sema(db);
        // A ticket that already has a row is never queued again here; resending goes through
        // /api/okc/gonder.
        if (db.Get("SELECT 1 FROM okc_fis WHERE ticket_id=?", tid) != null) return;   // her adisyon tek fiş
        db.InsertIgnore("okc_fis", new[] { "ticket_id" }, new[] { "ticket_id", "durum", "olusturma", "guncelleme", "kullanici", "mod" },
                        tid, "bekliyor", Schema.Now(), Schema.Now(), s.UserName, a.Mod);
        // Wakes the worker so the receipt goes out without waiting for the next 3-second poll.
        _uyan.Set();
      }
      catch (Exception ex) { Log.Write("[okc] kuyruga eklenemedi: " + ex.Message); }
    }

    // ── Arka plan sürecisi ──
    static Thread _th;
    /// <summary>
    /// Starts the worker at most once per process; the thread is a background thread, so it does
    /// not keep the process alive.
    /// </summary>
    public static void Baslat()
    {
      if (_th != null) return;
      _th = new Thread(delegate()
      {
        // Waits 5 seconds after startup before the first pass.
        Thread.Sleep(5000);
        while (true)
        {
          try
          {
            // Each pass handles only tenants marked active, and an error in one tenant is logged
            // without stopping the others.
            foreach (var t in Tenants.List().Where(x => Convert.ToInt64(x["active"]) == 1))
            {
              try
              {
                TenantDb db = Tenants.Open(Convert.ToString(t["code"]));
                // Inactive tenants still go through Uygula, which stops and removes any bridge
                // left from when the module was on.
                if (Oku(db).Aktif) { Sema(db); Uygula(db); Isle(db); }
                else Uygula(db);
              }
              catch (Exception ex) { Log.Write("[okc] " + t["code"] + ": " + ex.Message); }
            }
          }
          catch { }
          // Each tenant sends at most one queued receipt per pass, so a backlog drains one row per
          // tenant per pass, with passes every 3 seconds or on a wake-up.
          _uyan.WaitOne(3000);
        }
      }) { IsBackground = true, Name = "okc" };
      _th.Start();
    }

    /// <summary>
    /// Stops every bridge and clears both dictionaries, so the next Uygula call sees no signature
    /// and builds a fresh bridge.
    /// </summary>
    public static void Durdur()
    {
      foreach (var b in _bag.Values) { try { b.Durdur(); } catch { } }
      _bag.Clear(); _imza.Clear();
    }

    /// <summary>
    /// Sends the oldest waiting receipt for one tenant; ordering by creation time and then ticket
    /// id keeps the queue first in, first out.
    /// </summary>
    static void Isle(TenantDb db)
    {
      IBag bag = Bag(db);
      if (bag == null) return;
      var row = db.Get("SELECT * FROM okc_fis WHERE durum='bekliyor' ORDER BY olusturma, ticket_id LIMIT 1");
      if (row == null) return;
      long tid = Convert.ToInt64(row["ticket_id"]);
      Ayar a = Oku(db);
      string atla;
      Dictionary<string, object> satis;
      // A failure while building the sale marks the row 'hata'; a PosError message is shown
      // unchanged and any other error is prefixed with the reading failure text.
      try { satis = Hazirla(db, Adisyon.Load(db, tid), a, out atla); }
      catch (Exception ex) { satis = null; atla = null; Yaz(db, tid, "hata", ex is PosError ? ex.Message : ("Adisyon okunamadı: " + ex.Message), null, null); return; }
      // Tickets Hazirla chose not to send, such as those with no paid items or a payment type set
      // not to go to the register, are closed as 'atlandi' with the reason.
      if (atla != null) { Yaz(db, tid, "atlandi", atla, null, null); return; }
      if (!bag.Bagli)
      {
        // With no connection nothing is sent and the row is marked 'hata'; passing the sale still
        // records its amount in the tutar column.
        Yaz(db, tid, "hata", "Yazar kasa bağlı değil: " + bag.Mesaj, null, satis);
        return;
      }
      // The row is marked gonderiliyor before the command goes out. The worker only picks bekliyor
      // rows, so this row is never resent automatically; if the process dies mid-send, the next
      // start marks it belirsiz (Sema).
      db.Run("UPDATE okc_fis SET durum='gonderiliyor', deneme=deneme+1, guncelleme=?, gonderilen=?, mod=? WHERE ticket_id=?",
             Schema.Now(), J.Str(satis), a.Mod, tid);
      Olay(db, tid, "gonderiliyor", "", 0);
      // Waits up to 360 000 ms, six minutes, for the register, because a sale with card payment
      // can take long.
      Dictionary<string, object> kasaYaniti = bag.Komut(satis, 360000);
      // An ok reply records the receipt, Z and EKU numbers; a reply flagged belirsiz (timeout or
      // bridge closed before replying) becomes 'belirsiz', and any other failure becomes 'hata'.
      if (J.IsTrue(kasaYaniti, "ok")) Yaz(db, tid, "basildi", "", kasaYaniti, satis);
      else Yaz(db, tid, J.IsTrue(kasaYaniti, "belirsiz") ? "belirsiz" : "hata", J.S(kasaYaniti, "hata"), kasaYaniti, satis);
    }

    /// <summary>
    /// Final write for a queue row: numbers come from the register reply and default to 0 when
    /// there is none, and the amount comes from the sale's kuruş total.
    /// </summary>
    static void Yaz(TenantDb db, long id, string durum, string hata, Dictionary<string, object> kasaYaniti, Dictionary<string, object> satis)
    {
      long fis = kasaYaniti == null ? 0 : (long)J.Num(kasaYaniti, "fisNo"), z = kasaYaniti == null ? 0 : (long)J.Num(kasaYaniti, "zNo"), eku = kasaYaniti == null ? 0 : (long)J.Num(kasaYaniti, "ekuNo");
      // The sale total is in kuruş and is stored in lira, for example 12345 becomes 123.45.
      double tutar = satis == null ? 0 : J.Num(satis, "toplam") / 100.0;
      db.Run("UPDATE okc_fis SET durum=?, hata=?, fis_no=?, z_no=?, eku_no=?, tutar=?, guncelleme=? WHERE ticket_id=?",
             durum, hata ?? "", fis, z, eku, Math.Round(tutar, 2), Schema.Now(), id);
      // Only non-printed outcomes go to the log; every outcome is still published through Olay.
      if (durum != "basildi") Log.Write("[okc] " + db.Code + " adisyon " + id + ": " + durum + " " + hata);
      Olay(db, id, durum, hata, fis);
    }

    static void Olay(TenantDb db, long id, string durum, string hata, long fis)
    {
      // Adisyonun fiş durumunu kiracı kanalına duyur
      var tk = db.Get("SELECT number FROM tickets WHERE id=?", id);
      // The ticket number is looked up for display and sent as 0 when the ticket row no longer
      // exists.
      Hub.Publish(db.Code, "okc", J.Obj("tip", "fis", "ticketId", id, "numara", tk == null ? 0 : Convert.ToInt64(tk["number"]),
        "durum", durum, "hata", hata, "fisNo", fis));
    }

    // ── Adisyon → köprünün anladığı satır/ödeme listesi (Satis: toplam fiş toplamıyla BİREBİR tutmalı) ──
    public static Dictionary<string, object> Hazirla(TenantDb db, Ticket t, Ayar a, out string atla)
    {
      atla = null;
      // On a skip the reason is returned through atla together with a null sale; callers check
      // atla before using the result.
      if (!t.IsClosed) { atla = "Adisyon kapanmamış."; return null; }
      // ödeme tipleri (nakit mi, eşleme)
      Dictionary<long, Dictionary<string, object>> tipler = db.All("SELECT id, name, is_cash FROM payment_types").ToDictionary(x => Convert.ToInt64(x["id"]), x => x);
      // Payment totals in kuruş keyed by register payment type: 0 card, 1 cash, 2 meal voucher.
      Dictionary<int, long> kasa = new Dictionary<int, long>();   // 0 kart,1 nakit,2 yemek → kuruş
      foreach (TPay p in t.Payments)
      {
        // Zero and negative payments are ignored, so refunds recorded as negative payments do not
        // reduce the register payment.
        if (p.Amount <= 0) continue;
        Dictionary<string, object> pt;
        tipler.TryGetValue(p.TypeId, out pt);
        // The payment type's cash flag comes from the payment_types table; a type id missing there
        // counts as not cash and is classified by name.
        string turu = OdemeEsle(a, p.TypeId, p.Name, pt != null && Convert.ToInt64(pt["is_cash"]) == 1);
        if (turu == "online" && a.OnlineAtla) { atla = "Online ödenmiş sipariş (" + p.Name + "): yazar kasaya gönderilmedi."; return null; }
        // The first payment mapped to 'gonderme' or 'online' skips the whole ticket, so a ticket
        // split between cash and such a type is not sent at all.
        if (turu == "gonderme" || turu == "online") { atla = "\"" + p.Name + "\" ödeme tipi yazar kasaya gönderilmiyor (Ayarlar → Ödeme tipleri)."; return null; }
        // Any type other than card or meal voucher, including 'nakit', is sent as cash.
        int odemeTipi = turu == "kart" ? 0 : (turu == "yemek" ? 2 : 1);
        long k = Kurus(p.Amount);
        kasa[odemeTipi] = (kasa.ContainsKey(odemeTipi) ? kasa[odemeTipi] : 0) + k;
      }
      List<Dictionary<string, object>> satirlar = new List<Dictionary<string, object>>();
      // Kept index-aligned with satirlar; each entry is that line's gross amount in kuruş before
      // discount.
      List<long> tutarlar = new List<long>();   // her satırın tutarı (indirim dağıtımı için)
      foreach (TOrder o in t.Orders)
      {
        // Lines with a zero or negative total, such as free or cancelled items, do not appear on
        // the receipt.
        if (o.Total <= 0) continue;
        long fiyat = Kurus(o.UnitPrice);
        // Quantity is sent in thousandths: 1.5 becomes 1500 and 0.0004 rounds to 0, which drops
        // the line.
        long carpan = (long)Math.Round(o.Qty * 1000.0, MidpointRounding.AwayFromZero);
        if (carpan <= 0) continue;
        // A portion name is appended unless it is empty or "Normal", for example "Pizza Large";
        // Kisalt then cuts the result to 52 characters.
        string ad = o.Name + (o.Portion != "" && o.Portion != "Normal" ? " " + o.Portion : "");
        int kdv = UrunKdvOrani(a, o.MenuItemId, o.GroupCode);
        int kisim = Kisim(a, kdv);
        satirlar.Add(new Dictionary<string, object> { { "ad", Kisalt(ad, 52) }, { "fiyat", fiyat }, { "carpan", carpan }, { "kisim", kisim }, { "birim", 0 }, { "indirim", 0L }, { "kdv", kdv } });
        // Example: unit price 12.50 is 1250 kuruş, with multiplier 1500 the line is 1250 × 1500 /
        // 1000 = 1875 kuruş.
        tutarlar.Add(Satir(fiyat, carpan));
      }
      // Checked before charges are added, so a ticket with only a service charge is skipped.
      if (satirlar.Count == 0) { atla = "Adisyonda ücretli ürün yok."; return null; }
      // These snapshot the product lines only; charge lines appended below come after index
      // urunSayisi.
      long urunToplami = tutarlar.Sum();
      int urunSayisi = tutarlar.Count;
      long indirim = 0;
      foreach (TCalc ca in t.Calcs)
      {
        // Negative calculations are discounts spread over the lines; positive ones, such as
        // service fees, become their own line at the default VAT rate.
        long tutar = Kurus(Math.Abs(ca.CalcAmount));
        if (tutar == 0) continue;
        if (ca.CalcAmount < 0) indirim += tutar;                      // indirim → satırlara dağıtılır
        else
        {
          satirlar.Add(new Dictionary<string, object> { { "ad", Kisalt(ca.Name == "" ? "Servis" : ca.Name, 52) }, { "fiyat", tutar }, { "carpan", 1000L },
                                    { "kisim", Kisim(a, a.Kdv) }, { "birim", 0 }, { "indirim", 0L }, { "kdv", a.Kdv } });
          tutarlar.Add(tutar);
        }
      }
      // güvenlik: kuruş yuvarlama farkı kapatılır (en fazla 1 TL)
      long hedef = Kurus(t.Sum);
      long fark = tutarlar.Sum() - indirim - hedef;
      if (fark > 0 && fark <= 100) indirim += fark;
      if (indirim > 0)
      {
        long dagit = 0;
        int n = satirlar.Count;
        long[] pay = new long[n];
        for (int i = 0; i < n; i++) { pay[i] = (long)Math.Floor((double)indirim * tutarlar[i] / Math.Max(1, urunToplami + tutarlar.Skip(urunSayisi).Sum())); pay[i] = Math.Min(pay[i], tutarlar[i] - 1); dagit += pay[i]; }   // her ücretli satır en az 1 kr kalmalı
        // yuvarlama artığı: en büyük satıra
        long artik = indirim - dagit;
        foreach (int i in Enumerable.Range(0, n).OrderByDescending(x => tutarlar[x] - pay[x]))
        { if (artik <= 0) break; long en = Math.Min(artik, tutarlar[i] - 1 - pay[i]); if (en > 0) { pay[i] += en; artik -= en; } }
        // Left-over discount means the lines cannot absorb it while keeping 1 kuruş each; the
        // exception reaches Isle, which marks the row 'hata'.
        if (artik > 0) { atla = null; throw new PosError(400, "İndirim adisyon toplamından büyük; yazar kasaya gönderilemez."); }
        for (int i = 0; i < n; i++) satirlar[i]["indirim"] = pay[i];
      }
      // This is the sum the register will compute from the lines, and both the payment list and
      // the toplam field are aligned to it.
      long beklenen = tutarlar.Sum() - indirim;
      // ödeme toplamı = indirimden sonraki tutar; ödeme tipi haritalanmadıysa nakit say
      if (kasa.Count == 0) kasa[1] = beklenen;
      // Any gap between payments and the expected total is absorbed by card first, then meal
      // voucher, then cash. Example: expected 9000 with cash 5000 and card 4500 gives -500, so
      // card becomes 4000; the result is clamped at zero.
      long fark2 = beklenen - kasa.Values.Sum();
      if (fark2 != 0) { int odemeTipi = kasa.ContainsKey(0) ? 0 : (kasa.ContainsKey(2) ? 2 : 1); kasa[odemeTipi] = Math.Max(0, kasa[odemeTipi] + fark2); }
      // Payment types that ended at zero are left out of the command.
      List<object> odeme = kasa.Where(x => x.Value > 0).Select(x => (object)J.Obj("tip", x.Key, "tutar", x.Value)).ToList();
      // The command the bridge or test register executes: op 'satis', amounts in kuruş, quantities
      // in thousandths, and the ticket number.
      return J.Obj("op", "satis", "kalemler", satirlar.Cast<object>().ToList(), "odemeler", odeme, "toplam", beklenen, "adisyon", t.Number);
    }

    /// <summary>
    /// Example with the default map: rate 10 gives section 1 and rate 0 gives section 4; a rate
    /// with no section fails the sale with a message pointing to the settings.
    /// </summary>
    static int Kisim(Ayar a, int kdv)
    {
      int k;
      if (a.KdvKisim.TryGetValue(kdv.ToString(CultureInfo.InvariantCulture), out k)) return k;
      throw new PosError(400, "%" + kdv + " KDV için yazar kasa kısmı seçilmemiş: Modüller → Yazar Kasa → KDV ve kasa kısımları.");
    }

    // ödeme tipi → nakit | kart | yemek | gonderme | online  (ayar yoksa isimden tahmin)
    public static string OdemeEsle(Ayar a, long typeId, string ad, bool nakit)
    {
      string v;
      // A saved non-empty mapping for the type id always wins; the name-based guesses below apply
      // only without one.
      if (a.Odeme.TryGetValue(typeId.ToString(CultureInfo.InvariantCulture), out v) && v != "") return v;
      // Guesses run in order on the lower-cased name: online, then cash (flag or name), then
      // meal-voucher brand words, card words, and account or transfer words for 'gonderme';
      // anything else counts as cash.
      string n = (ad ?? "").ToLowerInvariant();
      if (n.EndsWith(" online") || n.Contains("online")) return "online";
      if (nakit || n.Contains("nakit")) return "nakit";
      if (n.Contains("yemek") || n.Contains("sodexo") || n.Contains("pluxee") || n.Contains("multinet") || n.Contains("ticket")
          || n.Contains("setcard") || n.Contains("metropol") || n.Contains("edenred") || n.Contains("paye")) return "yemek";
      if (n.Contains("kart") || n.Contains("kredi") || n.Contains("banka") || n.Contains("pos")) return "kart";
      if (n.Contains("veresiye") || n.Contains("açık hesap") || n.Contains("cari") || n.Contains("hesaba") || n.Contains("havale") || n.Contains("iban") || n.Contains("eft")) return "gonderme";
      return "nakit";
    }

    // ── API (Panel: /api/okc) ──
    public static Dictionary<string, object> Api(Session s, Req req, string path)
    {
      // Every route ensures the table first, so the panel works even before the worker has visited
      // this tenant.
      TenantDb db = s.T;
      Sema(db);
      bool post = req.Method == "POST";

      // Settings screen data: settings, connection state, the last 40 queue rows joined with their
      // tickets, payment types, menu groups and items, local IPs, whether the bridge file exists,
      // and the queue length.
      if (path == "/api/okc" && !post)
      {
        s.Need("manage", "yazar kasa ayarları");
        Ayar a = Oku(db);
        // The bridge is looked up only when the module is active; for an inactive tenant bag stays
        // null and the message explains that sending is off.
        IBag bag = a.Aktif ? Bag(db) : null;
        List<object> fisler = db.All("SELECT f.*, t.number, t.total FROM okc_fis f LEFT JOIN tickets t ON t.id=f.ticket_id ORDER BY f.olusturma DESC, f.ticket_id DESC LIMIT 40")
          .Select(x => (object)J.Obj("ticketId", x["ticket_id"], "numara", x["number"], "durum", x["durum"], "fisNo", x["fis_no"],
            "zNo", x["z_no"], "tutar", x["tutar"], "toplam", x["total"], "hata", x["hata"], "deneme", x["deneme"],
            "tarih", x["olusturma"], "guncelleme", x["guncelleme"], "mod", x["mod"])).ToList();
        // ekranda ödeme tipleri ve eşleme tahmini
        List<object> tipler = db.All("SELECT id, name, is_cash FROM payment_types WHERE active=1 ORDER BY sort, id")
          .Select(x => (object)J.Obj("id", x["id"], "ad", x["name"], "nakit", Convert.ToInt64(x["is_cash"]) == 1,
            "esles", OdemeEsle(new Ayar(), Convert.ToInt64(x["id"]), Convert.ToString(x["name"]), Convert.ToInt64(x["is_cash"]) == 1))).ToList();
        List<object> gruplar = db.All("SELECT group_code, COUNT(*) AS n FROM menu_items WHERE active=1 GROUP BY group_code ORDER BY group_code")
          .Select(x => (object)J.Obj("ad", Convert.ToString(x["group_code"]), "adet", x["n"])).ToList();
        List<object> urunler = db.All("SELECT id, name, group_code FROM menu_items WHERE active=1 ORDER BY group_code, name")
          .Select(x => (object)J.Obj("id", x["id"], "ad", x["name"], "grup", x["group_code"])).ToList();
        return J.Obj("ayar", AyarJson(a), "bagli", bag != null && bag.Bagli, "mesaj", bag == null ? (a.Aktif ? "" : "Yazar kasa gönderimi kapalı") : bag.Mesaj,
          "fisler", fisler, "odemeTipleri", tipler, "gruplar", gruplar, "urunler", urunler,
          "oranlar", Oranlar.Cast<object>().ToList(),
          // ağ kartları ve köprü dosyası
          "ipler", Ipler(), "kopruVar", File.Exists(KopruExe),
          "kuyruk", Convert.ToInt64(db.Get("SELECT COUNT(*) AS n FROM okc_fis WHERE durum IN ('bekliyor','gonderiliyor')")["n"]));
      }
      // Settings save: only keys present in the body are changed, and each value is validated the
      // same way Oku validates stored values.
      if (path == "/api/okc/ayar" && post)
      {
        s.Need("manage", "yazar kasa ayarları");
        var b = req.JsonBody(1000000);
        Ayar a = Oku(db);
        if (J.Get(b, "aktif") != null) a.Aktif = J.IsTrue(b, "aktif");
        if (J.Get(b, "otomatik") != null) a.Otomatik = J.IsTrue(b, "otomatik");
        if (J.Get(b, "onlineAtla") != null) a.OnlineAtla = J.IsTrue(b, "onlineAtla");
        if (J.Get(b, "mod") != null) a.Mod = J.S(b, "mod") == "inpos" ? "inpos" : "test";
        // Spaces are removed and letters upper-cased before the 12-character length check below.
        if (J.Get(b, "seri") != null) a.Seri = J.S(b, "seri").Replace(" ", "").Trim().ToUpperInvariant();
        if (J.Get(b, "ip") != null) a.Ip = J.S(b, "ip").Trim() == "" ? "0.0.0.0" : J.S(b, "ip").Trim();
        if (J.Get(b, "port") != null) a.Port = I(J.Get(b, "port"), 59000);
        if (J.Get(b, "uygulama") != null) a.Uygulama = I(J.Get(b, "uygulama"), 1);
        // An invalid default rate keeps the previous value instead of falling back to 10.
        if(J.Get(b, "kdv")!=null) a.Kdv = Oran(J.Get(b, "kdv"), a.Kdv);
        if (J.Get(b, "grupKdv") != null) { a.GrupKdv.Clear(); foreach (var kv in J.DD(J.Get(b, "grupKdv"))) { int k = Oran(kv.Value, -1); if (k >= 0) a.GrupKdv[kv.Key] = k; } }
        if (J.Get(b, "urunKdv") != null) { a.UrunKdv.Clear(); foreach (var kv in J.DD(J.Get(b, "urunKdv"))) { int k = Oran(kv.Value, -1); if (k >= 0) a.UrunKdv[kv.Key] = k; } }
        if (J.Get(b, "kdvKisim") != null)
        {
          a.KdvKisim.Clear();
          foreach (var kv in J.DD(J.Get(b, "kdvKisim")))
          {
            int k = I(kv.Value, 0), oran;
            // A section mapping is kept only when the key parses as one of Oranlar and the section
            // is 1–8; the key is rewritten in canonical form, so " 10" is stored as "10".
            if (k >= 1 && k <= 8 && int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out oran) && Oranlar.Contains(oran))
              a.KdvKisim[oran.ToString(CultureInfo.InvariantCulture)] = k;
          }
        }
        if (J.Get(b, "odeme") != null)
        {
          a.Odeme.Clear();
          foreach (var kv in J.DD(J.Get(b, "odeme")))
          {
            string v = J.S(kv.Value);
            // Unknown mapping words are dropped, so those payment types fall back to the
            // name-based guess.
            if (v == "nakit" || v == "kart" || v == "yemek" || v == "gonderme" || v == "online") a.Odeme[kv.Key] = v;
          }
        }
        // Serial, port and application number are validated only for an active real register; test
        // mode and a disabled module save without these checks.
        if (a.Mod == "inpos" && a.Aktif)
        {
          if (a.Seri.Length != 12) throw new PosError(400, "Kasa sicil numarası 12 karakter olmalı (ör. SD0012345678): kasanın arkasındaki etikette ya da herhangi bir fişte yazar.");
          if (a.Port < 1024 || a.Port > 65535) throw new PosError(400, "Port 1024–65535 arasında olmalı (önerilen 59000).");
          if (a.Uygulama < 1) throw new PosError(400, "Uygulama numarası geçersiz.");
        }
        // Saving comes before Uygula because Uygula rereads the settings from the database; Uygula
        // then replaces the bridge if the signature changed, and the wake lets the queue move at
        // once.
        db.SetSetting("okc_ayar", J.Str(AyarJson(a)));
        Uygula(db);
        _uyan.Set();
        Log.Write("[okc] " + db.Code + ": ayarlar kaydedildi (" + (a.Aktif ? a.Mod : "kapalı") + ") - " + s.UserName);
        return J.Obj("ok", true);
      }
      // İptal edilen / basılmayan adisyon yeniden gönderilir. zorla=true ise bitmiş fiş için de yeni fiş keser.
      if (path == "/api/okc/gonder" && post)
      {
        s.Need("pay", "yazar kasaya gönderme");
        var b = req.JsonBody(1000000);
        // A missing or non-numeric ticketId reads as 0, which then fails the ticket lookup with
        // 404.
        long tid = (long)J.Num(b, "ticketId");
        Ayar a = Oku(db);
        if (!a.Aktif) throw new PosError(400, "Yazar kasa gönderimi kapalı: Modüller → Yazar Kasa'dan açın.");
        var t = db.Get("SELECT is_closed FROM tickets WHERE id=?", tid);
        if (t == null) throw new PosError(404, "Adisyon bulunamadı.");
        if (Convert.ToInt64(t["is_closed"]) != 1) throw new PosError(400, "Adisyon kapanmadan yazar kasaya gönderilemez.");
        var fis = db.Get("SELECT * FROM okc_fis WHERE ticket_id=?", tid);
        if (fis != null)
        {
          // A printed or unknown-result receipt needs explicit confirmation through zorla, and a
          // row being sent right now is always refused; any other state returns to 'bekliyor'.
          string d0 = Convert.ToString(fis["durum"]);
          if (d0 == "basildi" && !J.IsTrue(b, "zorla")) throw new PosError(409, "Bu adisyonun fişi zaten basıldı (Fiş No " + fis["fis_no"] + "). Yine de yeni fiş için onaylayın.");
          if (d0 == "belirsiz" && !J.IsTrue(b, "zorla")) throw new PosError(409, "Önceki gönderimde fiş basılıp basılmadığı anlaşılamadı. Kasadan son fişi kontrol edin; basılmadıysa onaylayıp yeniden gönderin.");
          if (d0 == "gonderiliyor") throw new PosError(409, "Bu adisyon şu anda yazar kasaya gönderiliyor.");
          // The attempt counter is kept, so deneme keeps counting across resends.
          db.Run("UPDATE okc_fis SET durum='bekliyor', hata='', guncelleme=?, kullanici=? WHERE ticket_id=?", Schema.Now(), s.UserName, tid);
        }
        else db.InsertIgnore("okc_fis", new[] { "ticket_id" }, new[] { "ticket_id", "durum", "olusturma", "guncelleme", "kullanici", "mod" },
                             tid, "bekliyor", Schema.Now(), Schema.Now(), s.UserName, a.Mod);
        _uyan.Set();
        return J.Obj("ok", true);
      }
      if (path == "/api/okc/fis")
      {
        // Returns the queue row for the ticket id in the query string, or null when the ticket has
        // none.
        var fis = db.Get("SELECT * FROM okc_fis WHERE ticket_id=?", (long)J.Num(req.Q("id")));
        return J.Obj("fis", fis);
      }
      // Önizleme: fişe gidecek satırlar (kasaya gönderilmeden)
      if (path == "/api/okc/onizle")
      {
        s.Need("manage", "yazar kasa ayarları");
        long tid = (long)J.Num(req.Q("id"));
        // Builds the same command the worker would send without touching the queue; a PosError
        // from Hazirla propagates to the caller.
        Dictionary<string, object> satis = Hazirla(db, Adisyon.Load(db, tid), Oku(db), out string atla);
        return J.Obj("satis", satis, "atla", atla);
      }
      if (path == "/api/okc/islem" && post)
      {
        var b = req.JsonBody(1000000);
        string islem = J.S(b, "islem");
        // Status and paper checks need only the 'pay' permission, and every other operation needs
        // 'manage'.
        s.Need(islem == "durum" || islem == "kagit" ? "pay" : "manage", "yazar kasa işlemi");
        // The firewall operation runs before the bridge lookup, so it also works while the module
        // is off.
        if (islem == "guvenlik") return GuvenlikDuvari(req);
        IBag bag = Bag(db);
        if (bag == null) throw new PosError(400, "Yazar kasa gönderimi kapalı.");
        // Only these operations are forwarded to the register; everything else is refused before
        // anything is sent.
        if (islem != "durum" && islem != "kagit" && islem != "xrapor" && islem != "zrapor" && islem != "kisimlar" && islem != "iptal") throw new PosError(400, "Bilinmeyen işlem.");
        // Z raporu kasadaki günü bitirir: sırada bekleyen fiş varsa önce onu bas, Z sonra gelsin (sıra esas alınır).
        if (islem == "zrapor" && db.Get("SELECT 1 FROM okc_fis WHERE durum IN ('bekliyor','gonderiliyor')") != null)
          throw new PosError(409, "Kuyrukta yazar kasaya gidecek adisyon var; bitince Z raporu alın.");
        // Reports get 120 seconds and other operations 20 seconds; the register's reply is
        // returned to the panel as it is.
        Dictionary<string, object> kasaYaniti = bag.Komut(J.Obj("op", islem), islem == "zrapor" || islem == "xrapor" ? 120000 : 20000);
        Log.Write("[okc] " + db.Code + ": " + islem + " -> " + (J.IsTrue(kasaYaniti, "ok") ? "tamam" : J.S(kasaYaniti, "hata")) + " (" + s.UserName + ")");
        return kasaYaniti;
      }
      throw new PosError(404, "Bulunamadı");
    }

    // Windows güvenlik duvarında köprü exe'sine gelen bağlantı izni verir (özel ve etki alanı ağları).
    static Dictionary<string, object> GuvenlikDuvari(Req req)
    {
      // Refused unless the request comes from the server machine itself, since the rule is added
      // on that machine.
      if (!Sistem.IsLocal(req)) throw new PosError(403, "Güvenlik duvarı yalnızca sunucu bilgisayarının kendisinden açılabilir.");
      // The existing rule with the same name is deleted first, so repeated calls leave exactly one
      // rule; a failed delete is ignored.
      Netsh("advfirewall firewall delete rule name=\"MimeroPOS Inpos Kopru\"");
      Tuple<int, string> t = Netsh("advfirewall firewall add rule name=\"MimeroPOS Inpos Kopru\" dir=in action=allow program=\"" + KopruExe + "\" enable=yes profile=private,domain");
      if (t.Item1 != 0) throw new PosError(500, "Güvenlik duvarı kuralı eklenemedi: " + J.Clip(t.Item2.Trim(), 200));
      return J.Obj("ok", true, "m", "Güvenlik duvarında yazar kasa bağlantısına izin verildi.");
    }

    /// <summary>
    /// Runs netsh hidden and returns its exit code with stdout followed by stderr, read before
    /// waiting up to 8 seconds for exit.
    /// </summary>
    static Tuple<int, string> Netsh(string args)
    {
      var psi = new ProcessStartInfo("netsh", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
      using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(8000); return Tuple.Create(p.ExitCode, o); }
    }

    // Ayar ekranı için bilgisayarın IPv4 adresleri (DHCP bilgisiyle).
    static List<object> Ipler()
    {
      // Lists IPv4 addresses of interfaces that are up and not loopback; any failure while listing
      // returns what was gathered so far, possibly an empty list.
      var r = new List<object>();
      try
      {
        foreach (NetworkInterface nw in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
          foreach (UnicastIPAddressInformation a in nw.GetIPProperties().UnicastAddresses.Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork))
          {
            // DHCP information is optional; when it cannot be read the address is still listed
            // with dhcp false.
            bool dhcp = false; try { dhcp = nw.GetIPProperties().GetIPv4Properties().IsDhcpEnabled; } catch { }
            r.Add(J.Obj("ip", a.Address.ToString(), "ad", nw.Name, "dhcp", dhcp));
          }
      }
      catch { }
      return r;
    }

    // ── Gerçek kasa: köprü süreci stdin/stdout üzerinden satır satır JSON konuşur ──
    sealed class KopruBag : IBag
    {
      /// <summary>
      /// Tenant code, used for log lines, hub messages and the thread name.
      /// </summary>
      readonly string _t;
      /// <summary>
      /// The 'baslat' command, written again after every process start so a restarted bridge is
      /// configured the same way.
      /// </summary>
      readonly Dictionary<string, object> _baslat;
      volatile bool _dur;
      volatile bool _bagli;
      volatile string _mesaj = "Köprü başlatılıyor…";
      Process _p;
      /// <summary>
      /// Last id issued by Gonder; ids start at 1 because Interlocked.Increment runs before the
      /// first use.
      /// </summary>
      int _id;
      readonly object _yazmaKilidi = new object();
      /// <summary>
      /// Commands waiting for a reply, keyed by id; each entry holds a wait handle and a one-slot
      /// array the reader thread fills with the reply.
      /// </summary>
      readonly ConcurrentDictionary<int, Tuple<ManualResetEvent, Dictionary<string, object>[]>> _bekleyenler = new ConcurrentDictionary<int, Tuple<ManualResetEvent, Dictionary<string, object>[]>>();

      public bool Bagli { get { return _bagli; } }
      public string Mesaj { get { return _mesaj; } }

      /// <summary>
      /// The constructor returns at once; starting, configuring and restarting the bridge process
      /// happen on the dedicated background thread.
      /// </summary>
      public KopruBag(string tenant, Dictionary<string, object> baslat)
      {
        _t = tenant;
        _baslat = baslat;
        new Thread(Dongu) { IsBackground = true, Name = "okc-kopru-" + tenant }.Start();
      }

      /// <summary>
      /// Keeps the bridge process running until Durdur: it starts the process, sends the start
      /// command, handles lines until the output closes, then releases all waiters and starts again
      /// after a pause.
      /// </summary>
      void Dongu()
      {
        while (!_dur)
        {
          try
          {
            // Without the executable the loop checks again every 15 seconds and reports the
            // connection as down.
            if (!File.Exists(KopruExe))
            {
              Durum(false, "MimeroPOSInposKopru.exe bulunamadı: MimeroPOS Gelişmiş Web'i güncelleyin.");
              Thread.Sleep(15000);
              continue;
            }
            // The current process id is the only argument; output is read as UTF-8 without a
            // byte-order mark.
            var psi = new ProcessStartInfo(KopruExe, Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture))
            {
              UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, CreateNoWindow = true,
              WorkingDirectory = Path.GetDirectoryName(KopruExe), StandardOutputEncoding = new UTF8Encoding(false)
            };
            // The previous Process object is disposed only after the new one is assigned, so _p is
            // never left pointing at a disposed process.
            var eski = _p;
            _p = Process.Start(psi);
            if (eski != null) eski.Dispose();
            // AutoFlush makes each command line reach the bridge as soon as it is written.
            _p.StandardInput.AutoFlush = true;
            Gonder(_baslat);
            string satir;
            // Ends when the bridge closes its output, normally because it exited, or when Durdur
            // was called.
            while (!_dur && (satir = _p.StandardOutput.ReadLine()) != null)
            {
              var c = J.DD(Parse(satir));
              if (c.Count == 0) continue;
              string olay = J.S(c, "olay");
              Tuple<ManualResetEvent, Dictionary<string, object>[]> bek;
              // Lines with olay 'baglanti' update the connection state, 'log' lines go to the
              // server log, and any other line is treated as a reply matched by id. Replies for
              // ids no longer waited on, for example after a timeout, are dropped.
              if (olay == "baglanti") Durum(J.IsTrue(c, "bagli"), J.S(c, "mesaj"));
              else if (olay == "log") Log.Write("[okc] " + _t + ": " + J.S(c, "m"));
              else if (_bekleyenler.TryRemove((int)J.Num(c, "id"), out bek)) { bek.Item2[0] = c; bek.Item1.Set(); }
            }
          }
          catch (Exception ex) { Durum(false, "Köprü hatası: " + ex.Message); }
          // cevap bekleyenler serbest bırakılır (cevapsız → belirsiz)
          foreach (var b in _bekleyenler.Values) b.Item1.Set();
          _bekleyenler.Clear();
          if (!_dur)
          {
            Durum(false, "Köprü kapandı; yeniden başlatılıyor…");
            // Pauses 3 seconds before restarting.
            Thread.Sleep(3000);
          }
        }
      }

      /// <summary>
      /// Stores the state every time but logs and publishes only on a change, so a repeated
      /// identical status is not broadcast again.
      /// </summary>
      void Durum(bool bagli, string m)
      {
        bool degisti = bagli != _bagli || m != _mesaj;
        _bagli = bagli;
        _mesaj = m;
        if (degisti)
        {
          Log.Write("[okc] " + _t + ": " + m);
          Hub.Publish(_t, "okc", J.Obj("tip", "baglanti", "bagli", bagli, "mesaj", m));
        }
      }

      int Gonder(Dictionary<string, object> k)
      {
        // Works on a copy so the id is not added to the caller's dictionary, for example the
        // stored start command.
        var d = new Dictionary<string, object>(k);
        // The write lock keeps JSON lines from different threads from interleaving on stdin, and
        // hands out the ids in the order the lines are written.
        lock (_yazmaKilidi)
        {
          int id = Interlocked.Increment(ref _id);
          d["id"] = id;
          _p.StandardInput.WriteLine(J.Str(d));
          return id;
        }
      }

      /// <summary>
      /// Sends one command and blocks for its reply; a missing or exited process fails at once
      /// without the belirsiz flag, so Isle records such a failure as 'hata'.
      /// </summary>
      public Dictionary<string, object> Komut(Dictionary<string, object> k, int ms)
      {
        if (_p == null || _p.HasExited) return J.Obj("ok", false, "hata", "Yazar kasa köprüsü çalışmıyor: " + _mesaj);
        var bek = Tuple.Create(new ManualResetEvent(false), new Dictionary<string, object>[1]);
        int id;
        // The waiter is registered under the id Gonder uses before writing, so a fast reply finds
        // it; the write lock is held until Gonder has taken that id.
        lock (_yazmaKilidi)
        {
          // The id is predicted as _id + 1 while holding the write lock; Gonder takes the same
          // lock again on this thread and increments to exactly that id, and the waiter is already
          // registered when the line is written.
          id = _id + 1; _bekleyenler[id] = bek;
          try { Gonder(k); }
          catch (Exception ex)
          {
            _bekleyenler.TryRemove(id, out bek);
            return J.Obj("ok", false, "hata", "Köprüye yazılamadı: " + ex.Message);
          }
        }
        // A timeout removes the waiter and reports belirsiz, because the register may still have
        // carried out the command.
        if (!bek.Item1.WaitOne(ms))
        {
          _bekleyenler.TryRemove(id, out bek);
          return J.Obj("ok", false, "hata", "Yazar kasa yanıt vermedi (zaman aşımı).", "belirsiz", true);
        }
        return bek.Item2[0] ?? J.Obj("ok", false, "hata", "Köprü kapandı.", "belirsiz", true);
      }

      /// <summary>
      /// Sets the stop flag, asks the bridge to close with id 0, which Gonder never issues, and
      /// kills it if it has not exited within 3 seconds.
      /// </summary>
      public void Durdur()
      {
        _dur = true;
        try
        {
          if (_p != null && !_p.HasExited)
          {
            lock (_yazmaKilidi) _p.StandardInput.WriteLine("{\"id\":0,\"op\":\"kapat\"}");
            if (!_p.WaitForExit(3000)) _p.Kill();
          }
        }
        catch { }
      }
    }

    // ── Deneme kasası: gerçek fiş basmaz, satışın tutarlılığını denetler ──
    sealed class DenemeKasasi : IBag
    {
      readonly string _t;
      /// <summary>
      /// Receipt counter within the current Z period; the Z number starts at 1 and both live only
      /// in memory for this object.
      /// </summary>
      long _fis;
      long _z = 1;

      public DenemeKasasi(string t)
      {
        _t = t;
        // Announces the connection as up on creation, since a test register never disconnects.
        Hub.Publish(t, "okc", J.Obj("tip", "baglanti", "bagli", true, "mesaj", "Deneme kasası hazır (gerçek fiş basılmaz)"));
      }

      public bool Bagli { get { return true; } }
      public string Mesaj { get { return "Deneme kasası hazır (gerçek fiş basılmaz)"; } }
      public void Durdur() { }

      /// <summary>
      /// Answers each operation with fixed text; only 'zrapor' and 'satis' change state.
      /// </summary>
      public Dictionary<string, object> Komut(Dictionary<string, object> k, int ms)
      {
        switch (J.S(k, "op"))
        {
          case "durum":
            return J.Obj("ok", true, "bagli", true, "kasa", "InposEcrIdle", "kasaMetin", "Kasa hazır (deneme).", "surum", "deneme");
          case "kagit":
            return J.Obj("ok", true, "m", "Kasada kağıt var (deneme).");
          case "xrapor":
            return J.Obj("ok", true, "m", "X raporu yazdırıldı (deneme).");
          case "zrapor":
            // A Z report starts a new period: the Z number goes up and receipt numbering restarts,
            // so the next sale gets receipt 1.
            lock (this) { _z++; _fis = 0; }
            return J.Obj("ok", true, "m", "Z raporu yazdırıldı (deneme). Yeni Z no: " + _z);
          case "iptal":
            return J.Obj("ok", true, "m", "Satış iptal edildi (deneme).");
          case "kisimlar":
            return J.Obj("ok", true, "kisimlar", new List<object> {
              J.Obj("no", 1, "ad", "YEMEK %10"), J.Obj("no", 2, "ad", "İÇECEK %10"),
              J.Obj("no", 3, "ad", "ALKOLLÜ %20"), J.Obj("no", 4, "ad", "DİĞER %20") });
          // Checks a sale the way a real register would: each line's section must be 1–4, the
          // lines minus their discounts must equal toplam, and the payments must equal that total.
          case "satis":
            {
              long toplam = 0;
              foreach (object o in J.LL(J.Get(k, "kalemler")))
              {
                var d = J.DD(o);
                long kisim = (long)J.Num(d, "kisim");
                if (kisim < 1 || kisim > 4)
                  return J.Obj("ok", false, "hata", "Kalem eklenemedi: — Kısım " + kisim + " kasada tanımlı değil (deneme kasasında 1-4 var).");
                // Uses the same Satir rounding as Hazirla, so a correctly built sale always
                // matches here.
                toplam += Satir((long)J.Num(d, "fiyat"), (long)J.Num(d, "carpan")) - (long)J.Num(d, "indirim");
              }
              var odemeler = J.LL(J.Get(k, "odemeler"));
              long odenen = odemeler.Sum(x => (long)J.Num(J.DD(x), "tutar"));
              long beklenen = (long)J.Num(k, "toplam");
              if (toplam != beklenen)
                return J.Obj("ok", false, "hata", "Kasadaki toplam (" + TL(toplam) + ") adisyon toplamıyla (" + TL(beklenen) + ") tutmuyor (deneme).");
              if (odenen != toplam)
                return J.Obj("ok", false, "hata", "Ödeme toplamı (" + TL(odenen) + ") satış toplamıyla (" + TL(toplam) + ") tutmuyor (deneme).");
              // A sale with any payment that is not cash answers only after 1.5 seconds.
              if (odemeler.Any(x => J.Num(J.DD(x), "tip") != 1)) Thread.Sleep(1500);
              long fis;
              // The receipt number is taken under the same lock as the Z reset, so two sales never
              // get the same number within a period.
              lock (this) fis = ++_fis;
              return J.Obj("ok", true, "fisNo", fis, "zNo", _z, "ekuNo", 1, "toplam", toplam, "deneme", true);
            }
          default:
            return J.Obj("ok", false, "hata", "Bilinmeyen komut");
        }
      }
    }

    // ── yardımcılar ──
    static long Kurus(double tl) { return (long)Math.Round(tl * 100.0, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Line amount from price in kuruş and quantity in thousandths, rounded away from zero: 1250 ×
    /// 1500 / 1000 = 1875.
    /// </summary>
    static long Satir(long fiyat, long carpan) { return (long)Math.Round(fiyat * (double)carpan / 1000.0, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Formats kuruş for messages using Turkish grouping, for example 123456 becomes "1.234,56 TL".
    /// </summary>
    static string TL(long k) { return ((decimal)k / 100).ToString("N2", new CultureInfo("tr-TR")) + " TL"; }
    /// <summary>
    /// Null becomes empty; the text is trimmed and then cut to at most n characters.
    /// </summary>
    static string Kisalt(string s, int n) { s = (s ?? "").Trim(); return s.Length <= n ? s : s.Substring(0, n); }
    /// <summary>
    /// Integer setting reader: 0 and non-numbers fall back to the default, and fractions are
    /// truncated toward zero.
    /// </summary>
    static int I(object o, int def)
    {
      double v = J.Num(o);
      if (!J.Finite(v) || v == 0) return def;
      return (int)v;
    }
    /// <summary>
    /// Empty, null or unparseable input gives an empty dictionary instead of an exception, so
    /// callers can treat bad JSON like missing JSON.
    /// </summary>
    static object Parse(string s) { try { return string.IsNullOrEmpty(s) ? new Dictionary<string, object>() : J.Parse(s); } catch { return new Dictionary<string, object>(); } }
  }
}
