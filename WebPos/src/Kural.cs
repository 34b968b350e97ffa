/*
 * Evaluates configured point-of-sale rules for a ticket. Per tenant, Get loads rule, map,
 * container, action and command rows from samba_cfg into a cached Cache. Fire picks the rules for
 * an event name, filters them by context maps and constraints, and runs each matching rule's
 * action containers through Exec. Constraint and parameter text is resolved by ExpandBlocks
 * against a field dictionary built by Data, which also carries the TenantDb under DbKey so blocks
 * can query the database. Actions that raise further events call Fire again on the same RuleCtx,
 * and its Depth counter bounds that recursion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    // Uygulama kuralları motoru. Kurallar (SortOrder, Id) sırasıyla olay adına (EventName) göre çalışır;
    // RuleConstraints ve EventConstraints ("Alan;Operator;Değer#...") sağlanmalı, bağlam eşlemeleri
    // (AppRuleMaps, 0 = joker) sınırlar. ActionContainers eylemleri sırayla çalıştırır; eylemin kendi
    // koşulu CustomConstraint'ten gelir. Desteklenmeyen eylemler günlüğe yazılıp atlanır.
    public static class Kural
    {
        /// <summary>
        /// Keyed by TenantDb.Code. An entry lives until Invalidate removes it, so changes to
        /// samba_cfg are seen only after that.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Cache> _cache =
            new ConcurrentDictionary<string, Cache>();
        /// <summary>
        /// Turkish culture, used only for DATE and TIME block formatting.
        /// </summary>
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        /// <summary>
        /// Snapshot of one tenant's rule configuration. Each list holds the parsed JSON data column
        /// of the samba_cfg rows for one tbl value.
        /// </summary>
        private class Cache
        {
            public List<Dictionary<string, object>> Rules, Maps, Containers, Actions, Commands, CmdMaps;
            /// <summary>
            /// Actions indexed by Id, so Fire can look up each container's action.
            /// </summary>
            public Dictionary<long, Dictionary<string, object>> ActionById;
            /// <summary>
            /// Set when any action row has type MarkTicketAsClosed; RulesCloseTickets returns it.
            /// </summary>
            public bool HasClosingRule;
        }

        /// <summary>
        /// Dropping the entry makes the next Get call reload every table for the tenant.
        /// </summary>
        public static void Invalidate(string tenant) { Cache c; _cache.TryRemove(tenant, out c); }
        /// <summary>
        /// Rows come back in id order, and each data column is parsed from JSON into a dictionary.
        /// </summary>
        private static List<Dictionary<string, object>> Raw(TenantDb db, string tbl) =>
            db.All("SELECT data FROM samba_cfg WHERE tbl=? ORDER BY id", tbl)
              .Select(r => J.DD(J.Parse(Convert.ToString(r["data"])))).ToList();

        // İmport edilmiş işletmede kurallar yalnızca "Samba kuralları" ayarı açıkken etkin.
        public static bool SambaKurallariAcik(TenantDb db) =>
            db.Setting("imported_from", "").Length == 0 || db.Setting("samba_kural", "0") == "1";

        /// <summary>
        /// GetOrAdd builds the snapshot lazily on first use per tenant code. Concurrent first calls
        /// may run the factory more than once, but only one result is stored.
        /// </summary>
        private static Cache Get(TenantDb db) => _cache.GetOrAdd(db.Code, _ =>
        {
            // When rules are disabled for an imported tenant, an all-empty snapshot is cached.
            // HasRules is then false and Fire returns at once until Invalidate is called.
            if (!SambaKurallariAcik(db))
                return new Cache { Rules = new List<Dictionary<string, object>>(), Maps = new List<Dictionary<string, object>>(),
                    Containers = new List<Dictionary<string, object>>(), Actions = new List<Dictionary<string, object>>(),
                    Commands = new List<Dictionary<string, object>>(), CmdMaps = new List<Dictionary<string, object>>(),
                    ActionById = new Dictionary<long, Dictionary<string, object>>() };
            // Rules are pre-sorted by SortOrder, then Id, and this sets the run order in Fire.
            // Missing or non-numeric values count as 0 through L.
            var c = new Cache { Rules = Raw(db, "AppRules").OrderBy(r => L(r, "SortOrder")).ThenBy(r => L(r, "Id")).ToList(),
                Maps = Raw(db, "AppRuleMaps"), Containers = Raw(db, "ActionContainers"),
                Actions = Raw(db, "AppActions"), Commands = Raw(db, "AutomationCommands"), CmdMaps = Raw(db, "AutomationCommandMaps") };
            // If two actions share an Id, the first in samba_cfg id order wins.
            c.ActionById = c.Actions.GroupBy(e => L(e, "Id")).ToDictionary(g => g.Key, g => g.First());
            c.HasClosingRule = c.Actions.Any(f => S(f, "ActionType") == "MarkTicketAsClosed");
            return c;
        });

        /// <summary>
        /// Reads the cached snapshot, so it is false whenever rules are disabled for the tenant.
        /// </summary>
        public static bool HasRules(TenantDb db) => Get(db).Rules.Count > 0;
        // Samba modu yalnız aktarım (import) yapılmış işletmede.
        public static bool SambaMode(TenantDb db) =>
            HasRules(db) && db.Setting("imported_from", "").Length > 0;

        // "Yerleşik" adisyon tipleri (paket / gel-al): bu tiplerde Samba davranışı susturulur.
        public static bool Yerlesik(TenantDb db, long ticketTypeId)
        {
            // A zero or negative type id is never built-in.
            if (ticketTypeId <= 0) return false;
            // The settings hold the id as plain text, so the id is formatted invariantly before
            // comparing; for example, id 12 matches a setting of "12".
            string tid = ticketTypeId.ToString(CultureInfo.InvariantCulture);
            return db.Setting("yerlesik_tt_paket", "") == tid || db.Setting("yerlesik_tt_gelal", "") == tid;
        }
        /// <summary>
        /// A null ticket falls back to the tenant-level mode; otherwise built-in ticket types turn
        /// the mode off.
        /// </summary>
        public static bool SambaMode(TenantDb db, Ticket t) => SambaMode(db) && (t == null || !Yerlesik(db, t.TypeId));

        // Olaya bağlı kuralların verilen alan için tanımladığı kısıt değerleri.
        public static List<string> ConstraintValues(TenantDb db, string evt, string left)
        {
            // The result keeps first-seen order and drops duplicates.
            var outv = new List<string>();
            foreach (var rule in Get(db).Rules.Where(x => S(x, "EventName") == evt))
                try
                {
                    // A rule whose RuleConstraints JSON fails to parse is skipped by the empty
                    // catch. Constraints with an empty R add nothing.
                    foreach (var c in J.LL(J.Parse(S(rule, "RuleConstraints").Length > 0 ? S(rule, "RuleConstraints") : "[]")).Select(J.DD))
                        if (S(c, "L") == left && S(c, "R").Length > 0 && !outv.Contains(S(c, "R"))) outv.Add(S(c, "R"));
                }
                catch { }
            return outv;
        }

        // Etkin kurallar "MarkTicketAsClosed" içeriyorsa adisyonları kurallar kapatır.
        public static bool RulesCloseTickets(TenantDb db) => Get(db).HasClosingRule;

        // Hesap/adisyon fişi dışında bir yazdırma işi çalıştıran kural var mı.
        public static bool RulesPrint(TenantDb db) =>
            Get(db).Actions.Any(x => S(x, "ActionType") == "ExecutePrintJob"
                && !Regex.IsMatch(Lower(S(x, "Parameter")) + " " + S(x, "Parameter").ToLowerInvariant(), "hesap|adisyon|bill|fiş|fis|receipt|makbuz"));

        /// <summary>
        /// Reads a numeric field. Non-finite values become 0, and the cast truncates fractions.
        /// </summary>
        private static long L(Dictionary<string, object> d, string k) { double n = J.Num(d, k); return J.Finite(n) ? (long)n : 0; }
        private static string S(Dictionary<string, object> d, string k) => J.S(d, k);
        /// <summary>
        /// Turkish lowering maps "I" to dotless "ı", unlike invariant lowering, which is why
        /// RulesPrint tests both forms.
        /// </summary>
        private static string Lower(string s) => (s ?? "").ToLower(new CultureInfo("tr-TR"));

        // ---------- bağlam verisi ({:Alan} için) ----------
        public static Dictionary<string, object> Data(RuleCtx c, Dictionary<string, object> extra)
        {
            // Builds the flat field dictionary that constraints, [:Field] references and {TAG}
            // blocks read from. Keys are compared ordinally, so they are case-sensitive.
            var t = c.T; var db = c.Db;
            var d = new Dictionary<string, object>(StringComparer.Ordinal);
            if (t != null)
            {
                // Totals are recalculated first so that RemainingAmount and TicketTotal reflect
                // the current orders.
                Adisyon.Recalc(t);
                var tt = db.Get("SELECT name FROM ticket_types WHERE id=?", t.TypeId);
                var dep = db.Get("SELECT name FROM departments WHERE id=?", t.DepartmentId);
                // TicketNumber is stored as a string, so constraints on it compare as text. The
                // amounts below are decimals and compare numerically.
                d["TicketId"] = t.Id; d["TicketNumber"] = t.Number.ToString(CultureInfo.InvariantCulture);
                d["TicketTypeName"] = tt == null ? "" : Convert.ToString(tt["name"]);
                d["DepartmentName"] = dep == null ? "" : Convert.ToString(dep["name"]);
                // TicketTotal and TotalAmount hold the same value under two names.
                d["RemainingAmount"] = (decimal)t.Remaining; d["TicketTotal"] = (decimal)t.Sum; d["TotalAmount"] = (decimal)t.Sum;
                d["TicketNote"] = t.Note; d["IsClosed"] = t.IsClosed; d["IsLocked"] = t.IsLocked;
                d["OrderCount"] = t.Orders.Count;
                d["TicketQuantitySum"] = (decimal)t.Orders.Sum(o => o.Qty);
                // EntityName and EntityTypeName are overwritten for each entity, so the last
                // entity in the list wins. Per-type names live under "Entity:<type>".
                foreach (var e in t.Entities)
                {
                    d["EntityName"] = e.Name; d["EntityTypeName"] = e.TypeName;
                    d["Entity:" + e.TypeName] = e.Name;
                    // Custom entity JSON is flattened into "EntityData:<type>:<field>" strings.
                    // Unparsable JSON is skipped silently.
                    try { foreach (var kv in J.DD(J.Parse(string.IsNullOrEmpty(e.Custom) ? "{}":e.Custom)))
                        d["EntityData:" + e.TypeName + ":" + kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture); } catch { }
                }
                // Tags and states are keyed by name; for example, a tag Table=5 becomes
                // "TicketTag:Table" -> "5".
                foreach (var tag in t.Tags) d["TicketTag:" + tag.S] = tag.V;
                foreach (var st in t.States) d["TicketState:" + st.S] = st.V;
            }
            d["UserName"] = c.S == null ? "" : c.S.UserName;
            d["UserRoleName"] = c.S == null ? "" : c.S.RoleName;
            // TerminalName is a fixed value here.
            d["TerminalName"] = "Server";
            // The database travels inside the data dictionary under a control-character key that
            // field names cannot collide with, so ExpandBlocks can run queries.
            d[DbKey] = db;
            // Extra entries are applied last and override computed fields that share a key.
            if (extra != null) foreach (var kv in extra) d[kv.Key] = kv.Value;
            return d;
        }

        // ---------- kısıtlar ----------

        private const string DbKey = "\u0001db"; // veri sözlüğünde veritabanını taşır (state bloklarını okumak için)

        /// <summary>
        /// Only boxed numeric types take the numeric path in ConstraintHolds. Numeric strings such
        /// as "150" go through the string switch.
        /// </summary>
        private static bool Numeric(object v) => v is int || v is long || v is double || v is decimal || v is float;
        /// <summary>
        /// Parses via invariant text with any number style. Unparsable input yields 0, so "abc"
        /// compares as 0.
        /// </summary>
        private static decimal Dec(object v) { decimal kn; decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out kn); return kn; }

        /// <summary>
        /// Tests one constraint {L, O, R}. R is always expanded, while L is first looked up as a
        /// field name and is expanded as a template only when no such field exists.
        /// </summary>
        private static bool ConstraintHolds(Dictionary<string, object> data, Dictionary<string, object> c)
        {
            string left = S(c, "L"), op = S(c, "O");
            string right = ExpandBlocks(S(c, "R"), data);
            // A missing field with no blocks expands to its own text; for example, L "Foo" with no
            // such field compares as the literal "Foo".
            object lv = data.ContainsKey(left) ? data[left] : ExpandBlocks(left, data); if (lv == null) lv = "";
            // Numeric example: RemainingAmount 150 with O "Greater" and R "100" gives 150 > 100,
            // which is true. Any operator other than Greater, Less and NotEquals is treated as
            // equality on this path, including Contains and IsNull.
            if (Numeric(lv))
            {
                decimal a = Dec(lv), b = Dec(right);
                switch (op) { case "Greater": return a > b; case "Less": return a < b; case "NotEquals": return a != b; default: return a == b; }
            }
            // Non-numeric values compare as invariant text. Unknown operators, including Equal,
            // fall through to exact string equality.
            string s = Convert.ToString(lv, CultureInfo.InvariantCulture);
            switch (op)
            {
                // IsNull treats whitespace-only text as null.
                case "IsNull": return string.IsNullOrWhiteSpace(s);
                case "IsNotNull": return !string.IsNullOrWhiteSpace(s);
                case "Contains": return s.Contains(right);
                case "Starts": return s.StartsWith(right);
                case "Ends": return s.EndsWith(right);
                // A non-integer R makes LengthEquals false.
                case "LengthEquals": { int n; return int.TryParse(right, out n) && s.Length == n; }
                // An invalid regex pattern counts as no match, so Matches gives false and
                // NotMatches gives true.
                case "Matches": try { return Regex.IsMatch(s, right); } catch { return false; }
                case "NotMatches": try { return !Regex.IsMatch(s, right); } catch { return true; }
                case "NotEquals": return s != right;
                // On text, Greater and Less parse both sides with Dec, so unparsable text acts as
                // 0.
                case "Greater": return Dec(s) > Dec(right);
                case "Less": return Dec(s) < Dec(right);
                // Dates are parsed with the current culture. If either side fails to parse, both
                // After and Before are false.
                case "After": { DateTime x, y; return DateTime.TryParse(s, out x) && DateTime.TryParse(right, out y) && x > y; }
                case "Before": { DateTime x, y; return DateTime.TryParse(s, out x) && DateTime.TryParse(right, out y) && x < y; }
                default: return s == right;
            }
        }

        /// <summary>
        /// Decides whether a rule's RuleConstraints and EventConstraints hold for the given data.
        /// Malformed constraint JSON rejects the rule rather than matching it.
        /// </summary>
        private static bool Satisfies(Dictionary<string, object> rule, Dictionary<string, object> data)
        {
            List<Dictionary<string, object>> cons;
            try { var cs = S(rule, "RuleConstraints"); cons = cs.Length == 0 ? new List<Dictionary<string, object>>()
                : J.LL(J.Parse(cs)).Select(J.DD).ToList(); } catch { return false; }
            // With no constraints, the match mode is ignored and only event constraints apply.
            if (cons.Count > 0)
                switch ((int)L(rule, "ConstraintMatch"))
                {
                    case 1: if (!cons.Any(x => ConstraintHolds(data, x))) return false; break;   // herhangi biri
                    case 2: if (!cons.All(x => ConstraintHolds(data, x))) return false; break;   // tümü
                    case 3: if (!cons.Any(x => !ConstraintHolds(data, x))) return false; break;  // en az biri sağlanmıyor
                    case 4: if (!cons.All(x => !ConstraintHolds(data, x))) return false; break;  // hiçbiri
                    default: // küme tipi: aynı alandaki sınırlamalar herhangi, farklı alanlar hepsi
                        // Example of the default mode: constraints A=1, A=2 and B=x pass when A is
                        // 1 or 2 and B is x.
                        if (!cons.GroupBy(x => S(x, "L")).All(g => g.Any(x => ConstraintHolds(data, x)))) return false; break;
                }
            // EventConstraints text is "Field;Operator;Value" entries joined by "#". A missing
            // value part compares against empty.
            string ec = S(rule, "EventConstraints");
            if (ec.Length > 0)
                foreach (var p in ec.Split('#'))
                {
                    // Entries with fewer than two parts are ignored.
                    var kv = p.Split(';');
                    // Olay kısıtı yalnız alan bağlam verisinde varsa denetlenir.
                    if (kv.Length >= 2 && data.ContainsKey(kv[0]))
                        if (!ConstraintHolds(data, J.Obj("L", kv[0], "O", kv[1] == "Equal" || kv[1] == "=" ? "Equal" : kv[1], "R", kv.Length > 2 ? kv[2] : "")))
                            return false;
                }
            // Reaching this point means every applicable check passed.
            return true;
        }

        /// <summary>
        /// A rule with no AppRuleMaps rows applies everywhere. Otherwise at least one map must
        /// match department, ticket type and role, and a 0 in a map column is a wildcard.
        /// </summary>
        private static bool MapOk(Cache cache, Dictionary<string, object> rule, RuleCtx c)
        {
            var maps = cache.Maps.Where(m => L(m, "AppRuleId") == L(rule, "Id")).ToList();
            if (maps.Count == 0) return true;
            // Without a ticket, department and type are 0, so only maps with 0 in those columns
            // can match; for example, a map with DepartmentId 3 fails.
            long dep = c.T == null ? 0 : c.T.DepartmentId, tt = c.T == null ? 0 : c.T.TypeId;
            long role = c.S == null ? 0 : c.S.RoleId;
            return maps.Any(m => (L(m, "DepartmentId") == 0 || L(m, "DepartmentId") == dep)
                && (L(m, "TicketTypeId") == 0 || L(m, "TicketTypeId") == tt)
                && (L(m, "UserRoleId") == 0 || L(m, "UserRoleId") == role));
        }

        // ---------- ifade/parametre genişletme ----------
        private static string DataValue(Dictionary<string, object> data, string k)
        { object v; return data.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }

        // [:Alan] → {:Alan} (yerel ayar) → {ETİKET:arg} blokları → ayrıntı blokları;
        // metin değişmeyene dek en çok 4 tur.
        private static string ExpandBlocks(string s, Dictionary<string, object> data)
        {
            // Strings with neither "{" nor "[:" are returned untouched, and null becomes "".
            if (string.IsNullOrEmpty(s) || (s.IndexOf('{') < 0 && s.IndexOf("[:", System.StringComparison.Ordinal) < 0)) return s ?? "";
            // [:Field] is replaced once, before the loop, from the data keys. Unknown fields stay
            // as literal text.
            s = Regex.Replace(s, @"\[:([^\]]+)\]", m =>
                data.ContainsKey(m.Groups[1].Value) ? Convert.ToString(data[m.Groups[1].Value], CultureInfo.InvariantCulture) : m.Value);
            // Without a TenantDb in the data, database-backed blocks return empty or stay
            // unresolved.
            var db = data.ContainsKey(DbKey) ? data[DbKey] as TenantDb : null;
            // Repeating lets a block whose output contains another block, or a block nested in a
            // detail-block argument, resolve on a later pass. Four passes cap runaway expansion.
            for (int pass = 0; pass < 4; pass++)
            {
                var before = s;
                // {:Name} reads the "Local:Name" entry; a missing entry becomes empty, not literal
                // text.
                s = Regex.Replace(s, @"\{:([^{}]+)\}", m => DataValue(data, "Local:" + m.Groups[1].Value));
                // Tags must start with an uppercase letter and contain only uppercase letters and
                // spaces, so {:x} and numeric placeholders such as {0} are not matched here.
                s = Regex.Replace(s, @"\{([A-Z][A-Z ]*)(?::([^{}]*))?\}", m =>
                {
                    string tag = m.Groups[1].Value.Trim(), arg = m.Groups[2].Value;
                    switch (tag)
                    {
                        case "TICKET TOTAL": return DataValue(data, "TicketTotal");
                        // Three spellings map to the same remaining amount.
                        case "REMAINING": case "TICKET REMAINING": case "REMAINING TOTAL": return DataValue(data, "RemainingAmount");
                        case "TICKET QUANTITY SUM": return DataValue(data, "TicketQuantitySum");
                        case "TICKET NO": case "TICKET NUMBER": return DataValue(data, "TicketNumber");
                        case "TICKET ID": return DataValue(data, "TicketId");
                        case "TICKET NOTE": return DataValue(data, "TicketNote");
                        case "USER NAME": return DataValue(data, "UserName");
                        case "DATE":
                            // Example: {DATE:yyyy-MM-dd} formats the current time with the Turkish
                            // culture. An invalid format string falls back to dd.MM.yyyy.
                            try { return DateTime.Now.ToString(arg.Length > 0 ? arg : "dd.MM.yyyy", Tr); }
                            catch { return DateTime.Now.ToString("dd.MM.yyyy"); }
                        case "TIME":
                            try { return DateTime.Now.ToString(arg.Length > 0 ? arg : "HH:mm", Tr); }
                            catch { return DateTime.Now.ToString("HH:mm"); }
                        case "TICKET TAG": return DataValue(data, "TicketTag:" + arg);
                        case "TICKET STATE": return DataValue(data, "TicketState:" + arg);
                        case "ENTITY NAME":
                            // {ENTITY NAME:Table} reads that type's entity. With no argument it
                            // returns the last entity's name, and an unknown type gives empty.
                            if (data.ContainsKey("Entity:" + arg)) return DataValue(data, "Entity:" + arg);
                            return arg.Length == 0 ? DataValue(data, "EntityName") : "";
                        // The argument is "Type:Field", split at the first colon; for example,
                        // "Customer:Phone" reads "EntityData:Customer:Phone". No colon, or a
                        // leading colon, gives empty.
                        case "ENTITY DATA":
                            { int i = arg.IndexOf(':'); return i <= 0 ? "" : DataValue(data, "EntityData:" + arg.Substring(0, i) + ":" + arg.Substring(i + 1)); }
                        case "ENTITY STATE BY NAME":
                            { // "{ENTITY STATE BY NAME:Tür.Ad:Durum}"
                              // The pattern takes the type up to the first dot, the entity name
                              // greedily up to the last colon, and the state name after it; for
                              // example, "Table.A:1:Status" yields type Table, name "A:1" and
                              // state Status.
                              var pEsb = Regex.Match(arg, @"^([^.]+)\.(.*):([^:]+)$");
                              if (!pEsb.Success || db == null) return "";
                              var er = db.Get("SELECT s.state FROM entity_states s JOIN entities e ON e.id=s.entity_id JOIN entity_types t ON t.id=e.type_id WHERE t.name=? AND e.name=? AND s.state_name=?",
                                  pEsb.Groups[1].Value, pEsb.Groups[2].Value, pEsb.Groups[3].Value);
                              // When no row matches, the block becomes empty.
                              return er == null ? "" : Convert.ToString(er["state"]);
                            }
                        // Program settings are stored with a "ps_" prefix, the same key that
                        // UpdateProgramSetting writes.
                        case "SETTING": case "GLOBAL SETTING": return db == null ? "" : db.Setting("ps_" + arg, "");
                        // Unlike SETTING, this block is left intact when no database is available.
                        case "REPORT TICKET COUNT": return db == null ? m.Value : Etiket.TicketCount(db, arg).ToString(CultureInfo.InvariantCulture);
                        case "LOCAL SETTING": return DataValue(data, "Local:" + arg);
                        default: return m.Value; // tanımlanmayan {BAŞKA} bloğu olduğu gibi kalır
                    }
                });
                // Ayrıntı blokları ({...|ETİKET}) dengeli olarak çözülür; çözülemeyen olduğu gibi kalır.
                if (db != null) { var before2 = s; s = Etiket.ReplaceBalanced(before2, (tag, arg) => Etiket.IsDetailTag(tag) && !Regex.IsMatch(arg, @"\{(?!\d+\})")
                    ? string.Join(", ", Etiket.Details(db, tag, arg, true).Select(r => string.Join(" ", r))) : null); }
                // Stops early once a pass changes nothing.
                if (s == before) break;
            }
            return s;
        }

        /// <summary>
        /// Expansion without a ticket context: only the extra entries and database-backed blocks
        /// are available.
        /// </summary>
        public static string Expand(TenantDb db, string s, Dictionary<string, object> extra)
        {
            var data = new Dictionary<string, object>(StringComparer.Ordinal) { [DbKey] = db };
            if (extra != null) foreach (var kv in extra) data[kv.Key] = kv.Value;
            return ExpandBlocks(s, data);
        }

        // Eylem parametreleri: JSON nesnesi ya da {Key, Value} dizisi; kap değerleri
        // ("Key=Val#..." ya da "`" ayraçlı) [:Alan] yerine konur, değerler bağlamla genişler.
        private static Dictionary<string, string> Params(Dictionary<string, object> action, string containerValues, Dictionary<string, object> data)
        {
            // Parameter keys come from the action itself. A malformed Parameter JSON yields no
            // parameters at all.
            var map = new Dictionary<string, string>();
            string box = S(action, "Parameter");
            if (box.Length > 0)
                try { var root = J.Parse(box);
                    // In array form, a missing Value becomes empty, and duplicate keys keep the
                    // last entry.
                    if (J.IsArray(root)) foreach (var en in J.LL(root).Select(J.DD)) map[S(en, "Key")] = J.Get(en, "Value") == null ? "" : S(en, "Value");
                    else foreach (var kv in J.DD(root)) map[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture); }
                catch { }
            // Container values are expanded before they are split, so their own fields are
            // substituted first.
            string expanded = ExpandBlocks(containerValues ?? "", data);
            var vals = new Dictionary<string, string>();
            // Without a backtick, "#" separates pairs only when it is followed by "name="; for
            // example, "A=1#B=x#y" gives A "1" and B "x#y".
            var pairs = expanded.IndexOf('`') >= 0 ? expanded.Split('`') : Regex.Split(expanded, @"#(?=[^#=`]+=)");
            // Pairs without "=" or with an empty name are dropped, and a later duplicate name
            // overwrites the earlier one.
            foreach (var p in pairs) { int i = p.IndexOf('='); if (i > 0) vals[p.Substring(0, i)] = p.Substring(i + 1); }
            var res = new Dictionary<string, string>();
            // Only keys defined in the action's Parameter appear in the result. Container values
            // are reachable only through [:Key] references.
            foreach (var kv in map)
            {
                string raw = kv.Value ?? "";
                // Önce [:Alan] (kap değeri, yoksa bağlam), sonra bloklar ve ifadeler çözülür.
                string resolved = Regex.Replace(raw, @"\[:([^\]]+)\]", m => vals.ContainsKey(m.Groups[1].Value) ? vals[m.Groups[1].Value]
                    : (data.ContainsKey(m.Groups[1].Value) ? Convert.ToString(data[m.Groups[1].Value], CultureInfo.InvariantCulture) : ""));
                // Unlike in ExpandBlocks, unknown [:Key] references were emptied just above. The
                // remaining blocks are then expanded and passed through Expr.Blocks.
                res[kv.Key] = Expr.Blocks(ExpandBlocks(resolved, data));
            }
            return res;
        }
        /// <summary>
        /// A missing or null parameter value reads as empty.
        /// </summary>
        private static string P(Dictionary<string, string> p, string k) { string v; return p.TryGetValue(k, out v) ? v ?? "" : ""; }

        // ---------- olay zinciri ----------

        // Bir eylem başka bir olay üretiyorsa o da kendi kuralları üzerinden akar (en çok 6 düzey).
        public static void Fire(RuleCtx c, string evt, Dictionary<string, object> extra)
        {
            // Depth counts nested Fire calls on the same context, and a call that arrives with
            // Depth above 6 does nothing. This bounds chains such as a state update firing
            // TicketStateUpdated, which updates the state again.
            if (c == null || c.Depth > 6) return;
            // "Yerleşik" tipteki adisyonlarda kurallar çalışmaz.
            if (c.T != null && Yerlesik(c.Db, c.T.TypeId)) return;
            var cache = Get(c.Db);
            if (cache.Rules.Count == 0) return;
            var rules = cache.Rules.Where(r => S(r, "EventName") == evt).ToList();
            if (rules.Count == 0) return;
            // Komut değeri "A=B,C=D" biçimindeyse alanlar extra'ya önden yüklenir.
            if (evt == "AutomationCommandExecuted" && extra != null)
            {
                // Example: CommandValue "Mode=Dine, Table=5" adds Mode "Dine" and Table "5" to
                // extra, trimmed, unless those keys already exist. The caller's dictionary is
                // modified in place.
                string cv = Convert.ToString(J.Get(extra, "CommandValue") ?? "", CultureInfo.InvariantCulture);
                if (cv.IndexOf('=') > 0)
                        foreach (var pair in cv.Split(','))
                        {
                            int i = pair.IndexOf('=');
                            if (i > 0) { string k = pair.Substring(0, i).Trim(), v = pair.Substring(i + 1).Trim();
                                if (k.Length > 0 && !extra.ContainsKey(k)) extra[k] = v; }
                        }
            }
            // Incremented before the rules run and restored in finally, even when a PosError
            // escapes.
            c.Depth++;
            try
            {
                foreach (var rule in rules)
                {
                    // Data is rebuilt for each rule, so later rules see ticket changes made by
                    // earlier rules' actions.
                    var data = Data(c, extra);
                    // The map check runs before the constraints are evaluated.
                    if (!MapOk(cache, rule, c) || !Satisfies(rule, data)) continue;
                    c.Log.Add("kural: " + S(rule, "Name"));
                    // Containers run in SortOrder, then Id, order.
                    var cons = cache.Containers.Where(x => L(x, "AppRuleId") == L(rule, "Id"))
                                    .OrderBy(x => L(x, "SortOrder")).ThenBy(x => L(x, "Id")).ToList();
                    foreach (var con in cons)
                    {
                        Dictionary<string, object> act;
                        // A container that points to an unknown action is skipped.
                        if (!cache.ActionById.TryGetValue(L(con, "AppActionId"), out act)) continue;
                        // Eylemin kendi koşulu: [:Alan] ve bloklar çözülüp ifade olarak değerlendirilir.
                        string cc = S(con, "CustomConstraint").Trim();
                        if (cc.Length > 0)
                        {
                            // Each [:Field] in the condition becomes the field's value, or empty.
                            // The text is then expanded and evaluated by Expr.
                            string cn = Regex.Replace(cc, @"\[:([^\]]+)\]", mm =>
                                !Kural.Data(c, extra).ContainsKey(mm.Groups[1].Value) ? ""
                                : Convert.ToString(Kural.Data(c, extra)[mm.Groups[1].Value], CultureInfo.InvariantCulture));
                            string res = ExpandBlocks(cn, Data(c, extra));
                            bool ok;
                            object v = Expr.Eval(Expr.Blocks(res), out ok);
                            // A condition that Expr cannot evaluate is logged with its resolved
                            // text, and the action is skipped rather than run.
                            if (!ok) { c.Log.Add("eylem atlandı (koşul çözülemedi): " + S(act, "Name") + " → " + res); continue; }
                            if (!Expr.Truthy(v)) continue;
                        }
                        // Parameters are built from fresh data, so they reflect the effects of
                        // earlier actions in the same rule.
                        var pars = Params(act, S(con, "ParameterValues"), Data(c, extra));
                        // A PosError propagates to the caller and stops the remaining actions and
                        // rules. Any other exception is logged and the next container runs.
                        try { Exec(c, S(act, "ActionType"), pars, extra); }
                        catch (PosError) { throw; }
                        catch (Exception ex) { c.Log.Add("eylem hatası " + S(act, "ActionType") + ": " + ex.Message); }
                    }
                }
            }
            finally { c.Depth--; }
        }

        // Seçili satırlar (adisyonda olanlar); seçim yoksa allIfNone ile tüm satırlar.
        private static List<TOrder> Targets(RuleCtx c, bool allIfNone)
        {
            // Selected orders are filtered to those still on the ticket, so orders removed earlier
            // are not touched. c.T must be set here.
            if (c.Selected.Count > 0)
                return c.Selected.Where(o => c.T.Orders.Contains(o)).ToList();
            // With no selection, allIfNone chooses between every order and none.
            return allIfNone ? c.T.Orders.ToList() : new List<TOrder>();
        }

        /// <summary>
        /// Tri-state parse: null means the parameter was absent or unrecognised, and the caller
        /// then leaves the property unchanged.
        /// </summary>
        private static bool? Bool(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim().ToLowerInvariant();
            // Accepts English and Turkish words as well as 1 and 0, case-insensitively after
            // trimming.
            if (s == "true" || s == "1" || s == "evet") return true;
            if (s == "false" || s == "0" || s == "hayır" || s == "hayir") return false;
            return null;
        }

        /// <summary>
        /// Runs one action type against the context's ticket and database, using parameters that
        /// are already resolved. Ticket actions such as UpdateTicketState return silently when
        /// there is no ticket or a required parameter is empty, and unknown types are only logged.
        /// </summary>
        private static void Exec(RuleCtx c, string type, Dictionary<string, string> p, Dictionary<string, object> extra)
        {
            var t = c.T; var db = c.Db;
            switch (type)
            {
                case "UpdateTicketState":
                    if (t == null) return;
                    {
                        string sn = P(p, "StateName"), sv = P(p, "State"), cur = P(p, "CurrentState");
                        if (sn.Length == 0) return;
                        var prev = t.State(sn);
                        // With CurrentState given, the update applies only from that state; for
                        // example, CurrentState "New" with State "Paid" does nothing when the
                        // ticket is "Ordered".
                        if (cur.Length > 0 && prev != cur) return;
                        // Skipping an unchanged value avoids firing TicketStateUpdated for a
                        // no-op, which would otherwise re-run its rules.
                        if (prev == sv) return;
                        t.SetState(sn, sv);
                        // The follow-up event carries the previous state, so rules can test the
                        // transition.
                        Fire(c, "TicketStateUpdated", J.Obj("StateName", sn, "State", sv, "PreviousState", prev));
                    }
                    return;
                case "UpdateOrderState":
                    if (t == null) return;
                    {
                        string sn = P(p, "StateName"), sv = P(p, "State"), cur = P(p, "CurrentState"), val = P(p, "StateValue");
                        if (sn.Length == 0) return;
                        // Unlike UpdateOrder, an empty selection here means every order on the
                        // ticket.
                        foreach (var o in Targets(c, true))
                            if (cur.Length == 0 || o.State(sn) == cur) o.SetState(sn, sv, val);
                    }
                    return;
                case "UpdateOrder":
                    if (t == null) return;
                    // Only selected orders are changed; with nothing selected, this action does
                    // nothing.
                    foreach (var o in Targets(c, false))
                    {
                        var cp = Bool(P(p, "CalculatePrice")); if (cp != null) o.CalculatePrice = cp.Value;
                        var di = Bool(P(p, "DecreaseInventory")); if (di != null) o.DecreaseInventory = di.Value;
                        var lk = Bool(P(p, "Locked")); if (lk != null) o.Locked = lk.Value;
                        decimal qn, price;
                        // Quantity applies only when it parses and is positive. Price may be zero
                        // but must parse.
                        if (decimal.TryParse(P(p, "Quantity"), NumberStyles.Any, CultureInfo.InvariantCulture, out qn) && qn > 0) o.Qty = (double)qn;
                        if (decimal.TryParse(P(p, "Price"), NumberStyles.Any, CultureInfo.InvariantCulture, out price) && P(p, "Price").Length > 0) o.Price = (double)price;
                        // An empty PriceTag keeps the existing tag.
                        if (P(p, "PriceTag").Length > 0) o.PriceTag = P(p, "PriceTag");
                    }
                    return;
                case "UpdateEntityState":
                {
                    // Hedef varlık: parametredeki ad, yoksa adisyondaki eşleşen tipteki varlıklar;
                    // CurrentState verilmişse yalnız o durumdakiler.
                    string etn = P(p, "EntityTypeName"), en = P(p, "EntityName"),
                           sn = P(p, "EntityStateName"), sv = P(p, "EntityState"), cur = P(p, "CurrentState");
                    // The state name defaults to "Status", and the value falls back to the State
                    // parameter.
                    if (sn.Length == 0) sn = "Status";
                    if (sv.Length == 0) sv = P(p, "State");
                    var ids = new List<long>();
                    if (en.Length > 0)
                    {
                        // An empty EntityTypeName makes the "?=''" test true, so any type matches.
                        // Only one row is taken.
                        var er = db.Get("SELECT e.id FROM entities e JOIN entity_types et ON et.id=e.type_id WHERE e.name=? AND (?='' OR et.name=?)", en, etn, etn);
                        if (er != null) ids.Add(Convert.ToInt64(er["id"]));
                    }
                    else if (t != null) ids.AddRange(t.Entities.Where(e => etn.Length == 0 || e.TypeName == etn).Select(e => e.EntityId));
                    // Entity states are written directly to the database, keyed by entity and
                    // state name.
                    foreach (var id in ids)
                    {
                        var cr = db.Get("SELECT state FROM entity_states WHERE entity_id=? AND state_name=?", id, sn);
                        // When CurrentState is checked, an entity without the state counts as
                        // empty.
                        if (cur.Length > 0 && (cr == null ? "" : Convert.ToString(cr["state"])) != cur) continue;
                        db.Upsert("entity_states", new[] { "entity_id","state_name" }, new[] { "entity_id","state_name","state" }, id, sn, sv);
                    }
                    return;
                }
                case "UpdateTicketTag":
                {
                    if (t == null) return;
                    string n = P(p, "TagName"), v = P(p, "TagValue");
                    if (n.Length == 0) return;
                    // Any existing tag with this name is removed first, so an empty TagValue just
                    // clears the tag.
                    t.Tags.RemoveAll(x => x.S == n);
                    if (v.Length > 0) t.Tags.Add(new StateV { S = n, V = v });
                    return;
                }
                case "MarkTicketAsClosed":
                    // Closing stamps ClosedAt, and reopening clears it.
                    if (t != null) { t.IsClosed = true; t.ClosedAt = Schema.Now(); }
                    return;
                case "ReopenClosedTicket":
                    if (t != null) { t.IsClosed = false; t.ClosedAt = ""; }
                    return;
                case "LockTicket": if (t != null) t.IsLocked = true; return;
                case "UnlockTicket": if (t != null) t.IsLocked = false; return;
                case "CloseActiveTicket":
                    // Doğrudan kapatmaz; kapatma isteğini arayüze iletir.
                    c.CloseRequested = true; c.UiAdd("closeTicket"); return;
                case "DisplayPaymentScreen":
                    // The payment screen is only requested through the UI queue.
                    c.PaymentRequested = true; c.UiAdd("payment"); return;
                case "CreateTicket": case "DisplayTicket":
                    // CreateTicket passes the ticket type name, while DisplayTicket needs a
                    // non-empty TicketId.
                    if (type == "CreateTicket") c.UiAdd("newTicket", "ticketType", P(p, "TicketTypeName"));
                    else { var ticketId = P(p, "TicketId"); if (ticketId.Length > 0) c.UiAdd("displayTicket", "id", ticketId); }
                    return;
                case "LoadTicket":
                {
                    long lid;
                    // Non-numeric or non-positive ids are ignored.
                    if (!long.TryParse(P(p, "TicketId").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lid) || lid <= 0) return;
                    // Loading the ticket already in context is a no-op.
                    if (t != null && t.Id == lid) return;
                    // Without a ticket, the loaded ticket becomes the context ticket only if it is
                    // still open, and Loaded flags this. A PosError from loading is swallowed.
                    if (t == null)
                    {
                        try
                        {
                            var lt = Adisyon.Load(db, lid);
                            if (!lt.IsClosed) { c.T = lt; c.Loaded = true; }
                        }
                        catch (PosError) { }
                        return;
                    }
                    // With another ticket already in context, the UI is asked to display the
                    // requested one instead.
                    c.UiAdd("displayTicket", "id", lid.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                case "ShowMessage": c.UiAdd("message", "text", P(p, "Message")); return;
                case "AskQuestion":
                    // The command falls back from AutomationCommand to AutomationCommandName.
                    c.UiAdd("question", "text", P(p, "Question"), "buttons", P(p, "Buttons"), "command",
                        P(p, "AutomationCommand").Length > 0 ? P(p, "AutomationCommand") : P(p, "AutomationCommandName"), "description", P(p, "Description"),
                        "timeout", P(p, "InactivityTimeoutSeconds"));
                    return;
                case "ExecuteAutomationCommand":
                {
                    string nm = P(p, "AutomationCommandName"); if (nm.Length == 0) return;
                    // Runs the command's rules immediately as a nested event. "Command Value"
                    // (with a space) takes precedence over CommandValue, while Value always
                    // carries CommandValue.
                    Fire(c, "AutomationCommandExecuted", J.Obj("AutomationCommandName", nm,
                        "CommandValue", P(p, "Command Value").Length > 0 ? P(p, "Command Value") : P(p, "CommandValue"), "Value", P(p, "CommandValue")));
                    return;
                }
                case "ChangeTicketEntity":
                {
                    if (t == null) return;
                    string etn = P(p, "EntityTypeName"), en = P(p, "EntityName");
                    // An unknown entity type name leaves the ticket unchanged.
                    var typeRow = db.Get("SELECT id,name FROM entity_types WHERE name=?", etn);
                    if (typeRow == null) return;
                    long typeId = Convert.ToInt64(typeRow["id"]);
                    // Every entity of that type is removed first, so an empty EntityName just
                    // detaches it.
                    t.Entities.RemoveAll(e => e.TypeId == typeId);
                    if (en.Length > 0)
                    {
                        // The lookup is by exact name within the type and falls back to
                        // App.MusteriNumarayla. If neither finds a row, the type stays detached.
                        var er = db.Get("SELECT id,name,custom FROM entities WHERE type_id=? AND name=?", typeId, en)
                              ?? App.MusteriNumarayla(db, typeId, en);
                        if (er != null) t.Entities.Add(new TEnt { TypeId = typeId, TypeName = Convert.ToString(typeRow["name"]),
                            EntityId = Convert.ToInt64(er["id"]), Name = Convert.ToString(er["name"]), Custom = Convert.ToString(er["custom"]) });
                    }
                    return;
                }
                case "TagOrder": case "UntagOrder":
                {
                    if (t == null) return;
                    string g = P(p, "OrderTagName"), v = P(p, "OrderTagValue");
                    if (g.Length == 0) return;
                    // An unparsable OrderTagPrice becomes 0.
                    decimal pr; decimal.TryParse(P(p, "OrderTagPrice"), NumberStyles.Any, CultureInfo.InvariantCulture, out pr);
                    foreach (var o in Targets(c, false))
                    {
                        // TagOrder removes every tag of the group, which keeps one value per
                        // group. UntagOrder removes only the matching value, or the whole group
                        // when OrderTagValue is empty.
                        o.Tags.RemoveAll(x => x.TagName == g && (v.Length == 0 || x.Tag == v || type == "TagOrder"));
                        // New tags get quantity 1. TagOrder with an empty value only clears the
                        // group.
                        if (type == "TagOrder" && v.Length > 0) o.Tags.Add(new TagV { TagName = g, Tag = v, Price = (double)pr, Qty = 1 });
                    }
                    return;
                }
                case "CancelOrders":
                    // Locked orders stay. The list is materialised so that orders can be removed
                    // from t.Orders while iterating it.
                    if (t != null) foreach (var o in Targets(c, false).Where(o => !o.Locked).ToList()) t.Orders.Remove(o);
                    return;
                case "CancelTicketPayments":
                    // Removes every payment on the ticket.
                    if (t != null) t.Payments.RemoveAll(x => true);
                    return;
                case "PayTicket":
                {
                    if (t == null) return;
                    // Recalculating first makes Remaining current before the amount is capped.
                    Adisyon.Recalc(t);
                    var pt = db.Get("SELECT id,name FROM payment_types WHERE name=?", P(p, "PaymentTypeName"));
                    // Nothing is paid for an unknown payment type, or when nothing remains on the
                    // ticket.
                    if (pt == null || t.Remaining <= 0) return;
                    decimal amt; decimal.TryParse(P(p, "Amount"), NumberStyles.Any, CultureInfo.InvariantCulture, out amt);
                    // Example: with Remaining 80, an empty or 0 Amount pays 80, Amount 100 is
                    // capped to 80, and Amount 30 pays 30.
                    if (amt <= 0) amt = (decimal)t.Remaining;
                    amt = Math.Min(amt, (decimal)t.Remaining);
                    // Tendered equals the amount, so no change is recorded.
                    t.Payments.Add(new TPay { TypeId = Convert.ToInt64(pt["id"]), Name = Convert.ToString(pt["name"]),
                        Amount = (double)amt, Tendered = (double)amt, Date = Schema.Now(), User = c.S == null ? "" : c.S.UserName });
                    // PaymentProcessed runs its own rules with the payment type and the final
                    // amount.
                    Fire(c, "PaymentProcessed", J.Obj("PaymentTypeName", Convert.ToString(pt["name"]), "Amount", amt));
                    return;
                }
                case "UpdateTicketService": case "UpdateTicketCalculation":
                {
                    if (t == null) return;
                    // ServiceName takes precedence over CalculationType when finding the
                    // calc_types row.
                    var ct = db.Get("SELECT * FROM calc_types WHERE name=?", P(p, "ServiceName").Length > 0 ? P(p, "ServiceName") : P(p, "CalculationType"));
                    if (ct == null) return;
                    // Amount overrides the type's default only when the parameter is non-empty and
                    // parses.
                    decimal amt; bool hasAmt = decimal.TryParse(P(p, "Amount"), NumberStyles.Any, CultureInfo.InvariantCulture, out amt) && P(p, "Amount").Length > 0;
                    // There is one calculation per type: an existing one is updated, otherwise a
                    // new one is added.
                    var cl = t.Calcs.FirstOrDefault(x => x.TypeId == Convert.ToInt64(ct["id"]));
                    if (cl == null) { cl = new TCalc { TypeId = Convert.ToInt64(ct["id"]) }; t.Calcs.Add(cl); }
                    cl.Name = Convert.ToString(ct["name"]); cl.Method = Convert.ToInt32(ct["method"]);
                    cl.Amount = hasAmt ? (double)amt : Convert.ToDouble(ct["amount"]);
                    cl.Decrease = Convert.ToInt64(ct["decrease"]) == 1; cl.Sort = Convert.ToInt32(ct["sort"]);
                    return;
                }
                case "ChangeTicketProperties":
                    // An empty TicketNote leaves the note unchanged.
                    if (t != null && P(p, "TicketNote").Length > 0) t.Note = P(p, "TicketNote");
                    return;
                case "UpdateEntityData":
                {
                    string etn = P(p, "EntityTypeName"), en = P(p, "EntityName"), fn = P(p, "FieldName"), fv = P(p, "FieldValue");
                    // The target is the named entity, or else the first ticket entity of the type;
                    // an empty EntityTypeName matches any type.
                    var ent = en.Length > 0 ? db.Get("SELECT e.id,e.custom FROM entities e JOIN entity_types et ON et.id=e.type_id WHERE e.name=? AND (?='' OR et.name=?)", en, etn, etn)
                                            : (t == null ? null : t.Entities.Any(x => etn.Length == 0 || x.TypeName == etn) ? db.Get("SELECT id,custom FROM entities WHERE id=?", t.Entities.First(x => etn.Length == 0 || x.TypeName == etn).EntityId) : null);
                    if (ent == null || fn.Length == 0) return;
                    // The custom data is read, changed and written back as JSON, touching only
                    // FieldName. It updates the database row, not the copy held on the ticket's
                    // entity.
                    var cd = J.DD(J.Parse((Convert.ToString(ent["custom"]).Length > 0 ? Convert.ToString(ent["custom"]) : "{}")));
                    cd[fn] = fv; db.Run("UPDATE entities SET custom=? WHERE id=?", J.Str(cd), ent["id"]);
                    return;
                }
                case "UpdateEntityNote":
                {
                    if (t == null) return;
                    string etn = P(p, "EntityTypeName"), note = P(p, "Note");
                    // Notes are written for every ticket entity of the type, or for all entities
                    // when the type is empty.
                    foreach (var e in t.Entities.Where(x => etn.Length == 0 || x.TypeName == etn))
                        db.Run("UPDATE entities SET notes=? WHERE id=?", note, e.EntityId);
                    return;
                }
                case "UpdateProgramSetting":
                {
                    string sn = P(p, "SettingName"), sv = P(p, "SettingValue"), upd = P(p, "UpdateType");
                    if (sn.Length == 0) return;
                    // Settings live under a "ps_" prefix, which {SETTING:...} reads back.
                    string cur = db.Setting("ps_" + sn, "");
                    // Unparsable current or given values count as 0 in the arithmetic.
                    decimal cn; decimal.TryParse(cur, NumberStyles.Any, CultureInfo.InvariantCulture, out cn);
                    decimal sv2; decimal.TryParse(sv, NumberStyles.Any, CultureInfo.InvariantCulture, out sv2);
                    // Example: a stored "5" with Increase "2" stores "7", and with Decrease "2"
                    // stores "3".
                    if (upd == "Increase") { cn += sv2; sv = cn.ToString(CultureInfo.InvariantCulture); }
                    else if (upd == "Decrease") { cn -= sv2; sv = cn.ToString(CultureInfo.InvariantCulture); }
                    else if (upd == "Toggle") sv = cur == sv ? "" : sv;
                    // Toggle clears the setting when it already equals the value and sets it
                    // otherwise. Any other UpdateType stores the value as given.
                    db.SetSetting("ps_" + sn, sv);
                    return;
                }
                case "ExecutePrintJob":
                {
                    string job = P(p, "PrintJobName"); if (job.Length == 0) return;
                    // orderState is "Name=State", which is just "=" when both are empty. ticketId
                    // is 0 when there is no ticket.
                    c.UiAdd("print", "job", job, "ticketId", t == null ? 0 : t.Id,
                        "orderState", P(p, "OrderStateName") + "=" + P(p, "OrderState"));
                    // The job name is also recorded on the context's Prints list.
                    c.Prints.Add(job);
                    return;
                }
                case "AddTask":
                {
                    string ty = P(p, "TaskTypeName"); if (ty.Length == 0) return;
                    // Özel alanlar "A=B,C=D" biçiminde gelir, JSON olarak saklanır.
                    var sq = new Dictionary<string, object>();
                    // Commas split only before another "key=", so "A=1,2,B=3" yields A "1,2" and B
                    // "3".
                    foreach (var kv in Regex.Split(P(p, "CustomFields"), @",(?=\s*[^,=]+=)")) { int i = kv.IndexOf('='); if (i > 0) sq[kv.Substring(0, i).Trim()] = kv.Substring(i + 1).Trim(); }
                    // StartDate defaults to now, and Completed is false unless it parses as true.
                    db.Insert("INSERT INTO tasks(type,identifier,name,content,state,custom,start_date,end_date,completed,created_at,user) VALUES(?,?,?,?,?,?,?,?,?,?,?)",
                        ty, P(p, "Identifier"), P(p, "Name"), P(p, "Content"), P(p, "State"), J.Str(sq),
                        P(p, "StartDate").Length > 0 ? P(p, "StartDate") : Schema.Now(), P(p, "EndDate"),
                        (Bool(P(p, "Completed")) ?? false) ? 1 : 0, Schema.Now(), c.S == null ? "" : c.S.UserName);
                    // Tür başına yalnız son 2000 görev kalır.
                    db.Run("DELETE FROM tasks WHERE type=? AND id NOT IN (SELECT id FROM tasks WHERE type=? ORDER BY id DESC LIMIT 2000)", ty, ty);
                    // Tells the caller that tasks were modified.
                    c.TasksChanged = true;
                    return;
                }
                case "SetWidgetValue":
                    c.UiAdd("widget", "name", P(p, "WidgetName"), "value", P(p, "Value"));
                    return;
                case "NavigateModule":
                    c.UiAdd("navigate", "module", P(p, "ModuleName"), "parameter", P(p, "Parameter"));
                    return;
                // Unknown action types are logged and skipped.
                default:
                    c.Log.Add("desteklenmeyen eylem: " + type);
                    return;
            }
        }

        // ---------- tuş komutları ----------
        public static List<object> Commands(TenantDb db)
        {
            // Builds the button list for the UI from the cached AutomationCommands and their maps,
            // ordered by SortOrder, then Id.
            var cache = Get(db);
            return cache.Commands.OrderBy(x => L(x, "SortOrder")).ThenBy(x => L(x, "Id")).Select(cmd =>
            {
                // Each command carries all of its maps unfiltered; department, role and ticket
                // type are passed along rather than checked here.
                var maps = cache.CmdMaps.Where(m => L(m, "AutomationCommandId") == L(cmd, "Id")).Select(m => (object)J.Obj(
                    "onTicket", J.Get(m, "DisplayOnTicket"), "onOrders", J.Get(m, "DisplayOnOrders"),
                    "onPayment", J.Get(m, "DisplayOnPayment"), "underTicket", J.Get(m, "DisplayUnderTicket"),
                    "underTicket2", J.Get(m, "DisplayUnderTicket2"), "dep", L(m, "DepartmentId"), "role", L(m, "UserRoleId"),
                    "ticketType", L(m, "TicketTypeId"), "enabled", S(m, "EnabledStates"), "visible", S(m, "VisibleStates"))).ToList();
                // HTML-like tags are stripped from the header, and an empty result falls back to
                // the command name.
                string h = Regex.Replace(S(cmd, "ButtonHeader"), @"<[^>]+>", "").Trim();
                return (object)J.Obj("name", S(cmd, "Name"), "header", h.Length > 0 ? h : S(cmd, "Name"),
                    "color", Aktarma.Color(J.Get(cmd, "Color")), "values", S(cmd, "Values"),
                    "confirm", L(cmd, "ConfirmationType"), "clearSelection", J.Get(cmd, "ClearSelection"), "maps", maps);
            }).ToList();
        }
    }
}
