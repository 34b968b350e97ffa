using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WebPos
{
    /// <summary>
    /// SambaPOS musteri kartindaki serbest metni ayristirir.
    ///
    /// SambaPOS'ta musteri karti "Ad Soyad,Telefon" diye tek satirda
    /// girildiginde tum metin oldugu gibi ad alanina kaydedilebiliyor.
    /// Bu sinif ad alanindan ve ozel alanlardan telefonlari cikarir,
    /// kalan metinden sade bir ad uretir, adres parcalarini tek Adres
    /// alaninda birlestirir.
    /// </summary>
    public static class MusteriAyristir
    {
        private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

        // Telefon — 10 rakam, opsiyonel ulke/ic hat on ekiyle:
        //   5551530454, 0555 153 04 54, 0555-153-04-54,
        //   +905551530454, 905551530454, 555 1530454,
        //   2124225567, (0212) 422 55 67, 0 212 422 55 67
        // Insan goruntuleme icin Goster() 0 + 3-3-2-2 bicimine getirir.
        private static readonly Regex RxTel = new Regex(
            @"(?<![\d])" +
            @"(?:\+?9\s?0[\s\-]?|0)?" +          // opsiyonel ulke/ic hat on eki
            @"[\s(]*" +
            @"([2-5]\d{2})" +                    // 3 haneli alan kodu / operator
            @"[\s)\-.]*" +
            @"(\d{3})" +
            @"[\s\-.]*" +
            @"(\d{2})" +
            @"[\s\-.]*" +
            @"(\d{2})" +
            @"(?![\d])");

        // Bir deger TAMAMI telefon mu (sadece telefon — etiketsiz, artik yok)?
        private static readonly Regex RxTamTel = new Regex(
            @"^\s*(?:\+?9\s?0[\s\-]?|0)?[\s(]*([2-5]\d{2})[\s)\-.]*(\d{3})[\s\-.]*(\d{2})[\s\-.]*(\d{2})\s*$");

        /// <summary>Once kucuk harfe cevir, Turkce karakterleri sadelestir,
        /// noktalama/cift bosluklari kaldir.</summary>
        public static string Sade(string s)
        {
            // The Turkish culture lowercases "I" to dotless "ı", which the next replace turns into
            // "i"; the invariant culture would give a different result for "İ".
            s = (s ?? "").ToLower(Tr)
                .Replace('ç', 'c').Replace('ğ', 'g').Replace('ı', 'i')
                .Replace('ö', 'o').Replace('ş', 's').Replace('ü', 'u')
                .Replace('â', 'a').Replace('î', 'i').Replace('û', 'u');
            // Any character left outside a-z, 0-9, underscore and space becomes a space, so keys
            // like "Müşteri Adı:" reduce to "musteri adi".
            s = Regex.Replace(s, @"[^a-z0-9_ ]", " ");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        // ─── Alan tipi tespiti ─────────────────────────────────────────────

        private static bool TelAlani(string k)
        {
            k = Sade(k);
            // "siparis no", "kapi no" gibi telefon-olmayan alanlar telefon sayilmaz.
            if (Regex.IsMatch(k, @"siparis|order|kapi|daire|bina|vergi|kimlik|fatura|tc ")) return false;
            return Regex.IsMatch(k, @"tel|gsm|cep|phone|mobil|numara");
        }

        private static bool IsimAlani(string k)
        {
            k = Sade(k);
            // "adres" içeren alan hiçbir zaman ad değildir.
            if (k.Contains("adres")) return false;
            return k == "ad" || k == "adi" || k == "isim" || k == "name" || k == "musteri"
                || Regex.IsMatch(k,
                    @"musteri ?adi|ad ?soyad|adi ?soyadi|isim ?soyisim|customer ?name|" +
                    @"firma ?adi|unvan|" +
                    @"^ad_|_ad$|_adi$|_name$|_isim$");
        }

        private static bool AdresAlani(string k)
        {
            k = Sade(k);
            return Regex.IsMatch(k,
                @"adres|address|mahalle|sokak|cadde|semt|bolge|ilce|kapi|daire|" +
                @"apartman|bina|blok|site|tarif");
        }

        // Siparis no, kimlik, limit, puan gibi alanlar telefon taramasina girmez.
        private static bool NumaraOlmayanAlan(string k)
        {
            return Regex.IsMatch(Sade(k),
                @"siparis|order|no$|id$|kod|limit|bonus|puan|mesafe|iskonto|" +
                @"tutar|fiyat|vergi|kimlik|tc");
        }

        /// <summary>Serbest metinden tum cep + sabit numaralari 10 haneli
        /// bicimde, tekil ve sirayla doner.</summary>
        public static List<string> Numaralar(string s)
        {
            var liste = new List<string>();
            if (string.IsNullOrEmpty(s)) return liste;
            foreach (Match m in RxTel.Matches(s))
            {
                // The four groups drop any prefix and separators, so "+90 555 153 04 54" and
                // "0555-153-04-54" both become "5551530454" and deduplicate as one number.
                string d10 = m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value;
                if (!liste.Contains(d10)) liste.Add(d10);
            }
            return liste;
        }

        /// <summary>Insan goruntuleme: 555 1530454 -> 0555 153 04 54</summary>
        public static string Goster(string d10)
        {
            if (d10 == null) return "";
            // Input not exactly ten characters long is returned unchanged.
            if (d10.Length != 10) return d10;
            return "0" + d10.Substring(0, 3) + " " + d10.Substring(3, 3) + " "
                + d10.Substring(6, 2) + " " + d10.Substring(8, 2);
        }

        private static string Deger(object v)
        {
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        private static bool HarfVar(string s)
        {
            return s.Any(char.IsLetter);
        }

        /// <summary>Telefonlari metinden silip kalan artik ayraclari
        /// temizler; harf kalmazsa bos doner.</summary>
        private static string AddanIsim(string ad)
        {
            string temiz = RxTel.Replace(ad ?? "", " ");
            temiz = Regex.Replace(temiz, @"\s+", " ");
            // Art arda gelen ayraclardan tek " - " kalsin.
            temiz = Regex.Replace(temiz, @"(\s*[-–—_/|,:;]\s*){2,}", " - ");
            // Trailing "(" is stripped but trailing ")" and "." are kept, so a name ending in a
            // closed parenthesis stays intact.
            temiz = Regex.Replace(temiz, @"^[\s\-–—_/|,:;.()]+|[\s\-–—_/|,:;(]+$", "");
            temiz = Regex.Replace(temiz, @"\(\s*\)", "").Trim();
            // Text without any letter, such as leftover digits or punctuation, yields an empty
            // name so the caller falls back.
            if (!HarfVar(temiz)) return "";
            return temiz;
        }

        /// <summary>Ayristirma sonucu.</summary>
        public class Sonuc
        {
            public string Ad;
            public List<string> Telefonlar = new List<string>();
            public Dictionary<string, object> Ozel;
            /// <summary>True: ad alanlarindan ya da ad metninden harf iceren
            /// bir ad ayiklandi. False: ad telefon ya da "Müşteri" ile
            /// olusturuldu.</summary>
            public bool AdBulundu;
        }

        /// <summary>
        /// SambaPOS'un ad alanindaki ve ozel alanlardaki metni ayirir:
        /// telefonlar, ad, birlesik adres ve kalan ozel alanlar.
        /// </summary>
        public static Sonuc Coz(string sambaAd, Dictionary<string, object> ozel)
        {
            // A null dictionary is treated as empty, so only the name text is parsed.
            if (ozel == null) ozel = new Dictionary<string, object>();
            var sonuc = new Sonuc();

            // 1) Telefonlar: hem telefon alanlarindan hem ad metninden
            //    (numara bazli tekillestirilir).
            foreach (KeyValuePair<string, object> kv in ozel)
                if (TelAlani(kv.Key))
                    foreach (string n in Numaralar(Deger(kv.Value)))
                        if (!sonuc.Telefonlar.Contains(n)) sonuc.Telefonlar.Add(n);
            foreach (string n in Numaralar(sambaAd))
                if (!sonuc.Telefonlar.Contains(n)) sonuc.Telefonlar.Add(n);

            // 1.5) Degeri tamamen telefon olan diger alanlar; telefon-olmayan
            //      ve adres alanlari taranmaz.
            foreach (KeyValuePair<string, object> kv in ozel)
            {
                // Phone fields were scanned in step 1; order numbers, IDs, amounts and address
                // parts can contain ten digits that would otherwise pass as phones.
                if (TelAlani(kv.Key) || NumaraOlmayanAlan(kv.Key) || AdresAlani(kv.Key)) continue;
                Match t = RxTamTel.Match(Deger(kv.Value));
                if (t.Success)
                {
                    string tamTelefon = t.Groups[1].Value + t.Groups[2].Value
                        + t.Groups[3].Value + t.Groups[4].Value;
                    if (!sonuc.Telefonlar.Contains(tamTelefon)) sonuc.Telefonlar.Add(tamTelefon);
                }
            }

            // 2) Ad: isim alanlarindan ilk uygun deger, yoksa ad metninden ayiklama.
            string adKaynagi = ozel
                .Where(kv => IsimAlani(kv.Key))
                .Select(kv => Deger(kv.Value))
                .FirstOrDefault(v => v.Length > 0 && HarfVar(v) && Numaralar(v).Count == 0) ?? "";

            if (adKaynagi.Length == 0)
            {
                adKaynagi = AddanIsim(sambaAd);
            }

            adKaynagi = Regex.Replace(adKaynagi, @"\s+", " ").Trim();
            // Caps the name at 120 characters, applied after whitespace is collapsed.
            if (adKaynagi.Length > 120) adKaynagi = adKaynagi.Substring(0, 120);
            sonuc.AdBulundu = adKaynagi.Length > 0;
            // Fallback order: extracted name, then "Müşteri" plus the first formatted phone, then
            // the raw trimmed input text, then plain "Müşteri".
            sonuc.Ad = adKaynagi.Length > 0
                ? adKaynagi
                : (sonuc.Telefonlar.Count > 0
                    ? "Müşteri " + Goster(sonuc.Telefonlar[0])
                    : (sambaAd ?? "").Trim().Length > 0 ? sambaAd.Trim() : "Müşteri");

            // 3) Adres: "adres" alani varsa o, yoksa adres parcalari birlestirilir.
            string adresMetni = ozel
                .Where(kv => Sade(kv.Key) == "adres")
                .Select(kv => Deger(kv.Value))
                .FirstOrDefault(v => v.Length > 0) ?? "";
            if (adresMetni.Length == 0)
            {
                // Address parts are joined in dictionary order; empty values and the literal text
                // "null" are dropped, and repeated values appear once.
                adresMetni = string.Join(", ", ozel
                    .Where(kv => AdresAlani(kv.Key) && Sade(kv.Key) != "adres")
                    .Select(kv => Deger(kv.Value))
                    .Where(v => v.Length > 0 && !v.Equals("null", StringComparison.OrdinalIgnoreCase))
                    .Distinct());
            }

            var yeniOzel = new Dictionary<string, object>();

            // 4) Telefon / Telefon 2 ..., Adres, sonra diger alanlar.
            // The "Telefon" field is rewritten below with the first phone alone, so its own value
            // does not keep the other numbers.
            var digitValues = ozel.Where(kv => kv.Key != "Telefon").Select(kv => kv.Value)
                .Select(v => new string(Deger(v).Where(Char.IsDigit).ToArray()))
                .Where(v => v.Length >= 10)
                .ToList();

            if (sonuc.Telefonlar.Count > 0)
                yeniOzel["Telefon"] = Goster(sonuc.Telefonlar[0]);

            int sira = 2;
            foreach (string ekTel in sonuc.Telefonlar.Skip(1))
            {
                // Ek telefon zaten bir ozel alan degerinde geciyorsa yeniden basilmaz.
                if (digitValues.Any(v => v.EndsWith(ekTel))) continue;
                while (yeniOzel.ContainsKey("Telefon " + sira) || ozel.ContainsKey("Telefon " + sira)) sira++;
                yeniOzel["Telefon " + sira] = Goster(ekTel);
                sira++;
            }

            if (adresMetni.Length > 0)
                yeniOzel["Adres"] = adresMetni;

            foreach (KeyValuePair<string, object> kv in ozel)
            {
                string deger = Deger(kv.Value);
                // This only happens for keys already written above, such as "Telefon", "Telefon 2"
                // or "Adres"; the input value then goes under "<key> (SambaPOS)" unless it is
                // empty or repeats known data.
                if (yeniOzel.ContainsKey(kv.Key))
                {
                    // Ayni adli alan zaten yazildiysa: deger bos ya da ayni
                    // bilgiyi tasiyorsa atlanir, aksi halde ayri alan olarak eklenir.
                    var numaralar = Numaralar(deger);
                    bool tekrarMi;
                    // An address is compared as whole text, while other keys count as duplicates
                    // only when every number they hold is already among the extracted phones.
                    if (Sade(kv.Key) == "adres")
                        tekrarMi = deger.Length == 0 || deger == Deger(yeniOzel[kv.Key]);
                    else
                        tekrarMi = deger.Length == 0
                            || (numaralar.Count > 0 && numaralar.All(sonuc.Telefonlar.Contains));
                    if (!tekrarMi)
                    {
                        string ekAnahtar = kv.Key + " (SambaPOS)";
                        if (!yeniOzel.ContainsKey(ekAnahtar)) yeniOzel[ekAnahtar] = deger;
                    }
                }
                else
                {
                    yeniOzel[kv.Key] = deger;
                }
            }

            sonuc.Ozel = yeniOzel;
            return sonuc;
        }

        /// <summary>Telefon alanlarinda henuz bulunmayan numaralari ozel'e
        /// Telefon, Telefon 2 ... olarak ekler (mevcut alanlarla cakismadan).</summary>
        public static void TelefonlariEkle(Dictionary<string, object> ozel, IEnumerable<string> telefonlar)
        {
            // A number is added only when no phone-type field already contains it; an empty
            // "Telefon" value is overwritten before numbered keys are tried.
            foreach (string n in telefonlar)
                if (!ozel.Any(kv => TelAlani(kv.Key) && Numaralar(Deger(kv.Value)).Contains(n)))
                {
                    if (!ozel.ContainsKey("Telefon") || Deger(ozel["Telefon"]).Length == 0)
                        ozel["Telefon"] = Goster(n);
                    else
                    {
                        int i = 2;
                        while (ozel.ContainsKey("Telefon " + i)) i++;
                        ozel["Telefon " + i] = Goster(n);
                    }
                }
        }

        /// <summary>Musteriye ait telefon numaralarini 10 haneli bicimde doner.
        /// Numara yoksa liste bos gelir.</summary>
        public static List<string> KayitNumaralari(string ad, Dictionary<string, object> ozel)
        {
            return Coz(ad, ozel).Telefonlar;
        }

        /// <summary>True: ad metninde hic harf yok ve en az bir telefon
        /// numarasi iceriyor.</summary>
        public static bool AdNumara(string ad)
        {
            // Text like "0555 153 04 54" qualifies, while any letter at all makes this false.
            return !string.IsNullOrEmpty(ad) && !HarfVar(ad) && Numaralar(ad).Count > 0;
        }
    }
}
