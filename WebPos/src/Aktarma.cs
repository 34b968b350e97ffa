/*
 * Imports another point-of-sale system's configuration into a tenant database. Small converters
 * turn loosely typed JSON values into numbers, text, colors and dates, giving zero, empty or null
 * instead of throwing. Parsers reshape tag, state, order-tag and custom-data JSON into the app's
 * own lists and maps. EnsureSchema creates the import tables and columns that the later queries
 * read and write. Entity screens are upserted and linked through samba_id, and screens left
 * unlinked are appended to the comma-separated samba_ui_native setting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Alfa;
namespace WebPos{
  public static partial class Aktarma{
    /// <summary>
    /// Null gives 0 and a bool gives 1 or 0. Anything else is written as invariant text, parsed as
    /// a double and truncated toward zero, so "3.9" gives 3, "-2.5" gives -2 and "abc" gives 0.
    /// </summary>
    static long L(object o){ if(o==null) return 0; if(o is bool) return ((bool)o)?1:0; double d;
 if(!double.TryParse(Convert.ToString(o,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out d)) return 0; return (long)d; }
    /// <summary>
    /// Like L but keeps the fraction. NumberStyles.Float also accepts exponents, so "1e3" gives
    /// 1000.0.
    /// </summary>
    static double D(object o){ if(o==null) return 0; if(o is bool) return ((bool)o)?1.0:0.0; double d;
 if(!double.TryParse(Convert.ToString(o,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out d)) return 0; return d; }
    /// <summary>
    /// Invariant culture keeps the decimal point, so 1.5 becomes "1.5" on any machine locale.
    /// </summary>
    static string S(object o){ return o==null?"":Convert.ToString(o,System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Non-bool values go through L, so "0.4" truncates to 0 and is false, and non-numeric text is
    /// false.
    /// </summary>
    static bool B(object o){ return o is bool ? (bool)o : L(o)!=0; }
    /// <summary>
    /// Eight hex digits are read as alpha then RGB. Alpha 00 gives "" (no color); any other alpha
    /// is dropped, so "#FF112233" gives "#112233". Six hex digits pass unchanged, and 3 to 20
    /// letters are lowercased ("Red" gives "red"). Anything else gives "".
    /// </summary>
    public static string Color(object o){ string s=S(o).Trim(); if(Regex.IsMatch(s,@"^#[0-9A-Fa-f]{8}$")) return s.Substring(1,2)=="00"?"":"#"+s.Substring(3); if(Regex.IsMatch(s,@"^#[0-9A-Fa-f]{6}$")) return s; if(Regex.IsMatch(s,@"^[A-Za-z]{3,20}$")) return s.ToLowerInvariant(); return ""; }
    // Paketteki tablonun satırları: tablo yoksa ya da liste değilse boş liste; nesne olmayan öğeler atlanır.
    static List<Dictionary<string,object>> Rows(Dictionary<string,object> tb, string name){ object v; return tb!=null && tb.TryGetValue(name,out v) ? (J.L(v) ?? new List<object>()).OfType<Dictionary<string,object>>().ToList() : new List<Dictionary<string,object>>(); }
    /// <summary>A missing key or DBNull gives null, so optional history columns may be absent.</summary>
    static object Field(Dictionary<string,object> r, string key){ object v; return r!=null && r.TryGetValue(key,out v) && !(v is DBNull) ? v : null; }
    /// <summary>
    /// Walks nested objects along the path; when a step is not an object, the last key is read at
    /// the top level instead, so ("CalculationType","Name") gives Name when CalculationType is a number.
    /// </summary>
    static string FieldString(Dictionary<string,object> r, params string[] path){ object v=r; foreach(string k in path){ var d=v as Dictionary<string,object>; if(d==null){ v=Field(r,path[path.Length-1]); break; } v=Field(d,k); } return S(v); }
    /// <summary>
    /// A DateTime passes through. Text is tried first in the exact zone-less ISO form, then in any
    /// invariant format. Empty or unreadable text gives null.
    /// </summary>
    static DateTime? ParseDate(object v){ if(v is DateTime) return (DateTime)v; string s=S(v).Trim(); DateTime d;
      if(s.Length>0 && (DateTime.TryParseExact(s,"yyyy-MM-ddTHH:mm:ss",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d) || DateTime.TryParse(s,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d))) return d; return null; }
    /// <summary>Name or EntityName holding "müşteri", "musteri" or "customer" in any case, e.g. "Müşteriler".</summary>
    public static bool IsCustomerType(Dictionary<string,object> r){ return Regex.IsMatch(S(Field(r,"Name"))+" "+S(Field(r,"EntityName")),"musteri|müşteri|customer",RegexOptions.IgnoreCase); }
    /// <summary>No selection means every table; otherwise only the listed ones (the set decides the case rule).</summary>
    static bool TableSelected(HashSet<string> selected, string table){ return selected==null || selected.Contains(table); }
    /// <summary>
    /// Returns the first key whose value is non-empty text, so long and short spellings such as
    /// "TagName" and "TN" can be tried in order. If none match, it returns "".
    /// </summary>
    static string Ilk(Dictionary<string,object> d, params string[] keys){ foreach(string k in keys){ string v=S(Field(d,k)); if(v.Length>0) return v; } return ""; }
    /// <summary>
    /// SambaPOS ticket tag / state JSON to the app's lists: tags as {s,v}, states as {s,v,sv}.
    /// Empty or unreadable text gives "[]".
    /// </summary>
    static string ImportedStates(object sambaJson, bool tags){ List<object> l; try{ l=J.LL(J.Parse(S(sambaJson))); }catch{ return "[]"; }
      var r=new List<object>();
      // Tags read the name from TagName/TN/S and the value from TagValue/TV/V. States read the
      // name from StateName/SN/S and the value from State/V.
      foreach(var d in l.Select(J.DD)){ string s=tags?Ilk(d,"TagName","TN","S"):Ilk(d,"StateName","SN","S"), v=tags?Ilk(d,"TagValue","TV","V"):Ilk(d,"State","V");
        // An item is dropped only when both name and value are empty; one with just a value is
        // kept.
        if(s.Length==0 && v.Length==0) continue;
        // States also carry sv from StateValue/SV, which is "" when absent.
        r.Add(tags?J.Obj("s",s,"v",v):J.Obj("s",s,"v",v,"sv",Ilk(d,"StateValue","SV"))); }
      return J.Str(r); }
    /// <summary>The order's OrderTags JSON as the app's tag list {TagName,Tag,Price,Qty}; quantity defaults to 1.</summary>
    static string ImportedOrderTags(Dictionary<string,object> order){ List<object> l; try{ l=J.LL(J.Parse(S(Field(order,"OrderTags")))); }catch{ return "[]"; }
      var r=new List<object>();
      // Items without a tag value are skipped. The quantity comes from Quantity, falling back to
      // Q.
      foreach(var d in l.Select(J.DD)){ string tag=Ilk(d,"TagValue","TV","Tag"); if(tag.Length==0) continue; double q=D(Field(d,"Quantity")??Field(d,"Q"));
        // A missing, unreadable or zero quantity becomes 1, so a stored Qty is never 0. Negative
        // values are kept. Price falls back from Price to PR and then to 0.
        r.Add(J.Obj("TagName",Ilk(d,"TagName","TN"),"Tag",tag,"Price",D(Field(d,"Price")??Field(d,"PR")),"Qty",q==0?1:q)); }
      return J.Str(r); }
    /// <summary>Button headers: line breaks (real or written as \r, \n) become spaces, runs of spaces one.</summary>
    static string Baslik(string s){ return Regex.Replace(Regex.Replace(s??"",@"\\r|\\n|[\r\n]"," "),@"\s+"," ").Trim(); }
    /// <summary>Entities.CustomData as {field: value}: a list of {Name,Value} items or an object; empty or unreadable text gives none.</summary>
    static Dictionary<string,object> OzelAlanlar(object customData){ var r=new Dictionary<string,object>(); object o; try{ o=J.Parse(S(customData)); }catch{ return r; }
      // An object is copied key by key as it stands.
      var d=J.D(o); if(d!=null){ foreach(var kv in d) r[kv.Key]=kv.Value; return r; }
      // In list form, items without Name/N are dropped and the value falls back from Value to V to
      // "". A repeated name overwrites the earlier one.
      foreach(var x in J.LL(o).Select(J.DD)){ string ad=Ilk(x,"Name","N"); if(ad.Length>0) r[ad]=Field(x,"Value")??Field(x,"V")??""; }
      return r; }
    /// <summary>Every 10-digit number of the type's existing records to its id; the lowest id keeps a shared number.</summary>
    static Dictionary<string,long> TelefonDizini(TenantDb T, long typeId){ var r=new Dictionary<string,long>();
      // Ordering by id makes the first, lowest id claim a shared number, because later rows are
      // only added when the number is absent. Empty custom text is replaced by "{}" before
      // parsing.
      foreach(var e in T.All("SELECT id,name,custom FROM entities WHERE type_id=? ORDER BY id",typeId))
        foreach(string tel in MusteriAyristir.KayitNumaralari(S(e["name"]),J.DD(J.Parse(S(e["custom"]).Length>0?S(e["custom"]):"{}")))) if(!r.ContainsKey(tel)) r[tel]=L(e["id"]);
      return r; }
    public static void EnsureSchema(TenantDb t){
      // IF NOT EXISTS lets this run on every start. The imported ticket and period maps hold a
      // primary key on (source_key, source_id) and a unique (source_key, target_id). Within one
      // source key, each source row therefore maps to one target and no target is shared.
      t.Db.Exec(@"
CREATE TABLE IF NOT EXISTS samba_cfg(tbl TEXT NOT NULL, id INTEGER NOT NULL, data TEXT, PRIMARY KEY(tbl,id));
CREATE TABLE IF NOT EXISTS samba_import_batches(source_key TEXT PRIMARY KEY, backup_id TEXT DEFAULT '', source TEXT, imported_at TEXT, ticket_count INTEGER DEFAULT 0, order_count INTEGER DEFAULT 0, payment_count INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS samba_imported_tickets(source_key TEXT NOT NULL, source_id INTEGER NOT NULL, target_id INTEGER NOT NULL, PRIMARY KEY(source_key,source_id), UNIQUE(source_key,target_id));
CREATE TABLE IF NOT EXISTS samba_imported_periods(source_key TEXT NOT NULL, source_id INTEGER NOT NULL, target_id INTEGER NOT NULL, PRIMARY KEY(source_key,source_id), UNIQUE(source_key,target_id));
CREATE TABLE IF NOT EXISTS portion_prices(portion_id INTEGER NOT NULL, price_tag TEXT NOT NULL, price REAL, PRIMARY KEY(portion_id, price_tag));
CREATE TABLE IF NOT EXISTS states(id INTEGER PRIMARY KEY, group_name TEXT, name TEXT, state_type INTEGER, color TEXT);
CREATE TABLE IF NOT EXISTS entity_states(entity_id INTEGER NOT NULL, state_name TEXT NOT NULL, state TEXT, PRIMARY KEY(entity_id, state_name));
CREATE TABLE IF NOT EXISTS print_queue(id INTEGER PRIMARY KEY, date TEXT, job TEXT, ticket_id INTEGER, ticket_json TEXT, status TEXT, user TEXT, printed_at TEXT, agent TEXT);
CREATE TABLE IF NOT EXISTS tasks(id INTEGER PRIMARY KEY, type TEXT NOT NULL, identifier TEXT, name TEXT, content TEXT, state TEXT, custom TEXT, start_date TEXT, end_date TEXT, completed INTEGER DEFAULT 0, created_at TEXT, user TEXT);
CREATE INDEX IF NOT EXISTS ix_tasks_type ON tasks(type, id);");
      Yazici.EnsureSchema(t);
      Mutfak.EnsureSchema(t);
      Cihaz.EnsureSchema(t);
      Istasyon.EnsureSchema(t);
      QrMenu.EnsureSchema(t);
      Kurye.EnsureSchema(t);
      Kiosk.EnsureSchema(t);
      Gider.EnsureSchema(t);
      Trendyol.EnsureSchema(t);
      Online.EnsureSchema(t);
      Rezervasyon.EnsureSchema(t);
      Stok.EnsureSchema(t);
      Cari.EnsureSchema(t);
      Resim.EnsureSchema(t);
      // ADD COLUMN throws when the column already exists. The empty catch lets repeated runs
      // continue to the next step.
      try { t.Db.Exec("ALTER TABLE departments ADD COLUMN price_tag TEXT DEFAULT ''"); } catch {}
      try { t.Db.Exec("ALTER TABLE departments ADD COLUMN screen_menu_id INTEGER DEFAULT 0"); } catch {}
      try { t.Db.Exec("ALTER TABLE tag_groups ADD COLUMN hidden INTEGER DEFAULT 0"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN departments TEXT DEFAULT ''"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN state_filter TEXT DEFAULT ''"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN layout TEXT DEFAULT ''"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN bg TEXT DEFAULT ''"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN samba_id INTEGER DEFAULT 0"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN button_header TEXT"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN renk TEXT DEFAULT ''"); } catch {}
      try { t.Db.Exec("ALTER TABLE departments ADD COLUMN renk TEXT DEFAULT ''"); } catch {}
      try { t.Db.Exec("ALTER TABLE entity_screens ADD COLUMN kapali INTEGER DEFAULT 0"); } catch {}
      // backup_id is already in the CREATE statement, so this only adds it to a
      // samba_import_batches table that exists without it. Otherwise it throws and is ignored.
      try { t.Db.Exec("ALTER TABLE samba_import_batches ADD COLUMN backup_id TEXT DEFAULT ''"); } catch {}
    }
    /// <summary>
    /// DisplayMode 1, 2 and 3 map to search, custom and dashboard; anything else is grid. A grid
    /// with no entity type becomes a dashboard. For example, (0,0) gives dashboard, (0,5) gives
    /// grid and (1,0) gives search.
    /// </summary>
    static string EkranModu(long displayMode, long typeId){
      string m = displayMode==1 ? "search" : displayMode==2 ? "custom" : displayMode==3 ? "dashboard" : "grid";
      return m=="grid" && typeId==0 ? "dashboard" : m;
    }
    /// <summary>
    /// Links existing entity_screens rows to raw screen rows stored in samba_cfg. It then hides
    /// every screen still unlinked.
    /// </summary>
    internal static void EkranNumaralari(TenantDb T){
      List<Dictionary<string,object>> src = T.All("SELECT data FROM samba_cfg WHERE tbl='EntityScreens'").Select(r=>J.DD(J.Parse(S(r["data"])))).ToList();
      if(src.Count==0) return;
      HashSet<long> kullanilan=new HashSet<long>(); int eslesen=0;
      foreach(Dictionary<string,object> r in T.All("SELECT id,name,type_id,ticket_type_id,mode FROM entity_screens ORDER BY id")){
        // A raw row matches on name, ticket type and derived mode. EkranModu only needs to know
        // whether a type exists, so it receives 1 or 0. Each raw row is claimed once, and screens
        // are walked in id order, so between same-named screens the lower id claims first.
        Dictionary<string,object> e = src.FirstOrDefault(x=>!kullanilan.Contains(L(x["Id"])) && S(x["Name"])==S(r["name"]) && L(x["TicketTypeId"])==L(r["ticket_type_id"]) && EkranModu(L(x["DisplayMode"]),L(x["EntityTypeId"])>0?1:0)==S(r["mode"]));
        if(e==null) continue;
        kullanilan.Add(L(e["Id"])); eslesen++;
        T.Run("UPDATE entity_screens SET samba_id=? WHERE id=?", L(e["Id"]), L(r["id"]));
      }
      // When nothing matched, nothing is hidden, so a tenant whose screens don't correspond keeps
      // all of them visible.
      if(eslesen==0) return;
      // Unlinked ids are merged into samba_ui_native. The current list is split, trimmed, cleared
      // of empties and deduplicated, so "3, 5" plus 5 and 7 gives "3,5,7".
      List<string> gizlenecek = T.All("SELECT id FROM entity_screens WHERE IFNULL(samba_id,0)=0").Select(x=>L(x["id"]).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
      if(gizlenecek.Count>0) T.SetSetting("samba_ui_native", string.Join(",", T.Setting("samba_ui_native","").Split(',').Select(v=>v.Trim()).Where(v=>v.Length>0).Concat(gizlenecek).Distinct()));
      Log.Write("["+T.Code+"] SambaPOS ekran numaralari: "+eslesen+" ekran eslesti, "+gizlenecek.Count+" onceki ekran gizlendi");
    }
    /// <summary>
    /// Returns source screen id to local screen id for each written screen. varlik converts source
    /// entity ids to local ones, and panolar decides whether dashboard and custom screens are
    /// written.
    /// </summary>
    static Dictionary<long,long> SambaEkranlariniYaz(TenantDb T, Dictionary<string,object> tb, Dictionary<long,long> entityTypeMap, Func<long,long> varlik, bool panolar){
      Dictionary<long,long> screenMap = new Dictionary<long,long>();
      List<Dictionary<string,object>> items = Rows(tb,"EntityScreenItems");
      List<Dictionary<string,object>> maps = Rows(tb,"EntityScreenMaps");
      List<long> tumDepartmentlar = Rows(tb,"Departments").Select(x=>L(x["Id"])).ToList();
      foreach(Dictionary<string,object> r in Rows(tb,"EntityScreens")){
        long sourceId = L(r["Id"]);
        long sambaType = L(r["EntityTypeId"]); long targetType=0;
        // Screens whose entity type was not imported are skipped. Type 0 is kept, with target type
        // 0.
        if(sambaType>0 && !entityTypeMap.TryGetValue(sambaType,out targetType)) continue;
        string mode = EkranModu(L(r["DisplayMode"]),targetType);
        if(!panolar && (mode=="dashboard" || mode=="custom")) continue;
        // Only maps with Visibility 0 count toward the department list.
        List<Dictionary<string,object>> m = maps.Where(x=>L(x["EntityScreenId"])==sourceId && L(x["Visibility"])==0).ToList();
        // DepartmentId 0 stands for all departments in the package. For example, maps for
        // departments 0 and 4 give every package department id.
        List<long> deps = m.Any(x=>L(x["DepartmentId"])==0)?tumDepartmentlar:m.Select(x=>L(x["DepartmentId"])).Distinct().ToList();
        // No visible map gives the single department -1.
        if(m.Count==0) deps=new List<long>{-1};
        // Header stays null when the key is absent or null, leaving button_header NULL rather than
        // "".
        object header = J.Has(r,"ButtonHeader") && r["ButtonHeader"]!=null ? S(r["ButtonHeader"]) : null;
        // Lookup by samba_id first, then by an unlinked screen with the same name, type and ticket
        // type. A repeated import therefore updates the same row instead of adding another.
        Dictionary<string,object> row = T.Get("SELECT id FROM entity_screens WHERE samba_id=?",sourceId);
        if(row==null) row = T.Get("SELECT id FROM entity_screens WHERE IFNULL(samba_id,0)=0 AND name=? AND IFNULL(type_id,0)=? AND IFNULL(ticket_type_id,0)=?",S(r["Name"]),targetType,L(r["TicketTypeId"]));
        long screenId;
        if(row==null){
          screenId = T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments,state_filter,layout,bg,samba_id,button_header) VALUES(?,?,?,?,?,?,?,?,?,?,?,?)", S(r["Name"]), targetType, L(r["TicketTypeId"]), mode, L(r["ColumnCount"]), L(r["SortOrder"]), string.Join(",",deps), S(r["StateFilter"]), S(r["Layout"]), Color(r["BackgroundColor"]), sourceId, header);
        } else {
          screenId = L(row["id"]);
          T.Run("UPDATE entity_screens SET name=?,type_id=?,ticket_type_id=?,mode=?,columns=?,sort=?,departments=?,state_filter=?,layout=?,bg=?,samba_id=?,button_header=? WHERE id=?", S(r["Name"]), targetType, L(r["TicketTypeId"]), mode, L(r["ColumnCount"]), L(r["SortOrder"]), string.Join(",",deps), S(r["StateFilter"]), S(r["Layout"]), Color(r["BackgroundColor"]), sourceId, header, screenId);
          // Old entity links are cleared so that items removed at the source don't stay on the
          // screen.
          T.Run("DELETE FROM screen_entities WHERE screen_id=?", screenId);
        }
        screenMap[sourceId]=screenId;
        foreach(Dictionary<string,object> x in items.Where(x=>L(x["EntityScreenId"])==sourceId && L(x["EntityId"])>0)){
          // Source entities that varlik maps to 0 or less were not imported, so their items are
          // left out.
          long eid=varlik(L(x["EntityId"]));
          if(eid>0) T.InsertIgnore("screen_entities", new[]{"screen_id","entity_id"}, new[]{"screen_id","entity_id","sort"}, screenId, eid, L(x["SortOrder"]));
        }
      }
      return screenMap;
    }
    /// <summary>
    /// Hides every screen outside sambadan except those whose ticket type id equals one of the two
    /// built-in ticket type settings. Empty settings are left out of that comparison. Returns how
    /// many ids were appended, counting ones already listed.
    /// </summary>
    static int OncekiEkranlariGizle(TenantDb T, HashSet<long> sambadan){
      List<string> bizim = new[]{T.Setting("yerlesik_tt_paket",""), T.Setting("yerlesik_tt_gelal","")}.Where(x=>x.Length>0).ToList();
      List<long> kapat = T.All("SELECT id, ticket_type_id FROM entity_screens").Where(x=>!bizim.Contains(S(x["ticket_type_id"]))).Select(x=>L(x["id"])).Where(x=>!sambadan.Contains(x)).ToList();
      if(kapat.Count>0) T.SetSetting("samba_ui_native", string.Join(",", T.Setting("samba_ui_native","").Split(',').Select(v=>v.Trim()).Where(v=>v.Length>0).Concat(kapat.Select(x=>x.ToString(System.Globalization.CultureInfo.InvariantCulture))).Distinct()));
      return kapat.Count;
    }
    /// <summary>
    /// Copies program settings under a "ps_" prefix and skips empty names. When ustune is false,
    /// existing keys keep their values. Returns the number of settings written.
    /// </summary>
    static int ProgramAyarlari(TenantDb T, Dictionary<string,object> tb, bool ustune){
      int say=0;
      foreach(Dictionary<string,object> r in Rows(tb,"ProgramSettingValues")){
        string ad=S(r["Name"]); if(ad.Length==0) continue;
        if(!ustune && T.Get("SELECT k FROM settings WHERE k=?","ps_"+ad)!=null) continue;
        T.SetSetting("ps_"+ad,S(r["Value"])); say++;
      }
      return say;
    }
    static Dictionary<string,object> HamTablolar(TenantDb T, params string[] tablolar){
      Dictionary<string,object> r=new Dictionary<string,object>();
      // Each requested table maps to the parsed data of its samba_cfg rows in id order. A table
      // with no rows gets an empty list.
      foreach(string t in tablolar) r[t]=T.All("SELECT data FROM samba_cfg WHERE tbl=? ORDER BY id",t).Select(x=>(object)J.Parse(S(x["data"]))).ToList();
      return r;
    }
  }
}
