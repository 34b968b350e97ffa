using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;

namespace WebPos
{
    // MimeroPOS-mantığı içe aktarım ve dışa aktarma.
    public static partial class Aktarma
    {
        static readonly string[] BackupTables = { "settings", "roles", "users", "ticket_types", "departments",
            "menu_items", "portions", "portion_prices", "screen_menus", "sm_categories", "sm_items",
            "tag_groups", "tags", "tag_maps", "ticket_tag_groups", "entity_types", "entities", "entity_screens",
            "screen_entities", "calc_types", "calc_selectors", "payment_types", "states", "entity_states",
            "samba_cfg" };

        static readonly byte[] BackupEntropy = Encoding.UTF8.GetBytes("MimeroPOS-import-backup-v1");

    // MimeroPOS-mantığı veritabanının tamamen içeri alınması (geri yükleme).
    static readonly string[] Own = { "settings", "roles", "users", "ticket_types", "departments", "menu_items",
      "portions", "portion_prices", "screen_menus", "sm_categories", "sm_items",
      "tag_groups", "tags", "tag_maps", "ticket_tag_groups", "entity_types", "entities", "entity_screens",
      "screen_entities", "calc_types", "calc_selectors", "payment_types", "states", "entity_states",
      "samba_cfg" };

    public static Dictionary<string, object> Export(Session s)
    {
      s.Need("manage", "dışa aktarma");
      var tables = new Dictionary<string, object>();
      foreach (string t in Own)
        tables[t] = s.T.All("SELECT * FROM " + t).Cast<object>().ToList();
      return Alfa.J.Obj("format", "ensaripos-v1", "source", "MimeroPOS Gelişmiş Web 2.9.4",
                   "exportedAt", Schema.Now(), "tenant", s.T.Code, "tables", tables);
    }

    static Dictionary<string, object> ImportOwn(Session s, Dictionary<string, object> tb)
    {
      TenantDb T = s.T;
      var sum = new Dictionary<string, object>();
      // The caller's name and PIN are read before users is wiped, so a login with that PIN can be
      // made again.
      var me = T.Get("SELECT name,pin FROM users WHERE id=?", s.UserId);
      // Caller-ID settings are read before the restore deletes the settings table, so this
      // installation's own values survive it.
      var callerSettings = T.All("SELECT k,v FROM settings WHERE k LIKE 'callerid%'")
                            .ToDictionary(r => S(r["k"]), r => S(r["v"]), StringComparer.Ordinal);
      T.Tx(() => {
        foreach (string name in Own)
        {
          // A table absent from the payload keeps its current rows; a present but empty one is
          // left empty.
          if (!tb.ContainsKey(name)) continue;
          T.Run("DELETE FROM " + name);
          var rows = Rows(tb, name);
          foreach (var r in rows)
          {
            // Incoming caller-ID rows are dropped; the values saved above are written back after
            // the loop.
            if (name == "settings" && Alfa.J.S(r, "k").StartsWith("callerid")) continue;
            // Only lowercase letter and underscore keys become column names, because they are
            // joined straight into the SQL text; other keys are ignored.
            var cols = r.Keys.Where(k => System.Text.RegularExpressions.Regex.IsMatch(k, "^[a-z_]+$")).ToList();
            // A row with no usable column is skipped, yet it still counts in the total for its
            // table.
            if (cols.Count == 0) continue;
            T.Run("INSERT INTO " + name + "(" + string.Join(",", cols) + ") VALUES(" +
                  string.Join(",", cols.Select(c => "?")) + ")", cols.Select(c => r[c]).ToArray());
          }
          sum[name] = rows.Count;
        }
        foreach (var c in callerSettings) T.SetSetting(c.Key, c.Value);
        // Geri yüklemeden sonra bile iş sahibi PIN'iyle yönetici girişi bulunmalıdır.
        if (me != null)
        {
          var role = T.Get("SELECT id FROM roles WHERE is_admin=1 ORDER BY id LIMIT 1");
          // With no admin role left after the restore, a "Yönetici" role with every permission is
          // created.
          long rid = role == null ? T.Insert("INSERT INTO roles(name,is_admin,perms) VALUES('Yönetici',1,?)", Seed.AllPerms) : L(role["id"]);
          // A restored user holding the same PIN is promoted to the admin role and activated
          // instead of adding a duplicate.
          var ux = T.Get("SELECT id FROM users WHERE pin=?", S(me["pin"]));
          if (ux == null) T.Insert("INSERT INTO users(name,pin,role_id,active) VALUES(?,?,?,1)", S(me["name"]) + " (MimeroPOS)", S(me["pin"]), rid);
          else T.Run("UPDATE users SET role_id=?,active=1 WHERE id=?", rid, L(ux["id"]));
        }
        return 0;
      });
      return sum;
    }

