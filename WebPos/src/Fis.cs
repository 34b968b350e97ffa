/*
 * Defines the print tables, the Turkish culture and wake-up signal shared by the printer code, and
 * the in-memory receipt model. Fis collects lines as small dictionaries with keys t (text), b
 * (bold), d (big), a (alignment) and, for styled lines, k. The queue code serialises these lines
 * and later turns them back into FisSatir rows. Bag carries the values a template is filled from.
 * Takma maps English field and section names to the Turkish names that templates use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Alfa;

namespace WebPos
{
    // Yazıcı motoru. Akış şudur:
    //  1) Sunucu fişi SATIRLAR olarak kurar (metin + kalın + büyük + hizalama).
    //  2) Satırlar print_queue kuyruğuna yazılır; kuyruk işçisi (servis içi iş parçacığı) bunları Windows
    //     yazıcısına ham bayt olarak basar.
    public static partial class Yazici
    {
        /// <summary>
        /// Only printers and print_routes are created here. EnsureSchema runs this text and then
        /// adds the job columns to print_queue. Every column has a default, so inserts may leave
        /// them out.
        /// </summary>
        public const string Ddl = @"
CREATE TABLE IF NOT EXISTS printers(id INTEGER PRIMARY KEY, name TEXT NOT NULL, device TEXT DEFAULT '', width INTEGER DEFAULT 42, copies INTEGER DEFAULT 1, active INTEGER DEFAULT 1, departments TEXT DEFAULT '', station TEXT DEFAULT '', sort INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS print_routes(id INTEGER PRIMARY KEY, printer_id INTEGER NOT NULL, group_code TEXT DEFAULT '', menu_item_id INTEGER DEFAULT 0, job TEXT DEFAULT 'kitchen');";

        /// <summary>
        /// Used for Turkish upper-casing, where i becomes İ, and for number and date formatting
        /// throughout the printer code.
        /// </summary>
        static readonly CultureInfo Tr = new CultureInfo("tr-TR");
        /// <summary>
        /// Kick sets this event to wake the queue worker before its 3-second timeout. Because it
        /// auto-resets, several sets before the worker wakes count as a single wake.
        /// </summary>
        static readonly System.Threading.AutoResetEvent _kick = new System.Threading.AutoResetEvent(false);

        // Fiş gövdesi: satır listesi ve genişlik.
        class Fis
        {
            public readonly int W;
            public readonly List<object> Lines = new List<object>();
            /// <summary>
            /// Width is clamped to 24–64 characters: a printer set to 80 renders at 64, and one set
            /// to 20 renders at 24.
            /// </summary>
            public Fis(int w) { W = Math.Max(24, Math.Min(64, w)); }
            public Fis T(string t, bool bold = false, bool big = false, string align = "l")
            {
                Lines.Add(J.Obj("t", t ?? "", "b", bold, "d", big, "a", align));
                return this;
            }
            // Biçem anahtarı taşıyan satır.
            Fis K(string k, string t, bool bold = false, bool big = false)
            {
                // Keyed lines are always centred. Ciz reads k to merge repeated separators and
                // blank lines.
                Lines.Add(J.Obj("t", t ?? "", "b", bold, "d", big, "a", "c", "k", k));
                return this;
            }
            public Fis Hr() { return K("hr", new string('-', W)); }
            public Fis Hr2() { return K("hr2", new string('=', W)); }
            public Fis Dot() { return K("dot", new string('.', W)); }
            public Fis Sp() { return K("sp", ""); }
            public Fis Inv(string t, bool big = false)
            {
                // Siyah şeritli kalın başlık; metin yarım genişliğe sığmazsa büyük yazı kapanır.
                if (big && (t ?? "").Length > W / 2) big = false;
                return K("inv", t, true, big);
            }
            // Barkod satırı.
            public Fis Bar(string code) { return K("bar", code); }
            public Fis Two(string l, string r, bool bold = false, bool big = false)
            {
                // Big text is double width, so only half the columns are available. If both sides
                // plus one space fit, the gap is padded: at W=42, "Ara Toplam" (10) and "1.250,00"
                // (8) get 24 spaces. Otherwise the left text gets its own line and the right text
                // is right-aligned on the next line.
                int w = big ? W / 2 : W; l = l ?? ""; r = r ?? "";
                if (l.Length + r.Length + 1 > w)
                {
                    T(l, bold, big);
                    return T(new string(' ', Math.Max(0, w - r.Length)) + r, bold, big);
                }
                return T(l + new string(' ', w - l.Length - r.Length) + r, bold, big);
            }
            public Fis Item(string name, string qty, string total, bool bold = false)
            {
                // The columns are the name, a 5-character quantity, and a total of 11 characters
                // at width 40 or more (9 below that). W=42 leaves 26 for the name and W=24 leaves
                // 10. Only the first wrapped name line carries quantity and total.
                const int aw = 5; int tw = W >= 40 ? 11 : 9, nw = Math.Max(8, W - aw - tw);
                var parts = Wrap(name ?? "", nw);
                for (int i = 0; i < parts.Count; i++)
                    T(i == 0 ? parts[i].PadRight(nw) + (qty ?? "").PadLeft(aw) + (total ?? "").PadLeft(tw) : parts[i], bold);
                return this;
            }
            public int NameWidth { get { return Math.Max(8, W - 5 - (W >= 40 ? 11 : 9)); } }
            static List<string> Wrap(string t, int w)
            {
                var lines = new List<string>(); t = t.Trim();
                while (t.Length > w)
                {
                    // Breaks at the last space at or before index w. If that space falls within
                    // the first third, the text is cut hard at w instead; for example, w=26 with
                    // the only space at index 5 cuts at 26.
                    int cut = t.LastIndexOf(' ', w); if (cut <= w / 3) cut = w;
                    lines.Add(t.Substring(0, cut).TrimEnd());
                    t = t.Substring(cut).TrimStart();
                }
                lines.Add(t); return lines;
            }
        }

        // Şablon doldurma verisi: genel alanlar ve yazılacak siparişler.
        class Bag
        {
            public TenantDb Db;
            public Ticket T;
            public List<TOrder> Orders;
            public int Gonderim;
            public string Tur = "hesap";
            public string User = "";
            public string Yazici = "";
            /// <summary>
            /// Global field values keyed by their normalised Turkish name. Hazirla fills this, and
            /// Doldur falls back to it when a loop-local value is absent.
            /// </summary>
            public Dictionary<string, string> Genel = new Dictionary<string, string>();
        }

        // İngilizce alan / bölüm adlarının Türkçe karşılıkları.
        static readonly Dictionary<string, string> Takma = new Dictionary<string, string>() {
            { "LAYOUT", "DÜZEN" }, { "ORDERS", "SİPARİŞLER" }, { "ORDER TAGS", "ETİKETLER" },
            { "PAYMENTS", "ÖDEMELER" }, { "DISCOUNTS", "HESAPLAMALAR" }, { "CALCULATIONS", "HESAPLAMALAR" },
            { "TICKET NO", "FİŞ NO" }, { "TICKET DATE", "TARİH" }, { "TICKET TIME", "SAAT" },
            { "TICKET TOTAL", "TOPLAM" }, { "TOTAL", "TOPLAM" }, { "TICKET NOTE", "ADİSYON NOTU" },
            { "ORDER NAME", "ÜRÜN" }, { "NAME", "ÜRÜN" }, { "QUANTITY", "MİKTAR" }, { "PRICE", "FİYAT" },
            { "TOTAL PRICE", "TUTAR" }, { "PORTION", "PORSİYON" }, { "ORDER TAG NAME", "ETİKET" },
            { "PAYMENT NAME", "ÖDEME" }, { "PAYMENT AMOUNT", "ÖDEME TUTARI" },
            { "CALCULATION NAME", "HESAPLAMA" }, { "CALCULATION TOTAL", "HESAPLAMA TUTARI" },
            { "USER NAME", "KULLANICI" }, { "DEPARTMENT", "DEPARTMAN" }, { "REMAINING", "KALAN" },
            { "PAYMENT TOTAL", "ÖDENEN" } };
    }
}
