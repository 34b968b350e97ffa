/*
 * Runs a line-based JSON bridge between a parent process and a cash register reached through the
 * InposExt library. Main reads one JSON command per stdin line, sends it to Isle, and writes one
 * JSON reply that carries the command's id. A background thread keeps the register connection
 * alive and writes unprompted "olay" lines when the connection changes. Library calls made by
 * commands, the connection loop and the watchdog go through _kilit, and stdout writes go through
 * _yazmaKilidi, so no two threads use the library at once and lines never interleave. A 'baslat'
 * command with a serial number must come first; until then the connection loop idles and
 * connection-dependent commands answer with code 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Inpos;

namespace PriteRa
{
    /// <summary>
    /// MimeroPOS6 ile yazar kasa arasındaki köprü. Ayrı bir EXE olarak çalışır;
    /// inposext.dll (ve Qt çalışma zamanı) ile kasanın TCP portu (varsayılan 59000) arasında köprü kurar.
    ///
    /// stdin'den satır satır JSON komut okunur, stdout'a satır satır JSON
    /// yanıt/olay yazılır (her yanıtta komutun "id"si taşınır).
    /// </summary>
    static class Kopru
    {
        /// <summary>
        /// Serializes InposExt calls across the command thread, the connection thread and the
        /// watchdog thread, and guards _bagli changes that must happen together with a connect or
        /// close.
        /// </summary>
        static readonly object _kilit = new object();
        /// <summary>
        /// Kept separate from _kilit so writing a line to stdout never waits behind a long library
        /// call, such as a 15 second item upload.
        /// </summary>
        static readonly object _yazmaKilidi = new object();
        static TextWriter _out;
        /// <summary>
        /// The 8 MB limit applies both to parsing commands and to serializing replies, so a sale
        /// with many items still fits in one line.
        /// </summary>
        static readonly JavaScriptSerializer _js = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

        // ---- durum ----
        static volatile bool _bagli;
        /// <summary>
        /// Set by 'kapat', by a failed stdout write, by the parent watchdog or at end of input;
        /// both the stdin loop and the connection loop stop on it.
        /// </summary>
        static volatile bool _bitti;
        /// <summary>
        /// True only after 'baslat' supplied a non-empty serial number; while false the connection
        /// loop just waits.
        /// </summary>
        static volatile bool _ayarli;
        /// <summary>
        /// Connection parameters are written by 'baslat' on the command thread and read by the
        /// connection loop on its next Initialize; these defaults hold until then.
        /// </summary>
        static uint _uygulama = 1;
        static string _seri = "", _ip = "0.0.0.0";
        static ushort _port = 59000;
        static string _sonDurum = "";  // aynı olayı tekrar tekrar yazma

        /// <summary>
        /// Lets 'baslat' cut short the connection loop's waits so new settings are tried at once;
        /// being auto-reset, one Set releases one wait.
        /// </summary>
        static readonly AutoResetEvent _uyan = new AutoResetEvent(false);

        [STAThread]
        static int Main(string[] args)
        {
            // No BOM, so the first line the parent reads starts with '{'; AutoFlush sends each
            // reply immediately instead of when a buffer fills.
            _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));

            // MimeroPOS çökerse biz de kapanalım (kasa portunu serbest bırakalım)
            int ebeveyn;
            // The optional first argument is the parent's process id; a missing or non-numeric
            // argument simply skips the watchdog.
            if (args.Length > 0 && int.TryParse(args[0], out ebeveyn))
                Bekci(ebeveyn);

            // Calling Version reports the library version and also shows early whether the native
            // DLLs load; on failure a log event is written and the bridge keeps running, so
            // commands still get replies.
            try { Olay("log", "m", "inposext " + InposExt.Version()); }
            catch (Exception ex) { Olay("log", "m", "Inpos kitaplığı yüklenemedi: " + ex.Message + " (inposext.dll, QtCore4.dll, QtNetwork4.dll, libeay32.dll, msvcr100.dll bu klasörde olmalı)"); }

            new Thread(BaglantiDongusu) { IsBackground = true, Name = "baglanti" }.Start();

            string satir;
            // Ends when the parent closes stdin, or after a command such as 'kapat' set _bitti, in
            // which case the reply to that command is written first.
            while (!_bitti && (satir = stdin.ReadLine()) != null)
            {
                Dictionary<string, object> k = null;
                // Lines that are not a JSON object are dropped with no reply, so the parent gets
                // no id back for them.
                try { k = _js.Deserialize<Dictionary<string, object>>(satir); } catch { }
                if (k == null) continue;
                // Every reply is tagged with an id; a command without one is answered with id 0.
                object id = k.ContainsKey("id") ? k["id"] : 0;
                Dictionary<string, object> yanit;
                try { yanit = Isle(k); }
                catch (Exception ex) { yanit = Hata("Köprü hatası: " + ex.Message, -1); }
                yanit["id"] = id;
                Yaz(yanit);
            }

            _bitti = true;
            // Taking the lock first means any library call still running on the connection thread
            // finishes before the connection is closed.
            lock (_kilit) { try { InposExt.CloseAll(); } catch { } }
            return 0;
        }

        /// <summary>
        /// Polls the parent every 500 ms; once it has exited the bridge closes the register
        /// connection and ends the whole process, releasing the register port even if stdin is
        /// still open.
        /// </summary>
        static void Bekci(int pid)
        {
            new Thread(delegate ()
            {
                // If the id names no running process, GetProcessById throws and the catch leads
                // straight to shutdown.
                try { var p = Process.GetProcessById(pid); while (!p.HasExited) Thread.Sleep(500); } catch { }
                _bitti = true;
                lock (_kilit) { try { InposExt.CloseAll(); } catch { } }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
        }

        // =========================================================================
        // komutlar
        // =========================================================================

        static Dictionary<string, object> Isle(Dictionary<string, object> k)
        {
            // A missing op gives "", which falls to the default branch and is reported as an
            // unknown command.
            var op = S(k, "op");
            switch (op)
            {
                case "baslat":
                {
                    // JSON numbers arrive as doubles; the casts truncate, so a port of 59000.0
                    // becomes 59000.
                    _uygulama = (uint)N(k, "uygulama", 1);
                    // Normalized so " sd0012345678 " is sent as "SD0012345678".
                    _seri = S(k, "seri").Trim().ToUpperInvariant();
                    _ip = S(k, "ip"); if (_ip == "") _ip = "0.0.0.0";
                    _port = (ushort)N(k, "port", 59000);
                    // Any existing connection is closed and marked down under the lock, so the
                    // connection loop reconnects with the new values on its next pass.
                    lock (_kilit) { try { InposExt.CloseAll(); } catch { } _bagli = false; }
                    // The next connection state is reported even when it equals the last one.
                    _sonDurum = "";
                    // An empty serial leaves the bridge unconfigured; the connection loop then
                    // idles and 'durum' reports that no serial number was entered.
                    _ayarli = _seri.Length > 0;
                    _uyan.Set(); // bağlantı döngüsünü uyandır
                    // The reply only confirms the settings; whether the connection succeeds
                    // arrives later as a 'baglanti' event.
                    return Tamam("baglanti", "bekleniyor");
                }
                case "durum":
                    return Durum();

                case "satis":
                    return Satis(k);

                case "iptal":
                    // The call is passed as a lambda so it runs inside Tek's connection check and
                    // lock; the numbers are timeouts handed to the library.
                    return Tek(() => InposExt.CancelSale(10000), "Satış iptal edildi.");

                case "xrapor":
                    return Tek(() => InposExt.XReport(), "X raporu yazdırılıyor.");

                case "zrapor":
                    return Tek(() => InposExt.ZReport(), "Z raporu yazdırılıyor.");

                case "kagit":
                    return Tek(() => InposExt.CheckPrinterPaper(3000), "Kasada kağıt var.");

                case "kisimlar":
                    return Kisimlar();

                case "kapat":
                    // Only sets the flag; the stdin loop stops after this reply is written and
                    // then closes the connection.
                    _bitti = true;
                    return Tamam("m", "kapanıyor");

                default:
                    return Hata("Bilinmeyen komut: " + op, -1);
            }
        }

        // ---- bağlantı döngüsü + kasa durumu yoklaması ----
        static void BaglantiDongusu()
        {
            // Time of the last state poll; it is reset on every successful connect, so the first
            // poll comes 30 seconds after connecting.
            DateTime sonYoklama = DateTime.MinValue;
            while (!_bitti)
            {
                try
                {
                    // Unconfigured: wait up to a second, or until 'baslat' signals, then check
                    // again.
                    if (!_ayarli) { _uyan.WaitOne(1000); continue; }

                    if (!_bagli)
                    {
                        InposExtError r;
                        // Initialize gets 700 ms per attempt, so a register that is not reachable
                        // is retried often without blocking commands for long.
                        // The flag is set under the same lock, so a 'baslat' that closes the
                        // connection cannot come between them.
                        lock (_kilit) { r = InposExt.Initialize(_uygulama, _seri, _ip, _port, 700); _bagli = r == InposExtError.Success; }
                        if (r == InposExtError.Success)
                        {
                            sonYoklama = DateTime.Now;
                            BaglantiOlay(true, "Kasa bağlandı.");
                        }
                        else
                        {
                            var m = r == InposExtError.SocketError
                                ? "Kasanın bağlanması bekleniyor (" + _ip + ":" + _port + ")"
                                : HataMetni(r);
                            // A bind failure means the local listening port is taken, so that case
                            // gets its own message instead of the generic waiting text.
                            if (r == InposExtError.SocketError && Detay() == InposExtErrorDetail.SocketBindFailed)
                                m = "Port " + _port + " başka bir program tarafından kullanılıyor.";
                            BaglantiOlay(false, m);
                            // Socket errors, which include a register that has not connected yet,
                            // are retried after 300 ms; any other error waits 5 s. A 'baslat' cuts
                            // either wait short.
                            _uyan.WaitOne(r == InposExtError.SocketError ? 300 : 5000);
                        }
                        continue;
                    }

                    // bağlıyken kasa kendi haline mi gitti?
                    if ((DateTime.Now - sonYoklama).TotalSeconds >= 30)
                    {
                        InposEcrState kasa; InposEcrSaleState sat;
                        InposExtError r;
                        lock (_kilit) { r = InposExt.EcrSaleState(1000, out kasa, out sat); }
                        sonYoklama = DateTime.Now;
                        if (r == InposExtError.SocketError || r == InposExtError.ConnectionNotOpen)
                        {
                            // Close and flag change happen under one lock, so a command waiting
                            // for the lock sees _bagli false afterwards and refuses to run.
                            lock (_kilit) { try { InposExt.Close(); } catch { } _bagli = false; }
                            BaglantiOlay(false, "Kasa bağlantısı koptu, yeniden bağlanılıyor…");
                            continue;
                        }
                    }
                    // Idle tick of at most one second while connected, so the 30 s poll check and
                    // _bitti are seen promptly.
                    _uyan.WaitOne(1000);
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions are reported as a disconnect and retried after 3 s
                    // instead of ending the thread.
                    BaglantiOlay(false, "Bağlantı hatası: " + ex.Message);
                    _uyan.WaitOne(3000);
                }
            }
        }

        /// <summary>
        /// Writes a 'baglanti' event only when the flag or message differs from the previous one;
        /// the key puts "1" or "0" before the message, so a connect gives "1Kasa bağlandı.".
        /// Repeated 300 ms retries with the same message therefore produce one event.
        /// </summary>
        static void BaglantiOlay(bool bagli, string m)
        {
            var anahtar = (bagli ? "1" : "0") + m;
            if (anahtar == _sonDurum) return;
            _sonDurum = anahtar;
            Yaz(new Dictionary<string, object> { { "olay", "baglanti" }, { "bagli", bagli }, { "mesaj", m } });
        }

        /// <summary>
        /// Always replies ok true with bagli, seri and port; when connected it adds register and
        /// sale state from a 2 s query, and if that query fails only a message is added, so callers
        /// should look for 'kasa' rather than rely on 'ok'.
        /// </summary>
        static Dictionary<string, object> Durum()
        {
            var d = Tamam("bagli", _bagli);
            d["seri"] = _seri;
            d["port"] = (int)_port;
            // The version is left out if the library cannot be called.
            try { d["surum"] = InposExt.Version(); } catch { }
            if (!_bagli)
            {
                d["mesaj"] = _ayarli ? "Kasanın bağlanması bekleniyor" : "Kasa sicil numarası girilmedi";
                return d;
            }
            InposEcrState kasa; InposEcrSaleState sat;
            InposExtError r;
            lock (_kilit) { r = InposExt.EcrSaleState(2000, out kasa, out sat); }
            if (r != InposExtError.Success) { d["mesaj"] = HataMetni(r); return d; }
            d["kasa"] = kasa.ToString();
            d["kasaMetin"] = KasaMetni(kasa);
            d["satisDurum"] = sat.ToString();
            return d;
        }

        // ---- satış ----
        static Dictionary<string, object> Satis(Dictionary<string, object> k)
        {
            // Runs the whole sale under _kilit: state and paper checks, start, items in batches,
            // total comparison, payments, end and receipt wait. Holding the lock throughout keeps
            // the connection loop's poll from interleaving with the sale, and it can be held for
            // up to five minutes on the invoice path and again during the receipt wait.
            if (!_bagli) return Hata("Yazar kasa bağlı değil. Kasa açık mı, aynı ağda mı, eşleme yapıldı mı?", 2);

            var kalemler = L(k, "kalemler");
            var odemeler = L(k, "odemeler");
            // A 'fatura' value that is not a JSON object counts as absent, giving an ordinary
            // sale.
            var fatura = k.ContainsKey("fatura") ? k["fatura"] as Dictionary<string, object> : null;
            if (kalemler.Count == 0) return Hata("Satış kalemi yok.", -1);

            lock (_kilit)
            {
                InposEcrState kasa; InposEcrSaleState sat;
                var r = InposExt.EcrSaleState(3000, out kasa, out sat);
                if (r != InposExtError.Success) return Hata("Kasa durumu alınamadı: " + HataMetni(r), (int)r);
                // Only these two states allow a sale; any other state is returned with code 6 and
                // its name so the caller can show KasaMetni's instruction.
                if (kasa != InposEcrState.Open && kasa != InposEcrState.KeylockReadedBeforeUsage)
                    return Hata(KasaMetni(kasa), 6, kasa);

                r = InposExt.CheckPrinterPaper(3000);
                // Only a definite missing-paper result stops the sale; other results of the paper
                // check are not acted on.
                if (r == InposExtError.PrinterPaperNotFound) return Hata("Yazar kasada kağıt yok.", (int)r);

                r = fatura != null ? InposExt.StartSaleWithInvoice(10000) : InposExt.StartSale(10000);
                if (r != InposExtError.Success) return Hata("Satış başlatılamadı: " + HataMetni(r), (int)r);

                // kalemleri 10'arlı gönder
                var toplam = new InposEcrSaleTotals();
                // Items go in batches of ten: with 23 items i takes 0, 10 and 20, sending 10, 10
                // and 3 items, and toplam is passed by ref through every batch.
                for (int i = 0; i < kalemler.Count; i += 10)
                {
                    var grup = new InposEcrMultipleSaleItems(0);
                    for (int j = i; j < Math.Min(i + 10, kalemler.Count); j++)
                    {
                        // An entry that is not an object gives null here; S and N then fall back
                        // to their defaults, producing an empty name and zero price.
                        var kal = kalemler[j] as Dictionary<string, object>;
                        // The caller's numbers are cast straight to integers with no scaling, so
                        // fractions are truncated; carpan defaults to 1000 and kisim to 1, and
                        // names are cut to 52 characters.
                        grup.items[grup.count++] = new InposEcrSaleItem
                        {
                            name = Kisalt(S(kal, "ad"), 52),
                            unitPrice = (ulong)N(kal, "fiyat", 0),
                            multiplier = (uint)N(kal, "carpan", 1000),  // binde bir
                            discountRate = 0,
                            discountAmount = (ulong)N(kal, "indirim", 0),
                            section = (byte)N(kal, "kisim", 1),
                            unit = (Unit)(int)N(kal, "birim", 0)
                        };
                    }
                    r = InposExt.AddMultipleSaleItems(15000, ref grup, ref toplam);
                    if (r != InposExtError.Success)
                    {
                        // The sale state is read before CancelSale, so the explanation describes
                        // the rejected item rather than the cancelled sale.
                        var m = "Kalem eklenemedi: " + HataMetni(r) + SatisDurumMetni();
                        InposExt.CancelSale(10000);
                        return Hata(m, (int)r);
                    }
                }

                // kasada hesaplanan toplamı adisyon toplamıyla karşılaştır; tutmazsa satışı iptal et
                var fis = new InposSaleReceipt(0, 0, 0, 0);
                var kasaToplami = new InposEcrSaleTotals();
                InposExt.SaleState(5000, out InposEcrSaleState _, ref kasaToplami, ref fis);
                // The check is skipped when the caller sends no total or the register reports
                // zero; for example a target of 12500 against 12450 cancels with code -2, showing
                // "124,50 TL" and "125,00 TL".
                ulong hedef = (ulong)N(k, "toplam", 0);  // POS'taki fiş toplamı
                if (hedef > 0 && kasaToplami.amountToPay > 0 && kasaToplami.amountToPay != hedef)
                {
                    InposExt.CancelSale(10000);
                    return Hata("Kasadaki toplam (" + TL(kasaToplami.amountToPay) + ") adisyon toplamıyla ("
                        + TL(hedef) + ") tutmuyor; satış iptal edildi. Kısım / indirim ayarlarını kontrol edin.", -2);
                }

                // ödemeler (ana akışta son ödeme bitirmek içindir)
                var odemeSirasi = new List<KeyValuePair<PaymentType, ulong>>();
                foreach (var o in odemeler)
                {
                    var odemeVerisi = o as Dictionary<string, object>;
                    // Entries that are not objects or whose amount is missing, zero or negative
                    // are dropped.
                    if (odemeVerisi == null || N(odemeVerisi, "tutar", 0) <= 0) continue;
                    // A missing 'tip' defaults to 1 before the cast to PaymentType.
                    odemeSirasi.Add(new KeyValuePair<PaymentType, ulong>((PaymentType)(int)N(odemeVerisi, "tip", 1), (ulong)N(odemeVerisi, "tutar", 0)));
                }
                // With no usable payment, a single zero cash payment is used so the sale still
                // ends with a payment type.
                if (odemeSirasi.Count == 0) odemeSirasi.Add(new KeyValuePair<PaymentType, ulong>(PaymentType.Cash, 0));
                // Sorted by Sira: cash first, card next, others last, so the final entry, which
                // finishes the sale, is a card payment whenever one exists; cash 5000 plus card
                // 7500 gives AddPayment(Cash, 5000) and then card as the finishing payment.
                odemeSirasi.Sort(delegate (KeyValuePair<PaymentType, ulong> a, KeyValuePair<PaymentType, ulong> b)
                    { return Sira(a.Key).CompareTo(Sira(b.Key)); });

                // All but the last payment are added with their amounts here; the last one is
                // handled by the branches below.
                for (int i = 0; i < odemeSirasi.Count - 1; i++)
                {
                    r = InposExt.AddPayment(odemeSirasi[i].Key, odemeSirasi[i].Value);
                    if (r != InposExtError.Success)
                    {
                        return Hata("Ödeme eklenemedi: " + HataMetni(r) + SatisDurumMetni(), (int)r);
                    }
                }

                // For invoice sales the last payment is also added with its amount, then the
                // register state is polled every 500 ms for up to five minutes until it reports
                // PaymentCompleted; only then is the invoice data sent, and a timeout returns code
                // -3 with the last state.
                if (fatura != null)
                {
                    // faturalı satışta önce ödeme tamamlanmalı (kart işlemi bitsin), sonra EndSaleWithInvoice
                    r = InposExt.AddPayment(odemeSirasi[odemeSirasi.Count - 1].Key, odemeSirasi[odemeSirasi.Count - 1].Value);
                    if (r != InposExtError.Success) return Hata("Ödeme eklenemedi: " + HataMetni(r), (int)r);

                    DateTime sinir = DateTime.Now.AddMinutes(5);
                    while (DateTime.Now < sinir)
                    {
                        InposExt.EcrState(2000, out kasa);
                        if (kasa == InposEcrState.PaymentCompleted) break;
                        Thread.Sleep(500);
                    }
                    if (kasa != InposEcrState.PaymentCompleted)
                        return Hata("Faturalı satışta ödeme tamamlanmadı (kasa: " + KasaMetni(kasa) + ").", -3, kasa);

                    // A 10-character customer number is sent as Vkn and any other length as Tckn;
                    // the slip count is at least 1.
                    var fd = new InposInvoiceData
                    {
                        invoiceType = (InvoiceType)(int)N(fatura, "tur", 0),
                        noType = S(fatura, "no").Length == 10 ? CustomerNoType.Vkn : CustomerNoType.Tckn,
                        customerNo = S(fatura, "no"),
                        invoiceNo = S(fatura, "faturaNo"),
                        slipCount = (uint)Math.Max(1, N(fatura, "adet", 1)),
                        printDeliveryNote = (uint)N(fatura, "irsaliye", 0)
                    };
                    r = InposExt.EndSaleWithInvoice(ref fd);
                    if (r != InposExtError.Success) return Hata("Faturalı satış bitirilemedi: " + HataMetni(r), (int)r);
                }
                else
                {
                    // Without an invoice the last payment is passed only by type; its amount is
                    // not sent.
                    r = InposExt.EndSale(odemeSirasi[odemeSirasi.Count - 1].Key);
                    if (r != InposExtError.Success)
                    {
                        return Hata("Satış bitirilemedi: " + HataMetni(r) + SatisDurumMetni(), (int)r);
                    }
                }

                // fiş bilgisi (fiş no, Z no, toplamlar)
                var fisToplami = new InposEcrSaleTotals();
                // Waits up to 300 s for the receipt; the reply below is built from whatever fis
                // and the totals hold, even when this fails.
                r = InposExt.WaitReceiptData(300000, ref fis, ref fisToplami);
                var d = Tamam("fisNo", (long)fis.receiptNo);
                d["zNo"] = (long)fis.zNo;
                d["ekuNo"] = (long)fis.eruNo;
                d["tarih"] = (long)fis.dateTime;
                d["toplam"] = (long)fisToplami.totalAmount;
                d["kdv"] = (long)fisToplami.totalVat;
                d["nakit"] = (long)fisToplami.cashPaymentAmount;
                d["kart"] = (long)fisToplami.creditCardPaymentAmount;
                // The sale has already been ended, so a failed receipt wait still returns the
                // receipt fields, but with ok false and belirsiz true; the caller must check the
                // register rather than treat it as a plain failure and retry.
                if (r != InposExtError.Success)
                {
                    d["ok"] = false;
                    d["hata"] = "Fiş bilgisi alınamadı (" + HataMetni(r) + "). Fişin kasadan çıkıp çıkmadığını kontrol edin.";
                    d["kod"] = (int)r;
                    d["belirsiz"] = true;
                }
                return d;
            }
        }

        /// <summary>
        /// Cash ranks 0, card 1 and every other type 2; Satis relies on this order to make card the
        /// finishing payment.
        /// </summary>
        static int Sira(PaymentType t)
        {
            switch (t) { case PaymentType.Card: return 1; case PaymentType.Cash: return 0; default: return 2; }
        }

        /// <summary>
        /// Queries sections 1 to 8 one at a time under the lock, each with a 3 s timeout; failed
        /// queries are left out silently, so an empty list can mean none are defined or every query
        /// failed.
        /// </summary>
        static Dictionary<string, object> Kisimlar()
        {
            if (!_bagli) return Hata("Yazar kasa bağlı değil.", 2);
            var liste = new List<object>();
            lock (_kilit)
            {
                for (byte s = 1; s <= 8; s++)
                {
                    var it = new InposEcrSaleItem { section = s, name = "" };
                    var r = InposExt.SectionData(3000, ref it);
                    if (r == InposExtError.Success)
                        liste.Add(new Dictionary<string, object> { { "no", (int)s }, { "ad", it.name ?? "" }, { "fiyat", (long)it.unitPrice } });
                }
            }
            return Tamam("kisimlar", liste);
        }

        /// <summary>
        /// Shared wrapper for single library calls: refuse with code 2 when disconnected, call
        /// under the lock, then map the result to an error or to the given success message.
        /// </summary>
        static Dictionary<string, object> Tek(Func<InposExtError> f, string tamam)
        {
            if (!_bagli) return Hata("Yazar kasa bağlı değil.", 2);
            InposExtError r;
            lock (_kilit) { r = f(); }
            if (r != InposExtError.Success) return Hata(HataMetni(r), (int)r);
            return Tamam("m", tamam);
        }

        /// <summary>
        /// If the detail call throws, ProcessSuccess is returned, so callers comparing against a
        /// specific detail simply find no match.
        /// </summary>
        static InposExtErrorDetail Detay()
        {
            try { return InposExt.ErrorDetail(); } catch { return InposExtErrorDetail.ProcessSuccess; }
        }

        // kasanın bildirdiği satış durumunu hata iletisine eklenecek açıklamaya çevirir
        static string SatisDurumMetni()
        {
            // Returns a suffix beginning with " — " to append to an error message, or "" when the
            // sale state cannot be read; the query uses a 3 s timeout.
            try
            {
                InposEcrSaleTotals tot = new InposEcrSaleTotals();
                var fis = new InposSaleReceipt(0, 0, 0, 0);
                InposEcrSaleState s;
                if (InposExt.SaleState(3000, out s, ref tot, ref fis) != InposExtError.Success) return "";
                switch (s)
                {
                    case InposEcrSaleState.DataNotAvailable:
                    case InposEcrSaleState.SectionNotAssigned:
                        return " — Kısım kasada tanımlı değil (Ayarlar → Kısım eşlemesi).";
                    case InposEcrSaleState.TaxGroupPercentNotAssigned:
                    case InposEcrSaleState.TaxGroupPercentInvalid:
                        return " — Kısmın KDV oranı geçersiz; kasada kısımları kontrol edin.";
                    case InposEcrSaleState.SaleVoidLimitExceeded:
                    case InposEcrSaleState.SaleLowerLimitExceeded:
                        return " — Satış limiti aşıldı (faturalı satış gerekir).";
                    case InposEcrSaleState.AmountInvalid:
                        return " — Geçersiz tutar (indirim toplamdan büyük olabilir).";
                    case InposEcrSaleState.PaymentCompleted:
                        return " — Kasada kart işlemi bekleniyor.";
                    default:
                        return " — satış durumu: " + s;
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Maps register states to instructions for the operator; states not listed fall back to
        /// the enum name.
        /// </summary>
        static string KasaMetni(InposEcrState s)
        {
            switch (s)
            {
                case InposEcrState.Open:
                case InposEcrState.KeylockReadedBeforeUsage: return "Kasa hazır.";
                case InposEcrState.NoOperator: return "Yazar kasada kasiyer girişi yapılmamış: kasada kasiyer girişi yapın.";
                case InposEcrState.UsageOpen: return "Yazar kasada açık bir satış var: kasada satışı bitirin ya da iptal edin.";
                case InposEcrState.PaymentCompleted: return "Yazar kasada faturalı satış bilgisi bekleniyor.";
                case InposEcrState.SysMenu: return "Yazar kasa rapor ekranında: kasada satış ekranına dönün.";
                case InposEcrState.ZReadRequest: return "Yazar kasa Z raporu istiyor: kasadan Z raporu alın.";
                case InposEcrState.Slip: return "Yazar kasa slip yazdırıyor; birazdan tekrar deneyin.";
                case InposEcrState.CreditCardTransactionState:
                case InposEcrState.PaymentTransactionState: return "Yazar kasada ödeme / kart işlemi sürüyor.";
                case InposEcrState.ErrorActionNeeded:
                case InposEcrState.UnKnownErrorActionNeeded: return "Yazar kasa kullanılamıyor (hata durumunda): kasanın ekranını kontrol edin.";
                case InposEcrState.Boot: return "Yazar kasa açılıyor; birazdan tekrar deneyin.";
                default: return "Yazar kasa durumu: " + s;
            }
        }

        /// <summary>
        /// InvalidParameter is refined by reading the library's error detail; unlisted errors show
        /// both the error and detail enum names.
        /// </summary>
        static string HataMetni(InposExtError e)
        {
            switch (e)
            {
                case InposExtError.SocketError: return "kasa bağlantısı yok";
                case InposExtError.ConnectionNotOpen: return "kasa bağlantısı kurulmadı";
                case InposExtError.EcrStateInvalid: return "kasa bu işlem için uygun durumda değil";
                case InposExtError.EcrSaleStateInvalid: return "satış bu işlem için uygun durumda değil";
                case InposExtError.PrinterPaperNotFound: return "kasada kağıt yok";
                case InposExtError.KeywordError: return "kasa ile eşleme (GMP3) geçersiz: eşleme yeniden yapılmalı";
                case InposExtError.TerminalSicilError: return "eşlenen program bu değil: kasada eşleme yeniden yapılmalı";
                case InposExtError.PacketError:
                case InposExtError.PacketHmacError: return "kasa ile şifreli haberleşme hatası (eşlemeyi kontrol edin)";
                case InposExtError.InvalidParameter:
                {
                    var d = Detay();
                    if (d == InposExtErrorDetail.InvalidTerminalSicil) return "kasa sicil numarası 12 karakter olmalı (ör. SD0012345678)";
                    if (d == InposExtErrorDetail.InvalidIpAddress) return "IP adresi geçersiz";
                    if (d == InposExtErrorDetail.InvalidPort) return "port geçersiz";
                    if (d == InposExtErrorDetail.InvalidSection) return "kısım numarası geçersiz";
                    if (d == InposExtErrorDetail.InvalidUnitPrice) return "ürün fiyatı geçersiz";
                    if (d == InposExtErrorDetail.InvalidItemDiscountAmount) return "indirim tutarı geçersiz";
                    if (d == InposExtErrorDetail.InvalidPaymentAmount) return "ödeme tutarı geçersiz";
                    return "geçersiz değer (" + d + ")";
                }
                case InposExtError.ReceiptPrintFail: return "rapor yazdırılamadı";
                default: return e + " (" + Detay() + ")";
            }
        }

        // =========================================================================
        // yardımcılar
        // =========================================================================

        static Dictionary<string, object> Tamam(string k, object v)
        {
            // Every success reply starts with ok true and one named value; callers add further
            // keys to it.
            return new Dictionary<string, object> { { "ok", true }, { k, v } };
        }
        /// <summary>
        /// kod is either the library error cast to int or a bridge code: -1 bad command or
        /// exception, -2 total mismatch, -3 invoice payment not completed, 2 not connected, 6
        /// register not ready.
        /// </summary>
        static Dictionary<string, object> Hata(string m, int kod, InposEcrState? kasa = null)
        {
            var d = new Dictionary<string, object> { { "ok", false }, { "hata", m }, { "kod", kod } };
            if (kasa.HasValue) d["kasa"] = kasa.Value.ToString();
            return d;
        }

        /// <summary>
        /// Event lines carry "olay" instead of "id", so the parent can tell them from command
        /// replies.
        /// </summary>
        static void Olay(string olay, string k, object v)
        {
            Yaz(new Dictionary<string, object> { { "olay", olay }, { k, v } });
        }

        /// <summary>
        /// Serializing outside the lock keeps the lock short; a failed write, as when the parent
        /// has closed stdout, sets _bitti so both loops stop.
        /// </summary>
        static void Yaz(Dictionary<string, object> d)
        {
            var satir = _js.Serialize(d);
            lock (_yazmaKilidi)
            {
                try { _out.WriteLine(satir); } catch { _bitti = true; }
            }
        }

        /// <summary>
        /// A null dictionary, a missing key and a null value all give "", so callers can Trim or
        /// take Length without checks.
        /// </summary>
        static string S(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v);
        }
        /// <summary>
        /// Accepts JSON numbers or numeric strings read with the invariant culture, so "12.5" is
        /// 12.5; values that cannot be converted give def.
        /// </summary>
        static double N(Dictionary<string, object> d, string k, double def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return def; }
        }
        /// <summary>
        /// Any non-string sequence, such as a JSON array, is copied into a new list; anything else,
        /// including a missing key, gives an empty list.
        /// </summary>
        static List<object> L(Dictionary<string, object> d, string k)
        {
            object v;
            if (d != null && d.TryGetValue(k, out v) && v is IEnumerable && !(v is string))
            {
                var l = new List<object>();
                foreach (object o in (IEnumerable)v) l.Add(o);
                return l;
            }
            return new List<object>();
        }
        /// <summary>
        /// Trims first and then cuts to n characters, so surrounding spaces never use up the limit.
        /// </summary>
        static string Kisalt(string s, int n)
        {
            s = (s ?? "").Trim();
            if (s.Length > n) return s.Substring(0, n);
            return s;
        }
        // 1234 kuruş -> "12,34 TL"
        static string TL(ulong kurus)
        {
            // Formats with Turkish grouping and decimal separators: 1234 becomes "12,34 TL" and
            // 123456 becomes "1.234,56 TL".
            return ((decimal)kurus / 100).ToString("N2", new CultureInfo("tr-TR")) + " TL";
        }
    }
}
