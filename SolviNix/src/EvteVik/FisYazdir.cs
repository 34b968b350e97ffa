/*
 * Builds an ESC/POS byte stream for a receipt and sends it to a named Windows printer as one RAW
 * spool document, and lists the installed printers to choose from. Yaz first turns the lines into
 * bytes through Bayt, which writes each line through Metin and the low-level Ek. It then opens the
 * printer and sends the whole buffer in a single WritePrinter call. Every copy starts with a
 * printer reset and the lira glyph upload, so each copy stands alone and the glyph is there
 * whatever the printer held before.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace EvteVik
{
    /// <summary>
    /// Fiş satırlarını ESC/POS baytlarına çevirir ve Windows yazıcı kuyruğuna (winspool) ham (RAW) belge olarak gönderir.
    /// </summary>
    public static class FisYazdir
    {
        // PC857 (Türkçe) kod sayfası; onda olmayan karakter "?" olur.
        static readonly System.Text.Encoding Pc857 = System.Text.Encoding.GetEncoding(857, new System.Text.EncoderReplacementFallback("?"), System.Text.DecoderFallback.ReplacementFallback);
        // ₺ PC857'de yok: ESC & ile '~' koduna kullanıcı tanımlı karakter (yazı A, 12x24, sütun başına 3 bayt) olarak yüklenir.
        static readonly byte[] Lira = { 0x1B, 0x26, 3, (byte)'~', (byte)'~', 12,
            0x00, 0x00, 0x00, 0x00, 0x19, 0x80, 0x00, 0x19, 0x80, 0x0F, 0xFF, 0xF8, 0x0F, 0xFF, 0xF8, 0x00, 0x33, 0x18,
            0x00, 0x66, 0x18, 0x00, 0x66, 0x18, 0x00, 0xCC, 0x78, 0x00, 0x00, 0x60, 0x00, 0x07, 0x80, 0x00, 0x00, 0x00 };

        /// <summary>Bu bilgisayarda kurulu yazıcıların adları.</summary>
        public static List<string> Yazicilar()
        {
            var r = new List<string>();
            int gerek, adet;
            // The first call only asks for the buffer size the list needs.
            EnumPrinters(6, null, 4, IntPtr.Zero, 0, out gerek, out adet);
            // A required size of zero or less ends the call with an empty list, before anything is
            // allocated.
            if (gerek <= 0) return r;
            IntPtr buf = Marshal.AllocHGlobal(gerek);
            try
            {
                // The second call fills buf. If it fails, the last Win32 error becomes a
                // Win32Exception, and the finally still frees the buffer.
                if (!EnumPrinters(6, null, 4, buf, gerek, out gerek, out adet)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The PRINTER_INFO_4 records lie back to back from the start of buf, so record i
                // is read at offset i times the marshalled struct size. PtrToStructure copies the
                // names into managed strings, which is why they stay valid after FreeHGlobal.
                int boy = Marshal.SizeOf(typeof(PRINTER_INFO_4));
                for (int i = 0; i < adet; i++)
                    r.Add(((PRINTER_INFO_4)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + i * boy), typeof(PRINTER_INFO_4))).pPrinterName);
            }
            finally { Marshal.FreeHGlobal(buf); }
            return r;
        }

        /// <summary>Satırları <paramref name="copies"/> kopya (her biri kesilerek) <paramref name="device"/> yazıcısına basar; hata atar.</summary>
        public static void Yaz(string device, int width, List<FisSatir> lines, int copies)
        {
            // The bytes are built before the printer is opened, so an exception from Bayt leaves
            // no spool handle behind.
            var b = Bayt(width, lines, copies);
            IntPtr h;
            // If OpenPrinter fails, this throws at once. Only after it succeeds does the outer
            // finally own the handle and close it.
            if (!OpenPrinter(device, out h, IntPtr.Zero)) throw Hata("\"" + device + "\" yazıcısı açılamadı");
            try
            {
                // RAW makes the spooler pass the ESC/POS bytes to the printer unchanged instead of
                // rendering them through the driver. EndDocPrinter is reached only if this call
                // succeeded.
                if (!StartDocPrinter(h, 1, new DOC_INFO_1 { pDocName = "MimeroPOS fiş", pDataType = "RAW" })) throw Hata("Yazdırma başlatılamadı");
                try
                {
                    StartPagePrinter(h);
                    int yazilan;
                    // A short write, where fewer bytes than the buffer were accepted, counts the
                    // same as a failed call.
                    if (!WritePrinter(h, b, b.Length, out yazilan) || yazilan != b.Length) throw Hata("Yazıcıya gönderilemedi");
                    EndPagePrinter(h);
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        static Exception Hata(string m)
        {
            // The last Win32 error is available because the imports set SetLastError = true. The
            // message is the caption followed by the system text for that code in parentheses.
            int hataKodu = Marshal.GetLastWin32Error();
            return new Win32Exception(hataKodu, m + " (" + new Win32Exception(hataKodu).Message + ")");
        }

        /// <summary>ESC/POS baytları: her kopya başta sıfırlanır, sonda kesilir.</summary>
        static byte[] Bayt(int width, List<FisSatir> lines, int copies)
        {
            var o = new MemoryStream();
            // Math.Max turns zero or negative copies into one copy. Each pass repeats the full
            // sequence, so three copies give three complete, cut receipts in one document.
            for (int c = 0; c < Math.Max(1, copies); c++)
            {
                Ek(o, 0x1B, 0x40, 0x1B, 0x74, 13);          // ESC @ sıfırla, ESC t 13 = PC857 Türkçe
                Ek(o, Lira);
                foreach (var l in lines)
                {
                    // Double-size text is twice as wide, so rule lines get half as many
                    // characters: with width 42, a double-size hr line is 21 dashes.
                    int w = l.CiftBoy ? width / 2 : width;
                    // Hiza picks the alignment: c centres, r right-aligns, and any other value
                    // left-aligns.
                    Ek(o, 0x1B, 0x61, (byte)(l.Hiza == "c" ? 1 : l.Hiza == "r" ? 2 : 0));
                    // Bold is on for Kalin lines and always for inv lines. GS ! 0x11 doubles width
                    // and height for CiftBoy lines and 0 restores normal size, so every line sets
                    // both explicitly rather than inheriting the previous line's mode.
                    Ek(o, 0x1B, 0x45, (byte)(l.Kalin || l.Tur == "inv" ? 1 : 0), 0x1D, 0x21, (byte)(l.CiftBoy ? 0x11 : 0));
                    switch (l.Tur)
                    {
                        case "hr": Metin(o, new string('-', w)); break;
                        case "hr2": Metin(o, new string('=', w)); break;
                        case "dot": Metin(o, new string('.', w)); break;
                        case "sp": break;
                        case "inv":
                            // The text is padded to the full width so the reversed band spans the paper.
                            string t = l.Yazi.Length >= w ? l.Yazi : l.Yazi.PadLeft((w + l.Yazi.Length) / 2).PadRight(w);
                            // Reverse mode is switched off right after the text, so the line feed
                            // and the following lines print normally.
                            Ek(o, 0x1D, 0x42, 1); Metin(o, t); Ek(o, 0x1D, 0x42, 0);
                            break;
                        case "bar":
                            // CODE128 set B, 80 dots high, module width 2, digits printed below.
                            var kod = new List<byte> { (byte)'{', (byte)'B' };
                            // Characters outside printable ASCII cannot go into set B and are sent
                            // as '?'.
                            foreach (char ch in l.Yazi) kod.Add(ch >= 32 && ch < 127 ? (byte)ch : (byte)'?');
                            // The final length byte counts the two set-selection bytes plus one
                            // byte per character, as GS k form 73 expects.
                            Ek(o, 0x1D, 0x68, 80, 0x1D, 0x77, 2, 0x1D, 0x48, 2, 0x1D, 0x6B, 73, (byte)kod.Count);
                            Ek(o, kod.ToArray());
                            break;
                        default: Metin(o, l.Yazi); break;
                    }
                    Ek(o, 0x0A);
                }
                // Emphasis, size and alignment go back to their defaults before the cut, so the
                // printer is left in plain, left-aligned mode.
                Ek(o, 0x1B, 0x45, 0, 0x1D, 0x21, 0, 0x1B, 0x61, 0);
                Ek(o, 0x1D, 0x56, 66, 0);                    // GS V B 0: kesim konumuna besle ve kes
            }
            return o.ToArray();
        }

        static void Metin(MemoryStream o, string t)
        {
            foreach (char ch in t)
            {
                // ESC % 1 yalnız ₺ için kullanıcı tanımlı kümeyi seçer.
                if (ch == '₺') { Ek(o, 0x1B, 0x25, 1, (byte)'~', 0x1B, 0x25, 0); continue; }
                // Every other character is encoded on its own through the PC857 encoding, so a
                // character missing from that code page becomes a single '?' byte.
                Ek(o, Pc857.GetBytes(new[] { ch }));
            }
        }

        /// <summary>
        /// Appends all given bytes to the stream. The params form lets command bytes be listed
        /// inline at the call sites.
        /// </summary>
        static void Ek(MemoryStream o, params byte[] b) { o.Write(b, 0, b.Length); }

        /// <summary>
        /// This is a class rather than a struct, so the marshaller hands StartDocPrinter a pointer
        /// to it. pOutputFile is never set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DOC_INFO_1 { public string pDocName; public string pOutputFile; public string pDataType; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PRINTER_INFO_4 { public string pPrinterName; public string pServerName; public int Attributes; }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string name, out IntPtr h, IntPtr defaults);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool StartDocPrinter(IntPtr h, int level, [In] DOC_INFO_1 di);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr h, byte[] b, int n, out int yazilan);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumPrinters(int flags, string name, int level, IntPtr buf, int cb, out int gerek, out int adet);
    }
}
