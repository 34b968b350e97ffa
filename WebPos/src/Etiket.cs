/*
 * Expands report tags against a tenant database: it counts tickets, builds detail rows for
 * tickets, orders or payments, and renders stored custom report templates into sections. Every
 * path starts with Suzgec, which parses the filter into key/value pairs, and Adisyonlar, which
 * loads the tickets of a date range or work period with their entities and keeps those that Uyar
 * accepts for every pair. Details then picks the order or payment rows of those tickets, applies
 * the keys only they understand, reads fields through Alan, and groups and sums rows before
 * formatting. CustomReport walks a template line by line, sending plain text through Kural.Expand
 * and detail-only lines through Details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    // SambaPOS rapor etiketleri: {REPORT TICKET COUNT:süzgeç}, ayrıntı blokları
    // ({REPORT TICKET|ORDER|PAYMENT DETAILS:alanlar[:süzgeç][::biçim]}) ve özel raporlar (samba_cfg CustomReports).
    // Süzgeç "(Anahtar=Değer)" parçalarından oluşur: TT (adisyon tipi), D (bölüm), TS.Ad (adisyon durumu),
    // TG.Ad (adisyon etiketi), E / E.Tip (varlık), U (kullanıcı), IsClosed, Start/End (tarih aralığı),
    // siparişte M (ürün), MG (grup kodu), OS.Ad (sipariş durumu), ödemede PT (ödeme tipi).
    // Aralık verilmezse açık çalışma dönemi (yoksa son dönem) sayılır.
    public static class Etiket
    {
        /// <summary>
        /// Used only for money formatting in Yaz.
        /// </summary>
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");
        static readonly string[] Ayrinti = { "REPORT TICKET DETAILS", "REPORT ORDER DETAILS", "REPORT PAYMENT DETAILS" };
        /// <summary>
        /// These readers turn null and DBNull into 0 or an empty string, so empty columns never
        /// throw during conversion.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }

        /// <summary>
        /// The match is trimmed but case-sensitive.
        /// </summary>
        public static bool IsDetailTag(string tag) { return Ayrinti.Contains((tag ?? "").Trim()); }

        // {ETİKET:arg} bloklarını iç içe süslü parantezleri sayarak bulur; repl null dönerse blok olduğu gibi kalır.
        public static string ReplaceBalanced(string s, Func<string, string, string> repl)
        {
            // Text without any brace is returned unchanged; null comes back as an empty string.
            if (string.IsNullOrEmpty(s) || s.IndexOf('{') < 0) return s ?? "";
            var sb = new StringBuilder(); int i = 0;
            while (i < s.Length)
            {
                int bas = s.IndexOf('{', i);
                if (bas < 0) { sb.Append(s, i, s.Length - i); break; }
                sb.Append(s, i, bas - i);
                int derinlik = 0, j = bas;
                // Depth counting finds the matching close: in "{A:{B}}" the inner pair goes to
                // depth 2 and back, and j stops on the outer closing brace.
                for (; j < s.Length; j++) { if (s[j] == '{') derinlik++; else if (s[j] == '}' && --derinlik == 0) break; }
                // An unbalanced block copies the rest of the text verbatim.
                if (j >= s.Length) { sb.Append(s, bas, s.Length - bas); break; }
                // The tag must start with an uppercase letter and hold only uppercase letters and
                // spaces; the argument is everything after the first colon, newlines included.
                // Example: "{REPORT TICKET COUNT:(TT=Masa)}" gives tag "REPORT TICKET COUNT" and
                // argument "(TT=Masa)".
                var m = Regex.Match(s.Substring(bas + 1, j - bas - 1), @"^([A-Z][A-Z ]*?)\s*(?::([\s\S]*))?$");
                string r = m.Success ? repl(m.Groups[1].Value, m.Groups[2].Value) : null;
                // Replaced text is not rescanned, so braces inside a replacement stay as they are.
                if (r != null) { sb.Append(r); i = j + 1; }
                // Etiket olmayan blokta içteki bloklar yine aranır.
                else if (!m.Success) { sb.Append('{'); i = bas + 1; }
                else { sb.Append(s, bas, j - bas + 1); i = j + 1; }
            }
            return sb.ToString();
        }

        // ---------- süzgeç ----------
        static List<KeyValuePair<string, string>> Suzgec(string f)
        {
            var l = new List<KeyValuePair<string, string>>();
            f = (f ?? "").Trim();
            // The parenthesised form wins when present, and its values cannot contain parentheses;
            // only without any "(K=V)" part is the text split on commas, e.g. "TT=Masa,D=Salon".
            var ms = Regex.Matches(f, @"\(([^=()]+)=([^()]*)\)");
            IEnumerable<string> parts = ms.Count > 0 ? ms.Cast<Match>().Select(m => m.Groups[1].Value + "=" + m.Groups[2].Value) : f.Split(',');
            // Parts without '=' or with an empty key are dropped; duplicate keys are all kept, so
            // each one must match.
            foreach (var p in parts) { int i = p.IndexOf('='); if (i > 0) l.Add(new KeyValuePair<string, string>(p.Substring(0, i).Trim(), p.Substring(i + 1).Trim())); }
            return l;
        }
        static bool Esit(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// States and tags are stored as a JSON array of objects with "s"/"v" (or "S"/"V") keys;
        /// this returns the value of the first entry whose name equals ad exactly, and an empty
        /// string on no match or unparsable JSON.
        /// </summary>
        static string Durum(string json, string ad)
        {
            try { foreach (var x in J.LL(J.Parse(string.IsNullOrEmpty(json) ? "[]" : json)).Select(J.DD)) if ((J.Has(x, "s") ? J.S(x, "s") : J.S(x, "S")) == ad) return J.Has(x, "v") ? J.S(x, "v") : J.S(x, "V"); }
            catch { }
            return "";
        }

        /// <summary>
        /// One ticket row with its entity rows attached.
        /// </summary>
        class Satir { public Dictionary<string, object> R; public List<Dictionary<string, object>> Varliklar = new List<Dictionary<string, object>>(); }

        // Süzgeçten geçen adisyon satırları (tip/bölüm adları ve varlıklarıyla).
        static List<Satir> Adisyonlar(TenantDb db, List<KeyValuePair<string, string>> f)
        {
            // Only the first Start and the first End are used.
            string bas = f.Where(x => Esit(x.Key, "Start")).Select(x => x.Value).FirstOrDefault(), bit = f.Where(x => Esit(x.Key, "End")).Select(x => x.Value).FirstOrDefault();
            string sql = "SELECT t.id,t.number,t.date,t.total,t.paid,t.remaining,t.is_closed,t.note,t.states,t.tags,t.last_modified_user,IFNULL(tt.name,'') AS tname,IFNULL(d.name,'') AS dname FROM tickets t LEFT JOIN ticket_types tt ON tt.id=t.ticket_type_id LEFT JOIN departments d ON d.id=t.department_id WHERE ";
            List<Dictionary<string, object>> rows;
            if (!string.IsNullOrEmpty(bas) || !string.IsNullOrEmpty(bit))
                rows = db.All(sql + "t.date>=? AND t.date<? ORDER BY t.id", bas ?? "", string.IsNullOrEmpty(bit) ? "9999" : bit);
            else
            {
                // Without a range, take the newest open work period, else the newest one; with
                // none, wp_id 0 is queried.
                var wp = db.Get("SELECT id FROM work_periods WHERE end_at IS NULL ORDER BY id DESC LIMIT 1") ?? db.Get("SELECT id FROM work_periods ORDER BY id DESC LIMIT 1");
                rows = db.All(sql + "t.wp_id=? ORDER BY t.id", wp == null ? 0 : L(wp["id"]));
            }
            var list = rows.Select(r => new Satir { R = r }).ToList();
            if (list.Count == 0) return list;
            var by = list.ToDictionary(x => L(x.R["id"]));
            // All entities are loaded in one query; the IN list holds only numeric ids taken from
            // the rows just read.
            foreach (var e in db.All("SELECT te.ticket_id,te.name,IFNULL(et.name,'') AS tname FROM ticket_entities te LEFT JOIN entity_types et ON et.id=te.type_id WHERE te.ticket_id IN (" + string.Join(",", by.Keys) + ")"))
            { Satir x; if (by.TryGetValue(L(e["ticket_id"]), out x)) x.Varliklar.Add(e); }
            // A ticket survives only if every filter pair passes.
            return list.Where(x => f.All(k => Uyar(x, k.Key, k.Value))).ToList();
        }

        static bool Uyar(Satir x, string k, string v)
        {
            var r = x.R;
            // The range was already applied in the SQL.
            if (Esit(k, "Start") || Esit(k, "End")) return true;
            if (Esit(k, "TT") || Esit(k, "TY") || Esit(k, "TicketType")) return Esit(S(r["tname"]), v);
            if (Esit(k, "D") || Esit(k, "DN") || Esit(k, "Department")) return Esit(S(r["dname"]), v);
            if (Esit(k, "U") || Esit(k, "User")) return Esit(S(r["last_modified_user"]), v);
            // A value of "true" in any case, or "1", asks for closed tickets; any other value asks
            // for open ones.
            if (Esit(k, "IsClosed")) return (L(r["is_closed"]) == 1) == (Esit(v, "true") || v == "1");
            if (k.StartsWith("TS.", StringComparison.OrdinalIgnoreCase)) return Esit(Durum(S(r["states"]), k.Substring(3)), v);
            if (k.StartsWith("TG.", StringComparison.OrdinalIgnoreCase)) return Esit(Durum(S(r["tags"]), k.Substring(3)), v);
            if (Esit(k, "E") || Esit(k, "EN")) return x.Varliklar.Any(e => Esit(S(e["name"]), v));
            if (k.StartsWith("E.", StringComparison.OrdinalIgnoreCase)) return x.Varliklar.Any(e => Esit(S(e["tname"]), k.Substring(2)) && Esit(S(e["name"]), v));
            // Because unknown keys pass, order and payment keys are applied later, and a
            // misspelled key silently filters nothing.
            return true; // sipariş/ödeme anahtarları aşağıda
        }

        public static long TicketCount(TenantDb db, string filter)
        {
            return Adisyonlar(db, Suzgec(filter)).Count;
        }

        // ---------- ayrıntılar ----------
        // bicim: tutar alanları Türkçe para biçimiyle ("1.234,50"), değilse "1234.5"; adetler hep "3" / "2.5".
        public static IEnumerable<IEnumerable<string>> Details(TenantDb db, string tag, string arg, bool bicim)
        {
            tag = (tag ?? "").Trim(); arg = arg ?? "";
            // The "::" format is cut off first, so the format may itself contain single colons.
            // Example: "T.Number,T.Total:(TT=Masa)::{0} - {1}" gives fields T.Number and T.Total,
            // filter "(TT=Masa)" and format "{0} - {1}".
            string fmt = null; int ff = arg.IndexOf("::", StringComparison.Ordinal);
            if (ff >= 0) { fmt = arg.Substring(ff + 2); arg = arg.Substring(0, ff); }
            int c = arg.IndexOf(':');
            var alanlar = (c < 0 ? arg : arg.Substring(0, c)).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            var f = Suzgec(c < 0 ? "" : arg.Substring(c + 1));
            var tks = Adisyonlar(db, f);
            var kayit = new List<Func<string, object>>();
            // "0" keeps the IN clause valid when no ticket passed the filter.
            string ids = tks.Count == 0 ? "0" : string.Join(",", tks.Select(x => L(x.R["id"])));
            var adisyonById = tks.ToDictionary(x => L(x.R["id"]));
            if (tag == "REPORT TICKET DETAILS")
                foreach (var x in tks) kayit.Add(a => Alan(x, null, null, a));
            else if (tag == "REPORT ORDER DETAILS")
            {
                bool durumlu = f.Any(k => k.Key.StartsWith("OS.", StringComparison.OrdinalIgnoreCase));
                foreach (var o in db.All("SELECT ticket_id,name,portion,qty,price,calculate_price,group_code,states,note,user,date FROM orders WHERE ticket_id IN (" + ids + ") ORDER BY ticket_id,id"))
                {
                    // Orders whose GStatus is Void are skipped unless the filter names some OS.
                    // key.
                    if (!durumlu && Durum(S(o["states"]), "GStatus") == "Void") continue;
                    // Here only M, MG and OS.* keys can reject an order; all other keys pass.
                    if (!f.All(k => (!Esit(k.Key, "M") || Esit(S(o["name"]), k.Value)) && (!Esit(k.Key, "MG") || Esit(S(o["group_code"]), k.Value))
                        && (!k.Key.StartsWith("OS.", StringComparison.OrdinalIgnoreCase) || Esit(Durum(S(o["states"]), k.Key.Substring(3)), k.Value)))) continue;
                    // The lookup cannot miss, because orders were fetched only for these ticket
                    // ids.
                    var x = adisyonById[L(o["ticket_id"])];
                    kayit.Add(a => Alan(x, o, null, a));
                }
            }
            else if (tag == "REPORT PAYMENT DETAILS")
                foreach (var p in db.All("SELECT ticket_id,name,amount,date,user FROM payments WHERE ticket_id IN (" + ids + ") ORDER BY ticket_id,id"))
                {
                    if (!f.All(k => !Esit(k.Key, "PT") || Esit(S(p["name"]), k.Value))) continue;
                    var x = adisyonById[L(p["ticket_id"])];
                    kayit.Add(a => Alan(x, null, p, a));
                }
            else return new List<List<string>>();
            // ".Sum"/".Count" ile biten alanlar toplanır; diğer alanlar gruplar (ilk görülme sırasıyla).
            Func<string, bool> topla = a => a.EndsWith(".Sum", StringComparison.Ordinal) || a.EndsWith(".Count", StringComparison.Ordinal);
            var gruplar = new List<KeyValuePair<string, object[]>>(); var idx = new Dictionary<string, int>();
            foreach (var k in kayit)
            {
                // A .Count field contributes 1.0; a .Sum field contributes the number of its base
                // field, e.g. "O.Total.Sum" reads "O.Total", with non-numeric values counting 0;
                // other fields keep their raw value.
                var hucre = alanlar.Select(a => topla(a) ? (a.EndsWith(".Count") ? 1.0 : Sayi(k(a.Substring(0, a.LastIndexOf('.'))))) : k(a)).ToArray();
                // Without any aggregate field every record becomes its own row.
                if (!alanlar.Any(topla)) { gruplar.Add(new KeyValuePair<string, object[]>("", hucre)); continue; }
                // The group key joins the formatted non-aggregate cells with a control character,
                // so neighbouring values cannot merge into the same key.
                string anahtar = string.Join("\u0001", alanlar.Select((a, i) => topla(a) ? "" : Yaz(hucre[i], false)));
                int gi;
                if (!idx.TryGetValue(anahtar, out gi)) { idx[anahtar] = gruplar.Count; gruplar.Add(new KeyValuePair<string, object[]>(anahtar, hucre)); continue; }
                var g = gruplar[gi].Value;
                // Sums add into the first row of the group. Example: with "O.Name,O.Quantity.Sum",
                // two orders of one item with 2 and 3 give one row with 5.
                for (int i = 0; i < alanlar.Count; i++) if (topla(alanlar[i])) g[i] = (double)g[i] + (double)hucre[i];
            }
            return gruplar.Select(g =>
            {
                // Money formatting applies only when bicim is set and the field name matches Para.
                var cells = g.Value.Select((v, i) => Yaz(v, bicim && Para.IsMatch(alanlar[i]))).ToList();
                if (fmt == null) return (IEnumerable<string>)cells;
                // With a format, the row collapses into one string built from its cells; an
                // invalid format string is returned literally.
                try { return new List<string> { string.Format(CultureInfo.InvariantCulture, fmt, cells.Cast<object>().ToArray()) }; }
                catch (FormatException) { return new List<string> { fmt }; }
            }).ToList();
        }

        static readonly Regex Para = new Regex(@"(Total|Amount|Price|Paid|Remaining)(\.Sum)?$");
        /// <summary>
        /// Longs such as ticket numbers are widened; strings and anything else count as 0.
        /// </summary>
        static double Sayi(object v) { return v is double ? (double)v : v is long ? (long)v : 0; }
        static string Yaz(object v, bool bicim)
        {
            // Example: 1234.5 gives "1.234,50" with bicim and "1234.5" without; 2.456 gives
            // "2.46".
            if (v is double) return bicim ? ((double)v).ToString("#,0.00", Tr) : Math.Round((double)v, 2).ToString("0.##", CultureInfo.InvariantCulture);
            return S(v);
        }

        // Alan değeri: T.* adisyon, O.* sipariş, P.* ödeme; TS.Ad / TG.Ad / E.Tip de kullanılabilir.
        static object Alan(Satir x, Dictionary<string, object> o, Dictionary<string, object> p, string a)
        {
            var r = x.R;
            // The prefix is the text before the first dot, defaulting to T: "TS.Masa" gives prefix
            // TS and name Masa, while "Number" reads as T.Number.
            int i = a.IndexOf('.'); string onek = i < 0 ? "T" : a.Substring(0, i), ad = i < 0 ? a : a.Substring(i + 1);
            switch (onek)
            {
                case "TS": return Durum(S(r["states"]), ad);
                case "TG": return Durum(S(r["tags"]), ad);
                // All entities of that type are joined with commas; none gives an empty string.
                case "E": return string.Join(", ", x.Varliklar.Where(e => Esit(S(e["tname"]), ad)).Select(e => S(e["name"])));
                case "O":
                    if (o == null) return "";
                    switch (ad)
                    {
                        case "MenuItemName": case "Name": return S(o["name"]);
                        case "PortionName": case "Portion": return S(o["portion"]);
                        case "Quantity": case "Qty": return D(o["qty"]);
                        case "Price": return D(o["price"]);
                        // Orders with calculate_price 0 count as 0; otherwise quantity times
                        // price, e.g. 2.5 × 4 = 10, rounded to two decimals.
                        case "Total": case "ExactTotal": return L(o["calculate_price"]) == 0 ? 0.0 : Math.Round(D(o["qty"]) * D(o["price"]), 2);
                        case "GroupCode": case "MenuGroupName": return S(o["group_code"]);
                        case "User": return S(o["user"]);
                        case "Date": return S(o["date"]);
                        case "Note": return S(o["note"]);
                        // Any other order field name is read as the order state of that name.
                        default: return Durum(S(o["states"]), ad);
                    }
                case "P":
                    if (p == null) return "";
                    switch (ad)
                    {
                        case "Name": case "PaymentType": case "PaymentTypeName": return S(p["name"]);
                        case "Amount": return D(p["amount"]);
                        case "Date": return S(p["date"]);
                        case "User": return S(p["user"]);
                        default: return "";
                    }
                // Covers T and any unrecognised prefix.
                default:
                    switch (ad)
                    {
                        case "Id": return L(r["id"]);
                        case "Number": case "TicketNumber": return L(r["number"]);
                        case "Date": return S(r["date"]);
                        case "TotalAmount": case "Total": return D(r["total"]);
                        case "PaidAmount": case "Paid": return D(r["paid"]);
                        case "RemainingAmount": case "Remaining": return D(r["remaining"]);
                        case "Note": case "TicketNote": return S(r["note"]);
                        case "TicketTypeName": case "TicketType": return S(r["tname"]);
                        case "DepartmentName": case "Department": return S(r["dname"]);
                        case "User": return S(r["last_modified_user"]);
                        case "Entities": return string.Join(", ", x.Varliklar.Select(e => S(e["name"])));
                        default: return "";
                    }
            }
        }

        // ---------- özel rapor ----------
        // Şablon satırları: "[Başlık:1,1]" yeni bölüm, ">" ile başlayan satır başlık hücreleri, diğerleri "|" ayraçlı satırlar.
        // Yalnız bir ayrıntı bloğundan oluşan satır, bloğun her satırını ayrı rapor satırı yapar.
        public static object CustomReport(TenantDb db, string name, Dictionary<string, object> locals)
        {
            // Takes the first CustomReports entry whose Name matches exactly, in id order.
            var rep = db.All("SELECT data FROM samba_cfg WHERE tbl='CustomReports' ORDER BY id").Select(r => J.DD(J.Parse(S(r["data"])))).FirstOrDefault(d => J.S(d, "Name") == name);
            if (rep == null) throw new PosError(404, "Rapor bulunamadı: " + name);
            var bolumler = new List<object>();
            Dictionary<string, object> bol = null;
            // Creates a new section, makes it current and appends it to the result.
            Func<Dictionary<string, object>> yeni = () => { bol = J.Obj("title", "", "widths", new List<object>(), "header", new List<object>(), "rows", new List<object>()); bolumler.Add(bol); return bol; };
            foreach (var ham in J.S(rep, "Template").Replace("\r", "").Split('\n'))
            {
                var satir = ham.TrimEnd();
                if (satir.Trim().Length == 0) continue;
                // A line like "[Title:1,2]" opens a section; the title is expanded and the widths
                // follow the colon.
                var bm = Regex.Match(satir.Trim(), @"^\[([^\]:]*)(?::([^\]]*))?\]$");
                if (bm.Success)
                {
                    yeni(); bol["title"] = Kural.Expand(db, bm.Groups[1].Value.Trim(), locals);
                    // Width parts that do not parse as numbers become 1.
                    bol["widths"] = bm.Groups[2].Value.Split(',').Select(w => w.Trim()).Where(w => w.Length > 0).Select(w => (object)SutunGenisligi(w)).ToList();
                    continue;
                }
                // Lines before any section line get an untitled section.
                if (bol == null) yeni();
                if (satir.StartsWith(">"))
                { bol["header"] = Kural.Expand(db, satir.TrimStart('>'), locals).Split('|').Select(h => (object)h.Trim()).ToList(); continue; }
                var tek = Regex.Match(satir.Trim(), @"^\{([A-Z][A-Z ]*?):([\s\S]*)\}$");
                // The line counts as a single detail block only if removing balanced blocks leaves
                // nothing, so "{REPORT ORDER DETAILS:...} x" or two adjacent blocks fall through
                // to plain expansion.
                if (tek.Success && IsDetailTag(tek.Groups[1].Value) && ReplaceBalanced(satir.Trim(), (a, b) => "") == "")
                {
                    // The argument is expanded first, so filters can use variables; money
                    // formatting is on, and each cell is split again on '|', so a format like
                    // "{0}|{1}" yields two columns.
                    foreach (var r in Details(db, tek.Groups[1].Value, Kural.Expand(db, tek.Groups[2].Value, locals), true))
                        ((List<object>)bol["rows"]).Add(r.SelectMany(h => h.Split('|')).Cast<object>().ToList());
                    continue;
                }
                ((List<object>)bol["rows"]).Add(Kural.Expand(db, satir, locals).Split('|').Select(h => (object)h.Trim()).ToList());
            }
            return J.Obj("name", J.S(rep, "Name"), "page", J.S(rep, "PageName"), "sections", bolumler);
        }
        /// <summary>
        /// Invalid widths fall back to 1, e.g. "x" gives 1 and "2.5" gives 2.5.
        /// </summary>
        static double SutunGenisligi(string w) { double d; return double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 1; }
    }
}