    static long qy(Dictionary<string, object> r) { return L(r["Id"]); }
    static bool qz(Dictionary<string, object> p)
    {
      long t = L(p["PrinterType"]); string sh = S(p["ShareName"]).Trim();
      // Printer types 4 and 6, and empty or "." share names, count as not printable.
      return t != 4 && t != 6 && sh.Length > 0 && sh != ".";
    }
    static bool rb(Dictionary<string, object> a) { return S(a["ActionType"]) == "ExecutePrintJob"; }
    /// <summary>
    /// Names starting with "_" rank 1, the others 0.
    /// </summary>
    static int rd(Dictionary<string, object> j) { return S(j["Name"]).StartsWith("_") ? 1 : 0; }
    static int rf(Dictionary<string, object> j) { return S(j["Name"]).Length; }
    static bool rg(Dictionary<string, object> m) { return L(m["TicketTypeId"]) > 0; }
    static bool rh(Dictionary<string, object> m) { return L(m["TicketTypeId"]) <= 0; }
    static int ri(Dictionary<string, object> x) { return L(x["TicketTypeId"]) > 0 ? 1 : 0; }
    static int rj(Dictionary<string, object> x) { return L(x["DepartmentId"]) > 0 ? 1 : 0; }

    internal static Dictionary<string, object> ImportSamba(Session s, Dictionary<string, object> tb,
        HashSet<string> selected, bool includeCustomers, bool nativeUi, string sourceKey,
        string backupId, bool ham = true)
    {
      TenantDb T = s.T;
      var sum = new Dictionary<string, object>();
      var me = T.Get("SELECT name,pin FROM users WHERE id=?", s.UserId);
      var entityTypeMap = new Dictionary<long, long>();
      var entityMap = new Dictionary<long, long>();
      var entityScreenMap = new Dictionary<long, long>();
      T.Tx(() =>
      {
        // A source key that already has a batch is imported again over clean ground: its earlier
        // tickets and work periods are deleted first, inside the same transaction.
        if (sourceKey != null && T.Get("SELECT id FROM samba_import_batches WHERE source_key=?", sourceKey) != null)
          DeleteImportedHistory(T, sourceKey);
        return 0;
      });
      return sum;
    }

    static void DeleteImportedHistory(TenantDb T, string sourceKey)
    {
      // Tickets are taken newest target id first; every imported ticket of this source key is
      // removed, whatever batch created it.
      var tickets = T.All("SELECT target_id FROM samba_imported_tickets WHERE source_key=? ORDER BY target_id DESC", sourceKey)
        .Select(r => L(r["target_id"])).ToList();
      foreach (long id in tickets)
      {
        T.Run("DELETE FROM payments WHERE ticket_id=?", id);
        T.Run("DELETE FROM calculations WHERE ticket_id=?", id);
        T.Run("DELETE FROM orders WHERE ticket_id=?", id);
        T.Run("DELETE FROM ticket_entities WHERE ticket_id=?", id);
        T.Run("DELETE FROM tickets WHERE id=?", id);
      }
      foreach (var r in T.All("SELECT target_id FROM samba_imported_periods WHERE source_key=?", sourceKey))
        T.Run("DELETE FROM work_periods WHERE id=?", L(r["target_id"]));
      // The tracking rows go only after the tickets and periods they point to are deleted, since
      // those targets are found through them.
      T.Run("DELETE FROM samba_imported_tickets WHERE source_key=?", sourceKey);
      T.Run("DELETE FROM samba_imported_periods WHERE source_key=?", sourceKey);
      T.Run("DELETE FROM samba_import_batches WHERE source_key=?", sourceKey);
    }

