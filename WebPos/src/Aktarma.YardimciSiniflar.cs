/*
 * Helpers for importing printer and department settings from source row dictionaries.
 * YaziciAktarimi holds state shared across calls: its printers map, job-to-mapping lookup and
 * counters must be set before its methods run. It classifies print jobs as kitchen or bill jobs by
 * name patterns and by whether a mapping reaches a printer that GercekYaziciMi accepts. It also
 * turns printer rows into ids, inserting new rows when needed. DepartmanSecici picks department
 * ids for a ticket type through screen mappings with fallbacks, BiletTuruKosulu is a ticket-type
 * match predicate, and SambaAktarimi only carries fields.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WebPos
{
    public static partial class Aktarma
    {
        private sealed partial class YaziciAktarimi
        {
            // YazicilariAktar'ın yakaladığı değerler.
            public TenantDb T;
            /// <summary>
            /// Source printer rows keyed by their Id; a mapping whose PrinterId is absent here
            /// never counts as reaching a real printer.
            /// </summary>
            public Dictionary<long, Dictionary<string, object>> printers;
            public List<Dictionary<string, object>> mevcut;
            /// <summary>
            /// Cache from trimmed share name to printer id, filled by YaziciKimligi so each share
            /// is found or inserted once; keys are compared case-sensitively.
            /// </summary>
            public Dictionary<string, long> cihazYazici;
            public Dictionary<string, int> cagri;
            /// <summary>
            /// portYazici counts inserted port printers, sira supplies the next sort value and
            /// eklenen counts inserted rows.
            /// </summary>
            public int portYazici, sira, eklenen;
            public Func<long, List<Dictionary<string, object>>> isinEslemeleri;
            static bool gercek(Dictionary<string, object> p) { return GercekYaziciMi(p); }
            bool gercekYaziciVar(long jid) { return GercekYaziciEslemesiVar(jid); }
            static string sade(string s) { return MusteriAyristir.Sade(s); }

            public bool GercekYaziciEslemesiVar(long jid)
            {
                // True as soon as one mapping of the job points to a known printer that
                // GercekYaziciMi accepts; false for a job with no mappings.
                return isinEslemeleri(jid).Exists(delegate(Dictionary<string, object> m) { Dictionary<string, object> prow; return printers.TryGetValue(L(m["PrinterId"]), out prow) && gercek(prow); });
            }

            public int CagriYontemi(Dictionary<string, object> j)
            {
                int yontem;
                // Print jobs that no ExecutePrintJob action names get 0 (cagri counts those actions).
                return cagri.TryGetValue(S(j["Name"]), out yontem) ? yontem : 0;
            }

            public bool MutfakYazicisiMi(Dictionary<string, object> j)
            {
                // All three tests must hold: the name as returned by sade matches a kitchen or
                // order word, matches none of the excluded words, and the job has a real printer
                // mapping.
                return Regex.IsMatch(sade(S(j["Name"])), "mutfa|kitchen|siparis|order")
                    && !Regex.IsMatch(sade(S(j["Name"])), "^not |not yolla|ekran|sms|yeniden")
                    && gercekYaziciVar(L(j["Id"]));
            }

            public int UrunEslemeSayisi(Dictionary<string, object> j)
            {
                // Counts only mappings that name a menu item group (non-blank after trimming) or a
                // positive menu item id, so mappings for the whole menu are left out.
                return isinEslemeleri(L(j["Id"])).FindAll(delegate(Dictionary<string, object> m) { return S(m["MenuItemGroupCode"]).Trim().Length > 0 || L(m["MenuItemId"]) > 0; }).Count;
            }

            public bool HesapYazicisiMi(Dictionary<string, object> j)
            {
                // Same shape as the kitchen test, with bill words to include and a longer
                // exclusion list; a name containing both a bill word and "mutfa" is not a bill
                // printer.
                return Regex.IsMatch(sade(S(j["Name"])), "hesap|adisyon|bill|receipt")
                    && !Regex.IsMatch(sade(S(j["Name"])), "mutfa|sms|txt|pdf|izleme|etiket|cekmece|wifi|iban|sira|rapor")
                    && gercekYaziciVar(L(j["Id"]));
            }

            public long YaziciKimligi(Dictionary<string, object> p)
            {
                string share = S(p["ShareName"]).Trim();
                long id;
                // A share already resolved in this run returns its cached id without touching the
                // database.
                if (cihazYazici.TryGetValue(share, out id)) return id;
                // Reuses an existing printer whose device equals the share, ignoring case and
                // surrounding spaces.
                Dictionary<string, object> bulunan = mevcut.Find(delegate(Dictionary<string, object> x) { return string.Equals(S(x["device"]).Trim(), share, StringComparison.OrdinalIgnoreCase); });
                if (bulunan != null)
                {
                    id = L(bulunan["id"]);
                }
                else
                {
                    // PrinterType 3 or a share such as COM1 or lpt2 marks a port printer; it is
                    // inserted with active set to 0.
                    bool port = L(p["PrinterType"]) == 3 || Regex.IsMatch(share, @"^(COM|LPT)\d+$", RegexOptions.IgnoreCase);
                    if (port) portYazici++;
                    int genislik = (int)L(p["CharsPerLine"]);
                    // Widths outside 24..64 become 42; for example CharsPerLine 80 is stored as
                    // 42, while 48 stays 48.
                    if (genislik < 24 || genislik > 64) genislik = 42;
                    id = T.Insert("INSERT INTO printers(name,device,width,copies,active,departments,sort,station) VALUES(?,?,?,?,?,?,?,?)",
                        new object[] { Alfa.J.Clip(S(p["Name"]) + " (" + share + ")", 80), share, genislik, 1, port ? 0 : 1, "", sira++, "" });
                    eklenen++;
                }
                // Caches found, reused and inserted ids alike.
                cihazYazici[share] = id;
                return id;
            }

            public bool EslemeGercekYaziciya(Dictionary<string, object> m)
            {
                // Same check as EslemeGercekYaziciyaMi, applied to a single mapping row.
                Dictionary<string, object> prow; return printers.TryGetValue(L(m["PrinterId"]), out prow) && gercek(prow);
            }

            public bool EslemeGercekYaziciyaMi(Dictionary<string, object> x)
            {
                Dictionary<string, object> p; return printers.TryGetValue(L(x["PrinterId"]), out p) && gercek(p);
            }
        }

        private sealed class DepartmanSecici
        {
            public List<Dictionary<string, object>> types;
            public List<Dictionary<string, object>> sourceScreens;
            public List<Dictionary<string, object>> screenMaps;
            public List<Dictionary<string, object>> departments;
            public HashSet<long> departmentIds;

            public HashSet<long> DepartmanlariSec(long ticketTypeId)
            {
                HashSet<long> screenIds = new HashSet<long>(sourceScreens.FindAll(delegate(Dictionary<string, object> r) { return L(r["TicketTypeId"]) == ticketTypeId; }).ConvertAll(delegate(Dictionary<string, object> r) { return L(r["Id"]); }));
                List<Dictionary<string, object>> mappings = screenMaps.FindAll(delegate(Dictionary<string, object> r) { return screenIds.Contains(L(r["EntityScreenId"])) && L(r["Visibility"]) == 0; });
                // A visible mapping with DepartmentId 0 selects every department, returned as a
                // new copy of departmentIds.
                if (mappings.Exists(delegate(Dictionary<string, object> r) { return L(r["DepartmentId"]) == 0; })) return new HashSet<long>(departmentIds);
                // Otherwise keeps only mapped department ids that exist in departmentIds.
                HashSet<long> selected = new HashSet<long>(mappings.ConvertAll(delegate(Dictionary<string, object> r) { return L(r["DepartmentId"]); }).FindAll(departmentIds.Contains));
                if (selected.Count > 0) return selected;
                // Falls back to departments whose TicketTypeId matches; these are not checked
                // against departmentIds. If none match, all department ids are returned.
                HashSet<long> ordered = new HashSet<long>(departments.FindAll(delegate(Dictionary<string, object> r) { return L(r["TicketTypeId"]) == ticketTypeId; }).ConvertAll(delegate(Dictionary<string, object> r) { return L(r["Id"]); }));
                return ordered.Count > 0 ? ordered : new HashSet<long>(departmentIds);
            }

            public Dictionary<string, object> VarlikTuru(Dictionary<string, object> r)
            {
                Dictionary<string, object> hit = null;
                // Returns the first type whose Id equals the row's EntityTypeId, or null when none
                // does.
                foreach (var t in types) if (L(t["Id"]) == L(r["EntityTypeId"])) { hit = t; break; }
                return hit;
            }
        }

        private sealed class BiletTuruKosulu
        {
            public long ticketTypeId;

            public bool TurEslesir(Dictionary<string, object> r)
            {
                // Lets a ticket type id be captured in an object whose method serves as a list
                // filter.
                return L(r["TicketTypeId"]) == ticketTypeId;
            }
        }

        private sealed partial class SambaAktarimi
        {
            /// <summary>
            /// Plain public fields with no logic; each is set and read directly.
            /// </summary>
            public TenantDb T;
            public Dictionary<string, object> sum;
            public Dictionary<string, object> me;
            public Dictionary<long, long> entityTypeMap;
            public Dictionary<long, long> entityMap;
            public Dictionary<long, long> entityScreenMap;
            public Dictionary<string, object> tb;
            public HashSet<string> selected;
            public bool includeCustomers;
            public bool nativeUi;
            public string sourceKey;
            public string backupId;
            public bool ham;
        }
    }
}
