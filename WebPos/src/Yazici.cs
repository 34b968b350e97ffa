/*
 * Builds kitchen, bill and payment receipts and puts them on the print queue. Kitchen and Bill
 * pick the printer(s) and ask SablonMetni for a user template. If a template exists, Hazirla
 * computes every global field into a Bag, and Ciz splits the template into sections. Satirlar then
 * renders each line, recursing through Genislet for order, tag, payment and calculation loops.
 * Without a template, a built-in Fis layout is written directly. Queue stores the serialised lines
 * and wakes the worker, while SablonOnizle renders the same path for preview without queueing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    // Fiş şablonu — Yazıcı Ayarları'nda serbest düzen (kullanıcı fiş görünümünü kendi tasarlar).
    //   {ALAN}            alan değeri (satırdaki tüm alanlar boşsa satır atlanır)
    //   [SİPARİŞLER] …    her ürünü bu satırlarla yaz; [ETİKETLER] her seçeneği,
    //   [ÖDEMELER] ödemeleri, [HESAPLAMALAR] indirim/servisleri; gövdede {SİPARİŞLER} gibi tek başına yazılınca açılır.
    // Biçemler (satır başında): <INV> siyah şerit, <T> büyük kalın ortalı, <L> sola, <C> ortalı, <R> sağa,
    //   <J> iki yana (sol|sağ), <U> ürün satırı (ürün|adet|tutar), <F> çizgi (- = .), <BAR> barkod,
    //   <SP> boş satır, <EB>/<DB> kalın aç/kapat. Ardından 1/2 büyük yazı, B kalın (ör. <J1B>).
    public static partial class Yazici
    {
        /// <summary>
        /// The valid template kinds. Each one is also the suffix of its "sablon_" setting key, and
        /// SablonOnizle falls back to "hesap" for anything else.
        /// </summary>
        public static readonly string[] SablonTurleri = new[] { "hesap", "odeme", "mutfak" };
        /// <summary>
        /// Each entry is a field name, a description and a scope. Fields scoped "düzen" are filled
        /// globally by Hazirla. The other scopes name the loop section whose Genislet branch sets
        /// them per item.
        /// </summary>
        public static readonly string[][] Alanlar = new[] {
            new[] { "İŞLETME", "İşletme adı", "düzen" },
            new[] { "ÜST BİLGİ", "Fiş üst bilgisi (adres, telefon; çok satır)", "düzen" },
            new[] { "ALT BİLGİ", "Fiş alt bilgisi (çok satır)", "düzen" },
            new[] { "TARİH", "Bugünün tarihi", "düzen" },
            new[] { "SAAT", "Saat", "düzen" },
            new[] { "FİŞ NO", "Adisyon numarası", "düzen" },
            new[] { "FİŞ TÜRÜ", "HESAP / ÖDEME FİŞİ / MUTFAK", "düzen" },
            new[] { "TÜR", "MASA S1 / PAKET SERVİS / GEL-AL", "düzen" },
            new[] { "MASA", "Masa (varlık) adları", "düzen" },
            new[] { "DEPARTMAN", "Departman", "düzen" },
            new[] { "GARSON", "Adisyonu açan", "düzen" },
            new[] { "KULLANICI", "Yazdıran kullanıcı", "düzen" },
            new[] { "MÜŞTERİ", "Müşteri adı", "düzen" },
            new[] { "TELEFON", "Müşteri telefonu", "düzen" },
            new[] { "ADRES", "Teslimat adresi", "düzen" },
            new[] { "TARİF", "Adres tarifi / müşteri notu", "düzen" },
            new[] { "KURYE", "Paketçi", "düzen" },
            new[] { "ÖDEME ŞEKLİ", "Kapıda ödeme tipi", "düzen" },
            new[] { "ADİSYON NOTU", "Adisyon notu", "düzen" },
            new[] { "ARA TOPLAM", "İndirim/servis varsa ara toplam", "düzen" },
            new[] { "TOPLAM", "Genel toplam", "düzen" },
            new[] { "ÖDENEN", "Ödenen", "düzen" },
            new[] { "KALAN", "Kalan (kısmi ödemede)", "düzen" },
            new[] { "PARA ÜSTÜ", "Para üstü", "düzen" },
            new[] { "PARA BİRİMİ", "₺", "düzen" },
            new[] { "KALEM", "Kalem sayısı", "düzen" },
            new[] { "ÜRÜN SAYISI", "Toplam adet", "düzen" },
            new[] { "YAZICI", "Yazıcı adı", "düzen" },
            new[] { "GÖNDERİM NO", "Mutfağa kaçıncı gönderim", "düzen" },
            new[] { "PAKET BARKOD", "Paket servis barkodu (kurye okutur)", "düzen" },
            new[] { "ADİSYON ID", "Adisyon kimliği", "düzen" },
            new[] { "SİPARİŞLER", "[SİPARİŞLER] bölümünü her ürün için yazar", "düzen" },
            new[] { "ÖDEMELER", "[ÖDEMELER] bölümü", "düzen" },
            new[] { "HESAPLAMALAR", "[HESAPLAMALAR] (indirim / servis)", "düzen" },
            new[] { "ÜRÜN", "Ürün adı", "siparişler" },
            new[] { "MİKTAR", "Adet", "siparişler" },
            new[] { "PORSİYON", "Porsiyon (Normal ise boş)", "siparişler" },
            new[] { "BİRİM FİYAT", "Birim fiyat (adet 1 ise boş)", "siparişler" },
            new[] { "ADET FİYAT", "\"3 x 85,00\" (adet 1 ise boş)", "siparişler" },
            new[] { "TUTAR", "Satır tutarı (ikramda İKRAM)", "siparişler" },
            new[] { "FİYAT", "Birim fiyat (her zaman)", "siparişler" },
            new[] { "SİPARİŞ NOTU", "Ürün notu", "siparişler" },
            new[] { "DURUM", "(İKRAM) / (İADE)", "siparişler" },
            new[] { "ETİKETLER", "[ETİKETLER] bölümünü her seçenek için yazar", "siparişler" },
            new[] { "ETİKET", "Seçenek (ör. Acılı)", "etiketler" },
            new[] { "ETİKET FİYAT", "Seçenek fiyatı (varsa)", "etiketler" },
            new[] { "ÖDEME", "Ödeme tipi", "ödemeler" },
            new[] { "ÖDEME TUTARI", "Ödeme tutarı", "ödemeler" },
            new[] { "HESAPLAMA", "İndirim / servis adı", "hesaplamalar" },
            new[] { "HESAPLAMA TUTARI", "Tutarı", "hesaplamalar" },
        };

        // Yeni şablon için başlangıç metni (hazır fiş düzeninin şablon karşılığı).
        public static string OrnekSablon(string tur)
        {
            // The kitchen starter template; every other kind gets the bill layout below.
            if (tur == "mutfak")
                return "[DÜZEN]\n<INV>{YAZICI}\n<T>{TÜR}\n<CB>{MÜŞTERİ}\n<J1B>#{FİŞ NO} · {DEPARTMAN}|{SAAT}\n<L>Garson: {GARSON}\n<F>=\n"
                    + "{SİPARİŞLER}\n<INV>NOT: {ADİSYON NOTU}\n<C>{ÜRÜN SAYISI} ürün · {GÖNDERİM NO}. gönderim\n\n"
                    + "[SİPARİŞLER]\n<L1B>{MİKTAR} x {ÜRÜN}\n<LB>   ({PORSİYON})\n{ETİKETLER}\n<L1B>   * {SİPARİŞ NOTU}\n<LB>   {DURUM}\n<F>.\n\n"
                    + "[ETİKETLER]\n<LB>   + {ETİKET}\n";
            // Many lines here depend on the rule that a line whose fields all come out empty is
            // dropped. For example, "<LB>Tel  : {TELEFON}" disappears when there is no phone, and
            // "<J1B>KALAN|{KALAN}" appears only on partial payment.
            return "[DÜZEN]\n<T>{İŞLETME}\n<C>{ÜST BİLGİ}\n<F>=\n<INV1>{TÜR}\n<J>Fiş No: {FİŞ NO}|{TARİH}  {SAAT}\n<J>Garson: {GARSON}|{FİŞ TÜRÜ}\n<F>-\n"
                + "<LB>{MÜŞTERİ}\n<LB>Tel  : {TELEFON}\n<L>Adres: {ADRES}\n<L>Tarif: {TARİF}\n<L>Kurye: {KURYE}\n<INV>KAPIDA ÖDEME: {ÖDEME ŞEKLİ}\n<LB>Not: {ADİSYON NOTU}\n<F>-\n"
                + "<UB>ÜRÜN|ADET|TUTAR\n<F>.\n{SİPARİŞLER}\n<F>.\n<J>Ara Toplam|{ARA TOPLAM}\n{HESAPLAMALAR}\n<INV1>TOPLAM  {TOPLAM} {PARA BİRİMİ}\n<SP>\n{ÖDEMELER}\n"
                + "<JB>Para Üstü|{PARA ÜSTÜ}\n<J1B>KALAN|{KALAN}\n<C>{KALEM} kalem · {ÜRÜN SAYISI} ürün\n<F>=\n<CB>{ALT BİLGİ}\n<C>Mali değeri yoktur\n<BAR>{PAKET BARKOD}\n\n"
                + "[SİPARİŞLER]\n<U>{ÜRÜN}|{MİKTAR}|{TUTAR}\n<L>  {PORSİYON}\n<L>  {ADET FİYAT}\n{ETİKETLER}\n<L>  * {SİPARİŞ NOTU}\n\n"
                + "[ETİKETLER]\n<L>  + {ETİKET}  {ETİKET FİYAT}\n\n"
                + "[ÖDEMELER]\n<J>{ÖDEME}|{ÖDEME TUTARI}\n\n"
                + "[HESAPLAMALAR]\n<J>{HESAPLAMA}|{HESAPLAMA TUTARI}\n";
        }

        // {ETİKET} → "ETİKET" (boşluklar sadeleşir, büyük harfe çevrilir, İngilizce adlar Türkçeye).
        static string Anahtar(string k)
        {
            // Collapses inner whitespace and upper-cases with Turkish rules before alias lookup.
            // For example, "fiş  no" becomes "FİŞ NO", and "ORDERS" becomes "SİPARİŞLER".
            k = Regex.Replace((k ?? "").Trim(), @"\s+", " ").ToUpper(Tr);
            string alt;
            return Takma.TryGetValue(k, out alt) ? alt : k;
        }

        public static List<Dictionary<string, object>> Sablonlar(TenantDb db)
        {
            try
            {
                // The setting holds a JSON array of templates; entries without an id are dropped.
                // A parse failure yields an empty list rather than an exception.
                return ((J.L(J.Parse(db.Setting("fis_sablonlari", "[]"))) ?? new List<object>()))
                    .Select(J.DD).Where(x => J.S(x, "id").Length > 0).ToList();
            }
            catch { return new List<Dictionary<string, object>>(); }
        }

        // tür için tam metin: yazıcıya özel şablon (mutfak) > genel şablon.
        public static string SablonMetni(TenantDb db, string tur, long printerId)
        {
            // A null return means "no template", and callers then fall back to their built-in
            // layout.
            string id = "";
            // Only kitchen jobs look up a printer-specific template, in a JSON object keyed by
            // printer id as an invariant string. For bill and payment, printerId has no effect.
            if (tur == "mutfak" && printerId > 0)
            {
                try
                {
                    var m = J.DD(J.Parse(db.Setting("sablon_yazici", "{}")));
                    if (m != null) id = J.S(m, printerId.ToString(CultureInfo.InvariantCulture));
                }
                catch { }
            }
            // Falls back to the general "sablon_<kind>" setting. A stored id whose template no
            // longer exists also returns null.
            if (id.Length == 0) id = db.Setting("sablon_" + tur, "");
            if (id.Length == 0) return null;
            var t = Sablonlar(db).FirstOrDefault(x => J.S(x, "id") == id);
            return t == null ? null : J.S(t, "metin");
        }

        // "[BÖLÜM]" başlıklı bölümlere ayır.
        static Dictionary<string, List<string>> Bolumler(string metin)
        {
            var bol = new Dictionary<string, List<string>>();
            // Lines before the first header belong to DÜZEN, so this section always exists and Ciz
            // can index it directly.
            string cur = "DÜZEN"; bol[cur] = new List<string>();
            foreach (var r in (metin ?? "").Replace("\r", "").Split('\n'))
            {
                // A header is a whole trimmed line in square brackets; names may not contain "]"
                // or "=". Names pass through Anahtar, so [ORDERS] and [SİPARİŞLER] fill the same
                // list, and a repeated header appends to it.
                var m = Regex.Match(r.Trim(), @"^\[([^\]=]+)\]$");
                if (m.Success) { cur = Anahtar(m.Groups[1].Value); if (!bol.ContainsKey(cur)) bol[cur] = new List<string>(); }
                else bol[cur].Add(r);
            }
            // Trailing blank lines are removed from every section. The blank line that separates
            // sections in a template therefore does not print as an extra empty line.
            foreach (var b in bol.Values) while (b.Count > 0 && b[b.Count - 1].Trim().Length == 0) b.RemoveAt(b.Count - 1);
            return bol;
        }

        // Şablon → fiş.
        static Fis Ciz(Bag b, string metin, int genislik)
        {
            var f = new Fis(genislik);
            var bol = Bolumler(metin);
            bool kalin = false;
            // The bold state is passed by ref through all nested loops, so an <EB> inside an order
            // section stays in effect after the loop returns.
            Satirlar(f, b, bol, bol["DÜZEN"], new Dictionary<string, string>(), ref kalin, 0);
            // art arda ayırıcılar / boş satırlar
            for (int i = f.Lines.Count - 1; i > 0; i--)
            {
                string k = J.S(J.DD(f.Lines[i]), "k"), onceki = J.S(J.DD(f.Lines[i - 1]), "k");
                if (k.Length > 0 && k == onceki && (k == "hr" || k == "hr2" || k == "dot" || k == "sp")) f.Lines.RemoveAt(i);
            }
            return f;
        }

        static void Satirlar(Fis f, Bag b, Dictionary<string, List<string>> bol, List<string> satirlar,
            Dictionary<string, string> yerel, ref bool kalin, int derinlik)
        {
            // Stops recursion at depth 5, so a section that names its own loop field cannot
            // recurse without end.
            if (derinlik > 4) return;
            foreach (var ham in satirlar)
            {
                var r = ham.TrimEnd();
                // A line that is only "{NAME}" expands a loop when NAME is one of the four section
                // names. Any other single field falls through and is filled as ordinary text.
                var dongu = Regex.Match(r.Trim(), @"^\{([^{}]+)\}$");
                if (dongu.Success)
                {
                    string bolumAdi = Anahtar(dongu.Groups[1].Value);
                    if (bolumAdi == "SİPARİŞLER" || bolumAdi == "ETİKETLER" || bolumAdi == "ÖDEMELER" || bolumAdi == "HESAPLAMALAR")
                    { Genislet(f, b, bol, bolumAdi, yerel, ref kalin, derinlik); continue; }
                }
                // A blank template line prints as a blank receipt line.
                if (r.Trim().Length == 0) { f.Sp(); continue; }
                // The tag is a style, an optional size of up to two digits, and an optional B;
                // matching ignores case. A line without a recognised tag is treated as <L>, with
                // the whole line as body. For example, "<J1B>" gives style J, big and bold.
                var mb = Regex.Match(r, @"^\s*<(INV|BAR|SP|EB|DB|T|L|C|R|J|U|F)(\d{0,2})(B?)>(.*)$", RegexOptions.IgnoreCase);
                string bic = mb.Success ? mb.Groups[1].Value.ToUpperInvariant() : "L";
                string boyut = mb.Success ? mb.Groups[2].Value : "";
                string govde = mb.Success ? mb.Groups[4].Value : r;
                // Both size 1 and size 2 mean big; no other size is distinguished.
                bool buyuk = boyut.StartsWith("1") || boyut.StartsWith("2");
                // A line is bold either while an <EB> block is open or when its own tag ends in B.
                bool satirKalin = kalin || (mb.Success && mb.Groups[3].Value.Length > 0);
                // <EB> and <DB> only switch the running bold state; any text after them is
                // ignored.
                if (bic == "EB") { kalin = true; continue; }
                if (bic == "DB") { kalin = false; continue; }
                if (bic == "SP") { f.Sp(); continue; }
                bool var, dolu;
                string metin = Doldur(govde, b, yerel, out var, out dolu);
                // A line with fields that all came out blank is skipped. A line with no fields at
                // all always prints.
                if (var && dolu) continue;
                if (bic == "F")
                {
                    // The first non-space character of the filled body picks the rule. "-", "="
                    // and "." give keyed separators that Ciz can merge. Any other character is
                    // repeated across the full width, and an empty body defaults to "-".
                    string c = metin.Trim().Length > 0 ? metin.Trim().Substring(0, 1) : "-";
                    if (c == "-") f.Hr(); else if (c == "=") f.Hr2(); else if (c == ".") f.Dot();
                    else f.T(new string(c[0], f.W));
                    continue;
                }
                // A barcode line is emitted only when its value is not blank, so "<BAR>{PAKET
                // BARKOD}" disappears on non-delivery tickets.
                if (bic == "BAR") { if (metin.Trim().Length > 0) f.Bar(metin.Trim()); continue; }
                // Multi-line values such as ÜST BİLGİ print one receipt line per value line. Blank
                // pieces are dropped only when the value contained a newline, so a field-free
                // "<L>" still prints an empty line.
                foreach (var p in metin.Split('\n'))
                {
                    string s = p.TrimEnd();
                    if (s.Trim().Length == 0 && metin.Contains("\n")) continue;
                    switch (bic)
                    {
                        // <T> ignores the size and B flags and is always bold, big and centred.
                        case "T": f.T(s.Trim(), true, true, "c"); break;
                        case "INV": f.Inv(s.Trim(), buyuk); break;
                        case "C": f.T(s.Trim(), satirKalin, buyuk, "c"); break;
                        case "R": f.T(s.Trim(), satirKalin, buyuk, "r"); break;
                        case "J":
                            // Splits only at the first "|", so a right side may itself contain
                            // "|". A missing right side becomes empty.
                            var j = s.Split(new[] { '|' }, 2);
                            f.Two(j[0].Trim(), j.Length > 1 ? j[1].Trim() : "", satirKalin, buyuk);
                            break;
                        case "U":
                            // Up to three columns: name, quantity and total. Missing parts are
                            // empty, and parts beyond the third are ignored.
                            var u = s.Split('|');
                            f.Item(u[0].Trim(), u.Length > 1 ? u[1].Trim() : "", u.Length > 2 ? u[2].Trim() : "", satirKalin);
                            break;
                        default: f.T(s, satirKalin, buyuk); break;
                    }
                }
            }
        }

        // Döngü bölümü: o bölümün satırlarını her öğe için yerel alanlarla yazar.
        static void Genislet(Fis f, Bag b, Dictionary<string, List<string>> bol, string k,
            Dictionary<string, string> ust, ref bool kalin, int derinlik)
        {
            List<string> satirlar;
            // An absent or empty section prints nothing, so "{ETİKETLER}" without an [ETİKETLER]
            // section is silently dropped.
            if (!bol.TryGetValue(k, out satirlar) || satirlar.Count == 0) return;
            var t = b.T;
            if (k == "SİPARİŞLER")
            {
                foreach (var o in b.Orders)
                {
                    // Each item starts from a copy of the parent's local values. A nested tag loop
                    // therefore still sees its order's fields and __tags, and siblings do not leak
                    // values into each other.
                    var yerel = new Dictionary<string, string>(ust);
                    // Only unpriced orders count as gift or return. A gift takes precedence over a
                    // return in TUTAR and DURUM.
                    bool ikram = !o.CalculatePrice && o.States.Any(x => x.V == "Gift");
                    bool iade = !o.CalculatePrice && o.States.Any(x => x.V == "Void" || Regex.IsMatch(x.V ?? "", "iade", RegexOptions.IgnoreCase));
                    yerel["ÜRÜN"] = o.Name;
                    yerel["MİKTAR"] = Q(o.Qty);
                    // The "Normal" portion is shown as empty, so a portion line is dropped for it.
                    yerel["PORSİYON"] = o.Portion.Length > 0 && o.Portion != "Normal" ? o.Portion : "";
                    yerel["FİYAT"] = M(o.UnitPrice);
                    // Both are empty for a quantity of 1 or for unpriced lines, which drops their
                    // template lines. Quantity 3 at 85 gives "85,00" and "3 x 85,00".
                    yerel["BİRİM FİYAT"] = o.Qty != 1 && o.CalculatePrice ? M(o.UnitPrice) : "";
                    yerel["ADET FİYAT"] = o.Qty != 1 && o.CalculatePrice ? Q(o.Qty) + " x " + M(o.UnitPrice) : "";
                    // A priced line shows its total. Otherwise it shows İKRAM, İADE, or 0,00 when
                    // neither state applies.
                    yerel["TUTAR"] = o.CalculatePrice ? M(o.Total) : ikram ? "İKRAM" : iade ? "İADE" : M(0);
                    yerel["SİPARİŞ NOTU"] = o.Note ?? "";
                    yerel["DURUM"] = ikram ? "(İKRAM)" : iade ? "(İADE)" : "";
                    // Packs all tags into one local value, using \x01 between tags and \x02
                    // between the tag, its price text and its tag name. A price of 5 gives
                    // "+5,00", and a zero price gives an empty middle part. The "__" prefix keeps
                    // Doldur from printing this value.
                    yerel["__tags"] = string.Join("\x01", o.Tags.Select(x => x.Tag + "\x02" + (x.Price != 0 ? "+" + M(x.Price) : "") + "\x02" + x.TagName));
                    Satirlar(f, b, bol, satirlar, yerel, ref kalin, derinlik + 1);
                }
            }
            else if (k == "ETİKETLER")
            {
                string tags;
                // Tags come only from an enclosing order loop; at top level there is no __tags
                // value and nothing prints.
                if (!ust.TryGetValue("__tags", out tags) || tags.Length == 0) return;
                foreach (var x in tags.Split('\x01'))
                {
                    var p = x.Split('\x02');
                    var yerel = new Dictionary<string, string>(ust);
                    yerel["ETİKET"] = p[0]; yerel["ETİKET FİYAT"] = p.Length > 1 ? p[1] : ""; yerel["ETİKET ADI"] = p.Length > 2 ? p[2] : "";
                    Satirlar(f, b, bol, satirlar, yerel, ref kalin, derinlik + 1);
                }
            }
            else if (k == "ÖDEMELER")
            {
                // Payments and calculations come from the ticket, not from the order list passed
                // to Hazirla.
                foreach (var py in t.Payments)
                {
                    var yerel = new Dictionary<string, string>(ust);
                    yerel["ÖDEME"] = py.Name; yerel["ÖDEME TUTARI"] = M(py.Amount);
                    Satirlar(f, b, bol, satirlar, yerel, ref kalin, derinlik + 1);
                }
            }
            else if (k == "HESAPLAMALAR")
            {
                foreach (var ca in t.Calcs)
                {
                    var yerel = new Dictionary<string, string>(ust);
                    yerel["HESAPLAMA"] = ca.Name; yerel["HESAPLAMA TUTARI"] = M(ca.CalcAmount);
                    Satirlar(f, b, bol, satirlar, yerel, ref kalin, derinlik + 1);
                }
            }
        }

        // Gövdedeki {ALAN} değerleri → metin (yerel alanlar genel alanlardan önce aranır).
        static string Doldur(string govde, Bag b, Dictionary<string, string> yerel, out bool alanVar, out bool hepsiBos)
        {
            bool var_ = false, dolu = false;
            // Replaces every {NAME} in the body. Local values win over global ones, and unknown
            // names become empty. For example, "Tel  : {TELEFON}" with no phone sets alanVar true
            // and hepsiBos true, and Satirlar then skips the line.
            string m = Regex.Replace(govde, @"\{([^{}]+)\}", (mt) =>
            {
                var_ = true;
                var ad = Anahtar(mt.Groups[1].Value);
                string deg;
                if (!yerel.TryGetValue(ad, out deg) && !b.Genel.TryGetValue(ad, out deg)) deg = "";
                // Internal values with a "__" prefix are never printed, even when the template
                // names them.
                if (ad.StartsWith("__")) deg = "";
                if (deg.Trim().Length > 0) dolu = true;
                return deg;
            });
            alanVar = var_; hepsiBos = !dolu; return m;
        }

        static Bag Hazirla(TenantDb db, Ticket t, List<TOrder> orders, string tur, string user, string yazici)
        {
            var b = new Bag { Db = db, T = t, Orders = orders, Tur = tur, User = user ?? "", Yazici = yazici ?? "" };
            // The ticket is recalculated before any totals are read into the fields.
            Adisyon.Recalc(t);
            var g = b.Genel;
            string para = db.Setting("currency", "₺");
            long musteriTipi = App.CustomerType(db);
            var kuryeTipi = Paket.CourierType(db);
            long ctrId = kuryeTipi == null ? 0 : L(kuryeTipi["id"]);
            // The customer is the first named entity of the customer type. The courier lookup
            // matches only when a courier type exists.
            var musteriVarligi = t.Entities.FirstOrDefault(e => e.TypeId == musteriTipi && e.Name.Length > 0);
            var kuryeVarligi = t.Entities.FirstOrDefault(e => ctrId > 0 && e.TypeId == ctrId && e.Name.Length > 0);
            var dep = db.Get("SELECT name FROM departments WHERE id=?", t.DepartmentId);
            g["İŞLETME"] = db.Setting("name", "Restoran").ToUpper(Tr);
            // Header and footer keep only trimmed non-empty lines, joined with newlines that
            // Satirlar later splits into separate receipt lines.
            g["ÜST BİLGİ"] = string.Join("\n", (db.Setting("receipt_header", "").Replace("\r", "").Split('\n')).Select(x => x.Trim()).Where(x => x.Length > 0));
            g["ALT BİLGİ"] = string.Join("\n", (db.Setting("receipt_footer", "").Replace("\r", "").Split('\n')).Select(x => x.Trim()).Where(x => x.Length > 0));
            g["TARİH"] = DateTime.Now.ToString("dd.MM.yyyy", Tr);
            g["SAAT"] = DateTime.Now.ToString("HH:mm", Tr);
            // Number 0 gives an empty value, so a "Fiş No" line on an unsaved ticket is dropped.
            g["FİŞ NO"] = t.Number > 0 ? t.Number.ToString(CultureInfo.InvariantCulture) : "";
            g["ADİSYON ID"] = t.Id > 0 ? t.Id.ToString(CultureInfo.InvariantCulture) : "";
            g["FİŞ TÜRÜ"] = tur == "odeme" ? "ÖDEME FİŞİ" : tur == "mutfak" ? "MUTFAK" : "HESAP";
            g["TÜR"] = Kind(db, t);
            // Table names are all named entities that are neither customer nor courier, joined
            // with ", ".
            g["MASA"] = string.Join(", ", t.Entities.Where(e => e.Name.Length > 0 && e.TypeId != musteriTipi && (ctrId == 0 || e.TypeId != ctrId)).Select(e => e.Name));
            g["DEPARTMAN"] = dep == null ? "" : S(dep["name"]);
            g["GARSON"] = t.CreatedBy ?? "";
            g["KULLANICI"] = b.User;
            g["YAZICI"] = b.Yazici.ToUpper(Tr);
            g["MÜŞTERİ"] = musteriVarligi == null ? "" : musteriVarligi.Name;
            g["KURYE"] = kuryeVarligi == null ? "" : kuryeVarligi.Name;
            string tel = "", adres = "", tarif = "";
            if (musteriVarligi != null)
            {
                var cus = Cust(musteriVarligi.Custom);
                // The phone comes from the first custom key containing "tel", ignoring case. A
                // ticket tag named "Adres" overrides the customer's own "Adres…" key. The
                // directions come from the first key starting with "Not".
                var tk = cus.Keys.FirstOrDefault(k => k.IndexOf("tel", StringComparison.OrdinalIgnoreCase) >= 0);
                if (tk != null) tel = S(cus[tk]);
                var st = t.Tags.FirstOrDefault(x => x.S == "Adres");
                var ak = cus.Keys.FirstOrDefault(k => k.StartsWith("Adres", StringComparison.OrdinalIgnoreCase));
                adres = st != null ? st.V : ak != null ? S(cus[ak]) : "";
                var nk = cus.Keys.FirstOrDefault(k => k.StartsWith("Not", StringComparison.OrdinalIgnoreCase));
                if (nk != null) tarif = S(cus[nk]);
            }
            g["TELEFON"] = tel; g["ADRES"] = adres; g["TARİF"] = tarif;
            var py = t.Tags.FirstOrDefault(x => x.S == "Ödeme");
            g["ÖDEME ŞEKLİ"] = py == null ? "" : py.V.ToUpper(Tr);
            g["ADİSYON NOTU"] = t.Note ?? "";
            // The subtotal is shown only when discounts or service charges exist, because
            // otherwise it would equal the total.
            g["ARA TOPLAM"] = t.Calcs.Count > 0 ? M(t.PlainSum) : "";
            g["TOPLAM"] = M(t.Sum);
            g["PARA BİRİMİ"] = para;
            g["ÖDENEN"] = t.Paid > 0 ? M(t.Paid) : "";
            // The 0.004 threshold treats leftovers under half a kuruş as settled. The remaining
            // amount is shown only when something has already been paid.
            g["KALAN"] = t.Paid > 0 && t.Remaining > 0.004 ? M(t.Remaining) : "";
            // Each payment counts the larger of tendered and amount. Example: amount 600 with 700
            // tendered gives change of 100,00.
            double verilenToplam = t.Payments.Sum(px => px.Tendered > px.Amount ? px.Tendered : px.Amount);
            g["PARA ÜSTÜ"] = verilenToplam - t.Paid > 0.004 ? M(verilenToplam - t.Paid) : "";
            // KALEM counts order lines and ÜRÜN SAYISI sums quantities: quantities 2, 3, 2 and 1
            // give 4 and 8. The send number is the highest OrderNumber, or 0 with no orders.
            g["KALEM"] = orders.Count.ToString(CultureInfo.InvariantCulture);
            g["ÜRÜN SAYISI"] = orders.Sum(o => o.Qty).ToString("0.##", Tr);
            g["GÖNDERİM NO"] = orders.Select(o => o.OrderNumber).DefaultIfEmpty(0).Max().ToString(CultureInfo.InvariantCulture);
            // A barcode is produced only for a saved ticket with a customer, when a courier type
            // exists and the print_barcode setting is not "0".
            g["PAKET BARKOD"] = musteriVarligi != null && ctrId > 0 && t.Id > 0 && db.Setting("print_barcode", "1") != "0" ? t.Id.ToString(CultureInfo.InvariantCulture) : "";
            return b;
        }

        static Fis SablonFis(TenantDb db, Ticket t, List<TOrder> orders, string tur, string metin, int genislik, string user, string yazici)
        {
            return Ciz(Hazirla(db, t, orders, tur, user, yazici), metin, genislik);
        }

        // Hesap / ödeme fişine giren satırlar: fiyatlı ya da ikram olanlar.
        static List<TOrder> HesapSatirlari(Ticket t)
        {
            // Lines that are unpriced and not gifts, such as returns, are left off bill and
            // payment receipts.
            return t.Orders.Where(o => o.CalculatePrice || o.States.Any(x => x.V == "Gift")).ToList();
        }

        // Şablon önizleme: ticketId verilip adisyon yüklenebilirse o adisyonla, aksi halde örnek bir adisyonla.
        public static Dictionary<string, object> SablonOnizle(TenantDb db, string metin, string tur, int genislik, long ticketId, string user)
        {
            // An unknown kind renders as "hesap". A ticket that cannot be loaded is replaced by
            // the sample, and the reply's "ornek" flag reports this.
            if (!SablonTurleri.Contains(tur)) tur = "hesap";
            Ticket t = null;
            bool ornek = false;
            if (ticketId > 0)
            {
                try { t = Adisyon.Load(db, ticketId); } catch { t = null; }
            }
            if (t == null) { t = OrnekAdisyon(db); ornek = true; }
            // A kitchen preview shows only the orders of the latest send, matching what Kitchen
            // would print for the newest batch.
            var s = tur == "mutfak"
                ? t.Orders.Where(o => o.OrderNumber == t.Orders.Select(x => x.OrderNumber).DefaultIfEmpty(0).Max()).ToList()
                : HesapSatirlari(t);
            if (tur == "mutfak" && s.Count == 0) s = t.Orders.ToList();
            // The returned width is the clamped one from Fis, not necessarily the requested value.
            var f = Ciz(Hazirla(db, t, s, tur, user, tur == "mutfak" ? "Mutfak" : ""), metin, genislik);
            return J.Obj("w", f.W, "lines", f.Lines, "ornek", ornek, "adisyon", t.Number);
        }

        static Ticket OrnekAdisyon(TenantDb db)
        {
            var t = new Ticket
            {
                Id = 0, Number = 128, CreatedBy = "Garson",
                Note = "Acele lütfen",
            };
            var dep = db.Get("SELECT id FROM departments ORDER BY sort, id LIMIT 1");
            if (dep != null) t.DepartmentId = L(dep["id"]);
            // The sample has four orders, all from send 1; the dessert is an unpriced gift, so it
            // shows İKRAM.
            Func<string, double, double, TOrder> mk = (ad, q, p) => new TOrder { Name = ad, Qty = q, Price = p, OrderNumber = 1 };
            var a = mk("ADANA KEBAP", 2, 320); a.Tags.Add(new TagV { Tag = "Acılı", TagName = "Seçenek" });
            var b = mk("LAHMACUN", 3, 85); b.Note = "Soğansız";
            var c = mk("AYRAN", 2, 25);
            var d = mk("KÜNEFE", 1, 150); d.CalculatePrice = false; d.SetState("GStatus", "Gift");
            t.Orders.AddRange(new[] { a, b, c, d });
            t.Entities.Add(new TEnt { TypeId = 987654321, TypeName = "Masalar", Name = "S5" });
            Adisyon.Recalc(t);
            // Cash equals the sum, with the tendered amount rounded up to the next hundred, so the
            // preview shows change: a sum of 1.245 gives 1.300 tendered. The second Recalc runs
            // after the payment is added.
            t.Payments.Add(new TPay { Name = "Nakit", Amount = t.Sum, Tendered = Math.Ceiling(t.Sum / 100.0) * 100 });
            Adisyon.Recalc(t);
            return t;
        }

        /// <summary>
        /// Null becomes 0 or an empty string, and conversions use invariant culture, so database
        /// values parse the same under any locale.
        /// </summary>
        static long L(object o) { return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Turkish money format with two decimals: 1234.5 becomes "1.234,50".
        /// </summary>
        static string M(double n) { return n.ToString("N2", Tr); }

        public static void EnsureSchema(TenantDb t)
        {
            // Each column addition has its own try, so an already existing column does not stop
            // the remaining additions.
            t.Db.Exec(Ddl);
            try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN printer_id INTEGER DEFAULT 0"); } catch { }
            try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN body TEXT DEFAULT ''"); } catch { }
            try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN error TEXT DEFAULT ''"); } catch { }
            try { t.Db.Exec("ALTER TABLE print_queue ADD COLUMN tries INTEGER DEFAULT 0"); } catch { }
        }

        // Varlıkları "Tür: Ad" biçiminde " | " ile birleştirir.
        static string Ents(Ticket t)
        {
            // Example: a "Masalar" entity named S5 gives "Masa: S5". Unnamed entities are skipped.
            return string.Join(" | ", t.Entities.Where(e => e.Name.Length > 0)
                .Select(e => (e.TypeName.Length > 0 ? Singular(e.TypeName) + ": " : "") + e.Name));
        }

        static string Singular(string n)
        {
            // Removes a final "ler" or "lar": "Masalar" becomes "Masa".
            return n.EndsWith("ler") || n.EndsWith("lar") ? n.Substring(0, n.Length - 3) : n;
        }

        /// <summary>
        /// Whole quantities print without decimals (2 becomes "2"). Fractions use up to three
        /// Turkish decimals (1.5 becomes "1,5").
        /// </summary>
        static string Q(double q) { return q == Math.Floor(q) ? ((long)q).ToString(CultureInfo.InvariantCulture) : q.ToString("0.###", Tr); }

        // Fişin başlığı: masa / paket servis / departman ya da adisyon türü.
        static string Kind(TenantDb db, Ticket t)
        {
            // The order of choices is: a place entity on a non-courier ticket gives, for example,
            // "MASA S5"; then a courier ticket gives PAKET SERVİS; then the department name; then
            // the ticket type name; and finally ADİSYON.
            long musteriTipi = App.CustomerType(db);
            var kuryeTipi = Paket.CourierType(db);
            long ctId = kuryeTipi == null ? 0 : L(kuryeTipi["id"]);
            var yerVarligi = t.Entities.FirstOrDefault(e => e.Name.Length > 0 && e.TypeId != musteriTipi && !(e.TypeId == ctId));
            var tp = db.Get("SELECT name, entity_types FROM ticket_types WHERE id=?", t.TypeId);
            // Both the list and the id are wrapped in commas, so id 12 does not match an entry of
            // 112.
            bool courier = ctId > 0 && tp != null && ("," + S(tp["entity_types"]) + ",").Contains("," + ctId + ",");
            if (yerVarligi != null && !courier) return (Singular(yerVarligi.TypeName).Length > 0 ? Singular(yerVarligi.TypeName).ToUpper(Tr) + " " : "") + yerVarligi.Name.ToUpper(Tr);
            if (courier) return "PAKET SERVİS";
            var dep = db.Get("SELECT name FROM departments WHERE id=?", t.DepartmentId);
            string dn = dep == null ? "" : S(dep["name"]);
            return dn.Length > 0 ? dn.ToUpper(Tr) : tp == null ? "ADİSYON" : S(tp["name"]).ToUpper(Tr);
        }

        static Dictionary<string, object> Cust(string json)
        {
            // Empty or unparsable custom data gives an empty dictionary, so the key lookups simply
            // find nothing.
            try { return J.DD(J.Parse(string.IsNullOrEmpty(json) ? "{}" : json)); } catch { return new Dictionary<string, object>(); }
        }

        // ---------------------------------------------------------------- mutfak
        // Sipariş listesi sadece YENİ satırları taşır (çağıran taraf): mutfağa gönderimde
        // sadece yeni ürünler basmalı — mevcut satırlar zaten daha önce mutfak fişine gitti.
        public static int Kitchen(TenantDb db, Ticket t, List<TOrder> orders, string user)
        {
            // Returns 0 for an empty order list, an unsaved ticket, or no active printers.
            // Otherwise it returns the number of printers that matched at least one order.
            if (orders == null || orders.Count == 0 || t.Id == 0) return 0;
            var printers = db.All("SELECT * FROM printers WHERE active=1").ToDictionary(p => L(p["id"]));
            if (printers.Count == 0) return 0;
            var routes = db.All("SELECT printer_id,group_code,menu_item_id FROM print_routes WHERE job='kitchen'");
            // Ürün yazıcısı eşleme önceliği: ürüne özel kural → grup kuralı → genel kural ("*") →
            // hiçbiri yoksa Trendyol/Online ürünü için en çok kuralı olan yazıcı.
            var byPrinter = new Dictionary<long, List<TOrder>>();
            foreach (var o in orders)
            {
                // A rule for this exact menu item wins. Otherwise group rules apply (no item, same
                // group code ignoring case), and otherwise wildcard "*" rules. Every matching rule
                // routes the order, so one item can reach several printers.
                var exact = routes.Where(r => L(r["menu_item_id"]) == o.MenuItemId && o.MenuItemId > 0).ToList();
                var grupKural = exact.Count > 0 ? exact : routes.Where(r => L(r["menu_item_id"]) <= 0 && S(r["group_code"]).Length > 0 && string.Equals(S(r["group_code"]), o.GroupCode ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
                var hits = grupKural.Count > 0 ? grupKural : routes.Where(r => L(r["menu_item_id"]) <= 0 && S(r["group_code"]) == "*").ToList();
                if (hits.Count == 0 && exact.Count == 0 && (o.GroupCode == "Trendyol" || o.GroupCode == "Online"))
                {
                    // For the two group codes checked here, when no rule matches, the printer with
                    // the most kitchen route rows receives the order.
                    hits = routes.Where(r => L(r["printer_id"]) > 0).GroupBy(r => L(r["printer_id"])).OrderByDescending(g => g.Count()).Take(1).Select(g => g.First()).ToList();
                }
                foreach (var h in hits)
                {
                    long pid = L(h["printer_id"]);
                    if (pid == 0 || !printers.ContainsKey(pid)) continue;
                    Dictionary<string, object> pr = printers[pid];
                    // departman filtresi (boşsa hepsi)
                    var deps = S(pr["departments"]);
                    // The departments value is a comma list; when it is empty, the printer takes
                    // every department.
                    if (deps.Length > 0 && !(("," + deps + ",").Contains("," + t.DepartmentId + ","))) continue;
                    List<TOrder> ls;
                    if (!byPrinter.TryGetValue(pid, out ls)) byPrinter[pid] = ls = new List<TOrder>();
                    // aynı yazıcıya birden fazla kural eşleşirse aynı sipariş satırı iki kez kuyruğa girmesin
                    if (!ls.Contains(o)) ls.Add(o);
                }
            }
            bool fiyat = db.Setting("print_kitchen_prices", "") == "1";
            var dept = db.Get("SELECT name FROM departments WHERE id=?", t.DepartmentId);
            foreach (var kv in byPrinter)
            {
                var pr = printers[kv.Key];
                // Printers without a device are skipped, although they still count in the return
                // value.
                if (S(pr["device"]).Trim().Length == 0) continue;
                string sablon = SablonMetni(db, "mutfak", kv.Key);
                if (sablon != null)
                {
                    Queue(db, kv.Key, "Mutfak", t.Id, SablonFis(db, t, kv.Value, "mutfak", sablon, (int)L(pr["width"]), user, S(pr["name"])), user, (int)L(pr["copies"]));
                    continue;
                }
                // The built-in kitchen layout is printer name as a strip, ticket kind, customer,
                // number, department and time, then the items in big bold text.
                var f = new Fis((int)L(pr["width"]));
                f.Inv(S(pr["name"]).ToUpper(Tr), true); // şerit: istasyon (bar/mutfak)
                f.T(Kind(db, t), true, true, "c");
                var musteriVarligi = t.Entities.FirstOrDefault(e => e.TypeId == App.CustomerType(db) && e.Name.Length > 0);
                if (musteriVarligi != null) f.T(musteriVarligi.Name, true, false, "c");
                f.Two("#" + t.Number + (dept == null ? "" : " · " + S(dept["name"])), DateTime.Now.ToString("HH:mm"), true);
                if ((user ?? "").Length > 0) f.T("Garson: " + user, false, false, "l");
                f.Hr2();
                foreach (var o in kv.Value)
                {
                    string ta = Q(o.Qty) + " x " + o.Name + (o.Portion.Length > 0 && o.Portion != "Normal" ? " (" + o.Portion + ")" : "");
                    // With the kitchen-prices setting at "1", each item is printed with its total
                    // on the right. Otherwise it shows only quantity and name.
                    if (fiyat) f.Two(ta, M(o.Total), true, true);
                    else f.T(ta, true, true);
                    if (o.Tags.Count > 0) f.T("   + " + string.Join(", ", o.Tags.Select(x => x.Tag)), true);
                    if (!string.IsNullOrEmpty(o.Note)) f.T("   * " + o.Note.ToUpper(Tr), true);
                    if (!o.CalculatePrice) f.T("   (İKRAM)", true);
                    f.Dot();
                }
                if (!string.IsNullOrEmpty(t.Note)) f.Inv("NOT: " + t.Note.ToUpper(Tr));
                // The highest OrderNumber among this printer's orders is shown as the send count,
                // e.g. "3 ürün · 2. gönderim".
                int g = kv.Value.Select(o => o.OrderNumber).DefaultIfEmpty(0).Max();
                f.T(kv.Value.Sum(o => o.Qty).ToString("0.##", Tr) + " ürün · " + g + ". gönderim", false, false, "c");
                Queue(db, kv.Key, "Mutfak", t.Id, f, user, (int)L(pr["copies"]));
            }
            return byPrinter.Count;
        }

        // ---------------------------------------------------------------- hesap / ödeme fişi
        public static long BillPrinterId(TenantDb db)
        {
            long v = 0;
            // The setting must parse as a number and must name an active printer; otherwise the
            // result is 0 and bills are not printed.
            if (!long.TryParse(db.Setting("print_bill_printer", ""), out v)) return 0;
            return db.Get("SELECT id FROM printers WHERE id=? AND active=1", v) == null ? 0 : v;
        }

        // receipt=false: hesap fişi; true: ödeme fişi
        public static bool Bill(TenantDb db, Ticket t, string user, bool receipt)
        {
            long pid = BillPrinterId(db);
            // Returns false when there is no bill printer or the ticket is unsaved; otherwise the
            // job is queued and it returns true.
            if (pid == 0 || t.Id == 0) return false;
            var pr = db.Get("SELECT * FROM printers WHERE id=?", pid);
            var f = new Fis((int)L(pr["width"]));
            Adisyon.Recalc(t);
            // The payment receipt uses the "odeme" template and the bill uses "hesap". The printer
            // id does not affect which template is chosen for these kinds.
            string sablon = SablonMetni(db, receipt ? "odeme" : "hesap", pid);
            if (sablon != null)
            {
                Queue(db, pid, receipt ? "Fiş" : "Hesap", t.Id, SablonFis(db, t, HesapSatirlari(t), receipt ? "odeme" : "hesap", sablon, (int)L(pr["width"]), user, S(pr["name"])), user, (int)L(pr["copies"]));
                return true;
            }
            string para = db.Setting("currency", "₺");
            f.T(db.Setting("name", "Restoran").ToUpper(Tr), true, true, "c");
            foreach (var h in (db.Setting("receipt_header", "").Replace("\r", "").Split('\n')).Where(x => x.Trim().Length > 0)) f.T(h.Trim(), false, false, "c");
            f.Hr2();
            f.Inv(Kind(db, t), true);
            f.Two("Fiş No: " + t.Number, DateTime.Now.ToString("dd.MM.yyyy  HH:mm"));
            f.Two(!string.IsNullOrEmpty(t.CreatedBy) ? "Garson: " + t.CreatedBy : "", receipt ? "ÖDEME FİŞİ" : "HESAP");
            long musteriTipi = App.CustomerType(db);
            var kuryeTipi = Paket.CourierType(db);
            long ctrId = kuryeTipi == null ? 0 : L(kuryeTipi["id"]);
            var musteriVarligi = t.Entities.FirstOrDefault(e => e.TypeId == musteriTipi && e.Name.Length > 0);
            var py = t.Tags.FirstOrDefault(x => x.S == "Ödeme");
            if (musteriVarligi != null)
            {
                f.Hr();
                f.T("MÜŞTERİ", true, false, "l");
                f.T(musteriVarligi.Name, true, false, "l");
                var cust = Cust(musteriVarligi.Custom);
                var telKey = cust.Keys.FirstOrDefault(k => k.IndexOf("tel", StringComparison.OrdinalIgnoreCase) >= 0);
                if (telKey != null && S(cust[telKey]).Length > 0) f.T("Tel  : " + S(cust[telKey]), true, false, "l");
                var adresTag = t.Tags.FirstOrDefault(x => x.S == "Adres");
                var adresKey = cust.Keys.FirstOrDefault(k => k.StartsWith("Adres", StringComparison.OrdinalIgnoreCase));
                string adres = adresTag != null ? adresTag.V : adresKey != null ? S(cust[adresKey]) : "";
                if (adres.Length > 0) f.T("Adres: " + adres, false, false, "l");
                var notKey = cust.Keys.FirstOrDefault(k => k.StartsWith("Not", StringComparison.OrdinalIgnoreCase));
                if (notKey != null && S(cust[notKey]).Length > 0) f.T("Tarif: " + S(cust[notKey]), false, false, "l");
            }
            var kuryeVarligi = t.Entities.FirstOrDefault(e => ctrId > 0 && e.TypeId == ctrId && e.Name.Length > 0);
            if (kuryeVarligi != null) f.T("Kurye: " + kuryeVarligi.Name, false, false, "l");
            if (py != null && py.V.Length > 0) { f.Inv("KAPIDA ÖDEME: " + py.V.ToUpper(Tr)); }
            if (!string.IsNullOrEmpty(t.Note)) f.T("Not: " + t.Note, true, false, "l");
            f.Hr();
            f.Item("ÜRÜN", "ADET", "TUTAR", true);
            f.Dot();
            int n = 0; double q = 0;
            // Uses the same filter as HesapSatirlari, while n and q count item lines and
            // quantities for the summary line.
            foreach (var o in t.Orders.Where(o => o.CalculatePrice || o.States.Any(x => x.V == "Gift")))
            {
                n++; q += o.Qty;
                f.Item(o.Name, Q(o.Qty), o.CalculatePrice ? M(o.Total) : "İKRAM");
                var seg = new List<string>();
                if (o.Portion.Length > 0 && o.Portion != "Normal") seg.Add(o.Portion);
                // The detail line joins portion and "3 x 85,00" with " · ", and is printed only
                // when at least one of them applies.
                if (o.Qty != 1 && o.CalculatePrice) seg.Add(Q(o.Qty) + " x " + M(o.UnitPrice));
                if (seg.Count > 0) f.T("  " + string.Join(" · ", seg), false, false, "l");
                foreach (var x in o.Tags) f.T("  + " + x.Tag + (x.Price != 0 ? "  (+" + M(x.Price) + ")" : ""), false, false, "l");
                if (!string.IsNullOrEmpty(o.Note)) f.T("  * " + o.Note, false, false, "l");
            }
            f.Dot();
            if (t.Calcs.Count > 0)
            {
                f.Two("Ara Toplam", M(t.PlainSum));
                foreach (var c in t.Calcs) f.Two(c.Name, M(c.CalcAmount));
                f.Sp();
            }
            f.Inv("TOPLAM  " + M(t.Sum) + " " + para, true);
            f.Sp();             // toplam ile alttaki satırlar arasına boşluk
            double tendered = 0;
            // Change is worked out as in Hazirla: each payment counts the larger of tendered and
            // amount.
            foreach (var odemeSatiri in t.Payments) { f.Two(odemeSatiri.Name, M(odemeSatiri.Amount)); tendered += odemeSatiri.Tendered > odemeSatiri.Amount ? odemeSatiri.Tendered : odemeSatiri.Amount; }
            if (tendered - t.Paid > 0.004) f.Two("Para Üstü", M(tendered - t.Paid), true);
            if (t.Paid > 0 && t.Remaining > 0.004) f.Two("KALAN", M(t.Remaining), true, true);
            f.T(n + " kalem · " + q.ToString("0.##", Tr) + " ürün", false, false, "c");
            f.Hr2();
            foreach (var h in (db.Setting("receipt_footer", "").Replace("\r", "").Split('\n')).Where(x => x.Trim().Length > 0)) f.T(h.Trim(), true, false, "c");
            f.T("Mali değeri yoktur", false, false, "c");
            // Paket servis fişlerinde barkod (kurye okutur)
            if (musteriVarligi != null && ctrId > 0 && db.Setting("print_barcode", "1") != "0")
            {
                f.Sp(); // barkod ile diğer metin arasında boşluk
                f.Bar(t.Id.ToString(CultureInfo.InvariantCulture));
            }
            Queue(db, pid, receipt ? "Fiş" : "Hesap", t.Id, f, user, (int)L(pr["copies"]));
            return true;
        }

        // ---------------------------------------------------------------- kuyruk
        private static void Queue(TenantDb db, long printerId, string job, long ticketId, Fis f, string user, int copies)
        {
            // The body holds the clamped width, at least one copy, and the raw line dictionaries
            // that Drain parses back. The job starts as pending with zero tries.
            string body = J.Str(J.Obj("w", f.W, "copies", Math.Max(1, copies), "lines", f.Lines));
            db.Run("INSERT INTO print_queue(date,job,ticket_id,ticket_json,status,user,printer_id,body,tries) VALUES(?,?,?,'','pending',?,?,?,0)",
                Schema.Now(), job, ticketId, user ?? "", printerId, body);
            Kick();
        }

        // Yazıcı deneme sayfası.
        public static void Test(TenantDb db, long printerId, string user)
        {
            var p = db.Get("SELECT * FROM printers WHERE id=?", printerId);
            // A missing printer raises a 404 PosError.
            if (p == null) throw new PosError(404, "Yazıcı bulunamadı.");
            var f = new Fis((int)L(p["width"]));
            // The sample lines use each style, and the long product name shows wrapping in the
            // name column.
            f.T(db.Setting("name", "MimeroPOS").ToUpper(Tr), true, true, "c").T("Yazıcı deneme sayfası", false, false, "c").Hr2();
            f.Inv("SİYAH ŞERİT", true);
            f.T("Yazıcı: " + S(p["name"])).T("Windows: " + S(p["device"])).T("Genişlik: " + f.W + " karakter").Hr();
            f.Item("ÜRÜN", "ADET", "TUTAR", true).Dot()
                .Item("Mercimek Çorbası", "2", M(180)).Item("Uzun adlı bir ürün kaydırılarak yazılır", "1", M(420)).Dot();
            f.Inv("TOPLAM  600,00 " + db.Setting("currency", "₺"), true);
            f.Sp().Bar("12345").T("Türkçe: ğüşıöçĞÜŞİÖÇ ₺", false, false, "c");
            // A test job has no ticket (id 0) and always prints one copy.
            Queue(db, printerId, "Test", 0, f, user, 1);
        }

        /// <summary>
        /// Wakes the worker at once; jobs queued close together are picked up in the same pass.
        /// </summary>
        static void Kick() { _kick.Set(); }
    }
}
