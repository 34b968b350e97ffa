/*
 * Supplies small predicates, key selectors and id lookups over source rows held as string-keyed
 * dictionaries, for use in the import's filtering, sorting and id translation. The static helpers
 * each read one column through Aktarma.S, Aktarma.L or Aktarma.B, and throw KeyNotFoundException
 * if the row lacks that key. The instance lookups translate source ids through entityMap and
 * entityTypeMap. The nested classes keep a row or id in public fields so that their methods can be
 * passed as filters, and those fields must be set before the methods are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebPos
{
    public static partial class Aktarma
    {
        private sealed partial class SambaAktarimi {
            /// <summary>
            /// For any row, exactly one of HasNoPriceTag and HasPriceTag is true, since both test
            /// the same string length.
            /// </summary>
            private static bool HasNoPriceTag(Dictionary<string, object> x) {
                return Aktarma.S(x["PriceTag"]).Length == 0;
            }

            private static bool HasPriceTag(Dictionary<string, object> x) {
                return Aktarma.S(x["PriceTag"]).Length > 0;
            }

            private static long SortKey(Dictionary<string, object> x) {
                return Aktarma.L(x["SortOrder"]);
            }

            private static string NameKey(Dictionary<string, object> x) {
                return Aktarma.S(x["Name"]);
            }

            private static long IdOf(Dictionary<string, object> x) {
                return Aktarma.L(x["Id"]);
            }

            private static long IdKey(Dictionary<string, object> x) {
                return Aktarma.L(x["Id"]);
            }

            /// <summary>
            /// Reads the lowercase "id" key rather than "Id", so it suits rows whose columns use
            /// that spelling.
            /// </summary>
            private static long LocalIdOf(Dictionary<string, object> x) {
                return Aktarma.L(x["id"]);
            }

            /// <summary>
            /// Returns 0 for a source id missing from entityMap. For example, if 7 was never
            /// mapped, the result is 0, which IsPositive then rejects.
            /// </summary>
            public long MapEntity(long kaynakId) {
                long hedef;
                return entityMap.TryGetValue(kaynakId, out hedef) ? hedef : 0L;
            }

            private static long SortOrderOf(Dictionary<string, object> x) {
                return Aktarma.L(x["SortOrder"]);
            }

            /// <summary>
            /// Uses the row's EntityTypeId as the source key, and yields 0 when that type has no
            /// mapping.
            /// </summary>
            public long MapEntityType(Dictionary<string, object> x) {
                long hedef;
                return entityTypeMap.TryGetValue(Aktarma.L(x["EntityTypeId"]), out hedef) ? hedef : 0L;
            }

            private static bool IsPositive(long id) {
                return id > 0L;
            }

            private static long CalculationTypeIdOf(Dictionary<string, object> x) {
                return Aktarma.L(x["CalculationType_Id"]);
            }

            private static string NameOf(Dictionary<string, object> x) {
                return Aktarma.S(x["Name"]);
            }

            /// <summary>
            /// Does a case-insensitive substring test on either word, so "Paket Adisyon" and
            /// "TICKETS" both count.
            /// </summary>
            private static bool IsTicketType(Dictionary<string, object> x) {
                return Aktarma.S(x["Name"]).IndexOf("Adisyon", StringComparison.OrdinalIgnoreCase) >= 0
                    || Aktarma.S(x["Name"]).IndexOf("Ticket", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            internal sealed class PortionMatch {
                public SambaAktarimi owner;
                public long pid;

                public bool Matches(Dictionary<string, object> x) {
                    return Aktarma.L(x["MenuItemPortionId"]) == pid;
                }
            }

            internal sealed class TagGroupMatch {
                public SambaAktarimi owner;
                public Dictionary<string, object> r;

                public bool Matches(Dictionary<string, object> x) {
                    return Aktarma.L(x["TicketTagGroupId"]) == Aktarma.L(r["Id"]);
                }
            }

            internal sealed class EntityFieldBuilder {
                public SambaAktarimi owner;
                public List<Dictionary<string, object>> fields;
                public HashSet<long> buAktarim;

                /// <summary>
                /// Keeps the visible fields of the entity type whose id matches r["Id"]. A field
                /// whose name contains "tel" in any case, such as "Cep Tel", gets type "phone", and
                /// every other field gets "text".
                /// </summary>
                public List<object> BuildFields(Dictionary<string, object> r) {
                    List<Dictionary<string, object>> alanlar = fields
                        .Where(x => Aktarma.L(x["EntityTypeId"]) == Aktarma.L(r["Id"]) && !Aktarma.B(x["Hidden"]))
                        .Select(x => Alfa.J.Obj(new object[]{"name", Aktarma.S(x["Name"]), "type", Aktarma.S(x["Name"]).IndexOf("tel", StringComparison.OrdinalIgnoreCase) >= 0 ? "phone" : "text"}))
                        .ToList();
                    // The phone insert runs first, so the list holds at least one entry before
                    // Insert(1). That keeps index 1 in range even when no fields were found.
                    if (Aktarma.IsCustomerType(r)) {
                        if (!alanlar.Any(x => Alfa.J.S(x, "type") == "phone"))
                            alanlar.Insert(0, Alfa.J.Obj(new object[]{"name", "Telefon", "type", "phone"}));
                        // Compares the name after MusteriAyristir.Sade with "adres", so the check
                        // depends on how that method normalizes names.
                        if (!alanlar.Any(x => MusteriAyristir.Sade(Alfa.J.S(x, "name")) == "adres"))
                            alanlar.Insert(1, Alfa.J.Obj(new object[]{"name", "Adres", "type", "text"}));
                    }
                    return alanlar.Cast<object>().ToList();
                }

                /// <summary>
                /// Returns true for ids that are not in buAktarim.
                /// </summary>
                public bool IsNotImported(long x) {
                    return !buAktarim.Contains(x);
                }
            }

            internal sealed class CustomFieldMatch {
                public EntityFieldBuilder builder;
                public SambaAktarimi owner;
                public Dictionary<string, object> r;

                /// <summary>
                /// Compares the list item's lowercase "name" and "entity_name" with the row's
                /// "Name" and "EntityName", ignoring case on both.
                /// </summary>
                public bool Matches(Dictionary<string, object> x) {
                    return string.Equals(Aktarma.S(x["name"]), Aktarma.S(r["Name"]), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(Aktarma.S(x["entity_name"]), Aktarma.S(r["EntityName"]), StringComparison.OrdinalIgnoreCase);
                }
            }

            internal sealed class TicketTypeMatch {
                public SambaAktarimi owner;
                public Dictionary<string, object> r;

                public bool Matches(Dictionary<string, object> x) {
                    return Aktarma.L(x["TicketTypeId"]) == Aktarma.L(r["Id"]);
                }
            }

            internal sealed class CalculationSelectorMatch {
                public SambaAktarimi owner;
                public Dictionary<string, object> r;

                public bool Matches(Dictionary<string, object> x) {
                    return Aktarma.L(x["CalculationSelector_Id"]) == Aktarma.L(r["Id"]);
                }
            }

            internal sealed class NameMap {
                public SambaAktarimi owner;
                public Dictionary<string, string> map;

                /// <summary>
                /// Uses the indexer, so a name missing from map throws KeyNotFoundException instead
                /// of returning a default.
                /// </summary>
                public string Lookup(string x) {
                    return map[x];
                }
            }

            internal sealed class RolePermissionMatch {
                public NameMap names;
                public SambaAktarimi owner;
                public long rid;

                /// <summary>
                /// Matches only permission rows for role rid whose Value is 0.
                /// </summary>
                public bool Matches(Dictionary<string, object> x) {
                    return Aktarma.L(x["UserRoleId"]) == rid && Aktarma.L(x["Value"]) == 0L;
                }
            }
        }
    }
}