    static void CreateNativeScreens(TenantDb T, Dictionary<string, object> tb, Dictionary<long, long> entityTypeMap)
    {
      var types = Rows(tb, "EntityTypes");
      var aTypes = Rows(tb, "EntityTypeAssignments");
      var allTypes = Rows(tb, "TicketTypes");
      var sourceScreens = Rows(tb, "EntityScreens");
      var screenMaps = Rows(tb, "EntityScreenMaps");
      var departments = Rows(tb, "Departments").OrderBy(r => L(r["SortOrder"])).ToList();
      var departmentIds = new HashSet<long>(departments.Select(r => L(r["Id"])));
      // Only assignments whose department is in the Departments list count; assignments naming any
      // other department are ignored.
      Func<long, HashSet<long>> departmentsOf = tid => new HashSet<long>(aTypes.Where(a => L(a["TicketTypeId"]) == tid)
                                                          .Select(a => L(a["DepartmentId"])).Where(departmentIds.Contains));
      long customerType = 0; long courierType = 0;
      foreach (var r in types)
      {
        // Entity types without a mapping are never picked; the first mapped customer and courier
        // types win, later ones are ignored.
        if (entityTypeMap.TryGetValue(L(r["Id"]), out long mapped))
        {
          if (IsCustomerType(r) && customerType == 0) customerType = mapped;
          if (Regex.IsMatch(S(r["Name"]) + " " + S(r["EntityName"]), "paketçi|paketci|kurye|courier", RegexOptions.IgnoreCase) && courierType == 0) courierType = mapped;
        }
      }
      foreach (var d in departments)
      {
        long depId = L(d["Id"]); string depName = S(d["Name"]);
        foreach (var t in allTypes.OrderBy(r => L(r["SortOrder"])))
        {
          long tid = L(t["Id"]);
          if (!departmentsOf(tid).Contains(depId)) continue;
          string tname = S(t["Name"]);
          bool isPaket = Regex.IsMatch(tname, "paket|delivery", RegexOptions.IgnoreCase);
          bool isGel = Regex.IsMatch(tname, "gel.?al|pickup", RegexOptions.IgnoreCase);
          var assigned = aTypes.Where(a => L(a["TicketTypeId"]) == tid)
              .OrderBy(a => L(a["SortOrder"]))
              .Select(a => types.FirstOrDefault(e => L(e["Id"]) == L(a["EntityTypeId"])))
              .Where(e => e != null).ToList();
          int sortOrder = 0;
          foreach (var r in assigned)
          {
            // Customer and courier types get their own screens below, so here only other mapped
            // types (tables and similar) get grid screens.
            if (IsCustomerType(r)
                || Regex.IsMatch(S(r["Name"]) + " " + S(r["EntityName"]), "paketçi|paketci|kurye|courier", RegexOptions.IgnoreCase)
                || !entityTypeMap.TryGetValue(L(r["Id"]), out long mappedType)) continue;
            // Table-like types share the label "Masalar"; others use their entity name, falling
            // back to the type name.
            string label = Regex.IsMatch(S(r["Name"]) + " " + S(r["EntityName"]), "masa|table", RegexOptions.IgnoreCase) ? "Masalar" : S(r["EntityName"]);
            if (label.Length == 0) label = S(r["Name"]);
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES(?,?,?,'grid',8,?,?)", depName + " · " + label, mappedType, tid, sortOrder++, depId.ToString(CultureInfo.InvariantCulture));
          }
          if (isPaket)
          {
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES(?,?,?,'paket',0,?,?)", "Paket Servis", courierType, tid, sortOrder++, depId.ToString(CultureInfo.InvariantCulture));
            if (customerType > 0)
            {
              // Fixed sort values 90–92 place these screens after the grid screens, which count up
              // from 0.
              T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                  "VALUES('Müşteri Ara',?,?, 'search',0,?,?)", customerType, tid, 90, depId.ToString(CultureInfo.InvariantCulture));
              T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                  "VALUES('Gelen Aramalar',?,?, 'calls',0,?,?)", customerType, tid, 91, depId.ToString(CultureInfo.InvariantCulture));
            }
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES('Paketçi Hesabı',?,?, 'couriers',0,?,?)", courierType, tid, 92, depId.ToString(CultureInfo.InvariantCulture));
          }
          else if (customerType > 0)
          {
            // A non-pickup ticket type that already has a grid screen gets no customer search
            // screen; pickup types always get one named "Gel Al".
            if (!isGel && assigned.Any(e => !IsCustomerType(e)
                && !Regex.IsMatch(S(e["Name"]) + " " + S(e["EntityName"]), "paketçi|paketci|kurye|courier", RegexOptions.IgnoreCase)))
              continue;
            T.Insert("INSERT INTO entity_screens(name,type_id,ticket_type_id,mode,columns,sort,departments) " +
                "VALUES(?,?,?,'search',0,?,?)", isGel ? "Gel Al" : tname, customerType, tid, sortOrder, depId.ToString(CultureInfo.InvariantCulture));
          }
        }
      }
    }
  }
}
