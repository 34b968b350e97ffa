// Stand-in for the register maker's native library (inposext.dll with its Qt/OpenSSL runtime) and for the fiscal
// register (ÖKC) it talks to. Neither can run here, so this is a simulated register, written only from the calls
// PriteRa makes: Initialize listens on ip:port and waits for the register to connect over TCP; the register
// then takes sale items and payments, keeps the sale and daily totals, numbers receipts, runs X and Z reports,
// lists its sections and uses up its paper roll. What it prints goes as text lines to the connected peer, which
// stands for the register itself and may send back "kagit <lines>" (load a roll, 0 = out of paper),
// "durum <InposEcrState>" (key lock / menu state) and "kisim <no> <vat%> <name>" (program a section).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Inpos
{
    public enum InposExtError { Success = 0, SocketError = 1, ConnectionNotOpen = 3, EcrStateInvalid = 4, EcrSaleStateInvalid = 5, PrinterPaperNotFound = 7, KeywordError, TerminalSicilError, PacketError, PacketHmacError, InvalidParameter, ReceiptPrintFail }
    public enum InposExtErrorDetail { ProcessSuccess, SocketBindFailed, InvalidTerminalSicil, InvalidIpAddress, InvalidPort, InvalidSection, InvalidUnitPrice, InvalidItemDiscountAmount, InvalidPaymentAmount }
    public enum InposEcrState { Open, KeylockReadedBeforeUsage, NoOperator, UsageOpen, PaymentCompleted, SysMenu, ZReadRequest, Slip, CreditCardTransactionState, PaymentTransactionState, ErrorActionNeeded, UnKnownErrorActionNeeded, Boot }
    public enum InposEcrSaleState { DataNotAvailable, SectionNotAssigned, TaxGroupPercentNotAssigned, TaxGroupPercentInvalid, SaleVoidLimitExceeded, SaleLowerLimitExceeded, AmountInvalid, PaymentCompleted }
    public enum PaymentType { Card = 0, Cash = 1 }
    public enum Unit { }
    public enum InvoiceType { }
    public enum CustomerNoType { Vkn, Tckn }

    public struct InposEcrSaleItem { public string name; public ulong unitPrice; public uint multiplier; public int discountRate; public ulong discountAmount; public byte section; public Unit unit; }
    public struct InposEcrMultipleSaleItems
    {
        public int count; public InposEcrSaleItem[] items;
        public InposEcrMultipleSaleItems(int n) { count = n; items = new InposEcrSaleItem[10]; }
    }
    public struct InposEcrSaleTotals { public ulong amountToPay, totalAmount, totalVat, cashPaymentAmount, creditCardPaymentAmount; }
    public struct InposSaleReceipt
    {
        public uint receiptNo, zNo, eruNo; public ulong dateTime;
        public InposSaleReceipt(uint receiptNo, uint zNo, uint eruNo, ulong dateTime) { this.receiptNo = receiptNo; this.zNo = zNo; this.eruNo = eruNo; this.dateTime = dateTime; }
    }
    public struct InposInvoiceData { public InvoiceType invoiceType; public CustomerNoType noType; public string customerNo, invoiceNo; public uint slipCount, printDeliveryNote; }

    public static class InposExt
    {
        static TcpListener _dinle; static string _dinleAdres;
        static TcpClient _kasa; static string _gelen = "";
        static InposExtErrorDetail _detay;
        // register memory: key lock state, sections (no -> vat%, name), paper left in lines, counters
        static InposEcrState _durum = InposEcrState.Open;
        static readonly SortedDictionary<byte, KeyValuePair<int, string>> _kisim = new SortedDictionary<byte, KeyValuePair<int, string>> {
            { 1, new KeyValuePair<int, string>(10, "YEMEK %10") }, { 2, new KeyValuePair<int, string>(10, "İÇECEK %10") },
            { 3, new KeyValuePair<int, string>(20, "ALKOLLÜ %20") }, { 4, new KeyValuePair<int, string>(20, "DİĞER %20") } };
        static int _kagit = 2000;
        static uint _fisNo, _zNo = 1, _gunFis; const uint Eku = 1;
        static InposEcrSaleTotals _gun;
        // the open sale, and the last receipt waiting to be read
        static bool _satis, _faturali; static InposEcrSaleState _satisDurum;
        static InposEcrSaleTotals _top; static readonly List<string> _satirlar = new List<string>();
        static InposSaleReceipt? _fis; static InposEcrSaleTotals _fisTop;

        public static string Version() { return "benzetim 1.0"; }
        public static InposExtErrorDetail ErrorDetail() { return _detay; }

        public static InposExtError Initialize(uint applicationNo, string ecrSerial, string ip, ushort port, uint timeout)
        {
            IPAddress adres;
            if ((ecrSerial ?? "").Length != 12) return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidTerminalSicil);
            if (!IPAddress.TryParse(ip, out adres)) return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidIpAddress);
            if (port == 0) return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidPort);
            Close();
            if (_dinle == null || _dinleAdres != ip + ":" + port)
            {
                CloseAll();
                try { _dinle = new TcpListener(adres, port); _dinle.Start(); _dinleAdres = ip + ":" + port; }
                catch (SocketException) { _dinle = null; return Hata(InposExtError.SocketError, InposExtErrorDetail.SocketBindFailed); }
            }
            // the register connects in; until it does the answer is SocketError
            for (var son = DateTime.Now.AddMilliseconds(timeout); !_dinle.Pending(); Thread.Sleep(20))
                if (DateTime.Now >= son) return Hata(InposExtError.SocketError, InposExtErrorDetail.ProcessSuccess);
            _kasa = _dinle.AcceptTcpClient(); _gelen = "";
            return Hata(InposExtError.Success, InposExtErrorDetail.ProcessSuccess);
        }

        public static void Close() { if (_kasa != null) _kasa.Close(); _kasa = null; }
        public static void CloseAll() { Close(); if (_dinle != null) _dinle.Stop(); _dinle = null; }

        public static InposExtError EcrSaleState(uint timeout, out InposEcrState state, out InposEcrSaleState saleState)
        {
            var r = Bagli(); state = _durum; saleState = _satisDurum;
            return r;
        }
        public static InposExtError EcrState(uint timeout, out InposEcrState state) { var r = Bagli(); state = _durum; return r; }

        public static InposExtError SaleState(uint timeout, out InposEcrSaleState saleState, ref InposEcrSaleTotals totals, ref InposSaleReceipt receipt)
        {
            var r = Bagli(); saleState = _satisDurum; if (r != InposExtError.Success) return r;
            totals = _top; receipt = new InposSaleReceipt(_fisNo + 1, _zNo, Eku, 0);
            return r;
        }

        public static InposExtError CheckPrinterPaper(uint timeout)
        {
            var r = Bagli(); if (r != InposExtError.Success) return r;
            return _kagit > 0 ? InposExtError.Success : InposExtError.PrinterPaperNotFound;
        }

        public static InposExtError StartSale(uint timeout) { return Baslat(false); }
        public static InposExtError StartSaleWithInvoice(uint timeout) { return Baslat(true); }
        static InposExtError Baslat(bool fatura)
        {
            var r = Bagli(); if (r != InposExtError.Success) return r;
            if (_durum != InposEcrState.Open && _durum != InposEcrState.KeylockReadedBeforeUsage) return InposExtError.EcrStateInvalid;
            _satis = true; _faturali = fatura; _durum = InposEcrState.UsageOpen; _satisDurum = InposEcrSaleState.DataNotAvailable;
            _top = new InposEcrSaleTotals(); _satirlar.Clear();
            return r;
        }

        public static InposExtError AddMultipleSaleItems(uint timeout, ref InposEcrMultipleSaleItems items, ref InposEcrSaleTotals totals)
        {
            var r = Acik(); if (r != InposExtError.Success) return r;
            var yeni = _top; var satir = new List<string>();
            for (int i = 0; i < items.count; i++)
            {
                var k = items.items[i];
                KeyValuePair<int, string> kisim;
                if (k.section < 1 || k.section > 8) return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidSection);
                if (!_kisim.TryGetValue(k.section, out kisim)) { _satisDurum = InposEcrSaleState.SectionNotAssigned; return InposExtError.EcrSaleStateInvalid; }
                if (k.unitPrice == 0 || k.multiplier == 0) return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidUnitPrice);
                // line amount = price x quantity in thousandths, rounded half away from zero, less the discount
                ulong tutar = (ulong)Math.Round(k.unitPrice * (decimal)k.multiplier / 1000, MidpointRounding.AwayFromZero);
                if (k.discountAmount >= tutar) { _satisDurum = InposEcrSaleState.AmountInvalid; return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidItemDiscountAmount); }
                tutar -= k.discountAmount;
                yeni.totalAmount += tutar; yeni.amountToPay += tutar;
                yeni.totalVat += (ulong)Math.Round(tutar * (decimal)kisim.Key / (100 + kisim.Key), MidpointRounding.AwayFromZero);
                satir.Add(string.Format(CultureInfo.InvariantCulture, "{0} x{1:0.###} {2} {3}", k.name, k.multiplier / 1000m, kisim.Value, TL(tutar)));
            }
            _top = yeni; totals = yeni; _satirlar.AddRange(satir);
            return r;
        }

        public static InposExtError AddPayment(PaymentType type, ulong amount)
        {
            var r = Acik(); if (r != InposExtError.Success) return r;
            if (amount == 0 || _top.amountToPay == 0 || (type != PaymentType.Cash && amount > _top.amountToPay)) return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidPaymentAmount);
            Ode(type, amount);
            return r;
        }
        static void Ode(PaymentType type, ulong amount)
        {
            if (type == PaymentType.Cash) _top.cashPaymentAmount += amount; else if (type == PaymentType.Card) _top.creditCardPaymentAmount += amount;
            _satirlar.Add((type == PaymentType.Cash ? "NAKİT " : type == PaymentType.Card ? "KART " : "ÖDEME " + (int)type + " ") + TL(amount));
            _top.amountToPay -= Math.Min(amount, _top.amountToPay);
            if (_top.amountToPay == 0) { _durum = InposEcrState.PaymentCompleted; _satisDurum = InposEcrSaleState.PaymentCompleted; }
        }

        // the last payment pays what is left, in the given type; then the receipt is printed
        public static InposExtError EndSale(PaymentType type)
        {
            var r = Acik(); if (r != InposExtError.Success) return r;
            if (_faturali) return InposExtError.EcrSaleStateInvalid;
            if (_kagit <= 0) return InposExtError.PrinterPaperNotFound;
            if (_top.amountToPay > 0) Ode(type, _top.amountToPay);
            return Bitir("FİŞ");
        }
        public static InposExtError EndSaleWithInvoice(ref InposInvoiceData data)
        {
            var r = Acik(); if (r != InposExtError.Success) return r;
            if (!_faturali || _top.amountToPay > 0) return InposExtError.EcrSaleStateInvalid;
            if (_kagit <= 0) return InposExtError.PrinterPaperNotFound;
            _satirlar.Insert(0, "FATURA " + data.invoiceNo + " " + data.noType + " " + data.customerNo + " x" + data.slipCount + (data.printDeliveryNote > 0 ? " İRSALİYELİ" : ""));
            return Bitir("FATURA");
        }
        static InposExtError Bitir(string tur)
        {
            _fisNo++; _gunFis++;
            var fis = new InposSaleReceipt(_fisNo, _zNo, Eku, (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            _satirlar.Insert(0, tur + " NO " + _fisNo + " Z " + _zNo);
            _satirlar.Add("TOPLAM " + TL(_top.totalAmount) + " KDV " + TL(_top.totalVat));
            Yazdir(_satirlar);
            _gun.totalAmount += _top.totalAmount; _gun.totalVat += _top.totalVat;
            _gun.cashPaymentAmount += _top.cashPaymentAmount; _gun.creditCardPaymentAmount += _top.creditCardPaymentAmount;
            _fis = fis; _fisTop = _top;
            Kapat();
            return InposExtError.Success;
        }

        public static InposExtError WaitReceiptData(uint timeout, ref InposSaleReceipt receipt, ref InposEcrSaleTotals totals)
        {
            var r = Bagli(); if (r != InposExtError.Success) return r;
            if (_fis == null) return InposExtError.EcrSaleStateInvalid;
            receipt = _fis.Value; totals = _fisTop; _fis = null;
            return r;
        }

        public static InposExtError CancelSale(uint timeout)
        {
            var r = Acik(); if (r != InposExtError.Success) return r;
            Yazdir(new List<string> { "İPTAL " + TL(_top.totalAmount) });
            Kapat();
            return r;
        }

        public static InposExtError XReport() { return Rapor("X"); }
        public static InposExtError ZReport() { return Rapor("Z"); }
        static InposExtError Rapor(string tur)
        {
            var r = Bagli(); if (r != InposExtError.Success) return r;
            if (_satis) return InposExtError.EcrStateInvalid;
            if (_kagit <= 0) return InposExtError.ReceiptPrintFail;
            Yazdir(new List<string> { tur + " RAPORU Z " + _zNo + " FİŞ " + _gunFis, "TOPLAM " + TL(_gun.totalAmount) + " KDV " + TL(_gun.totalVat),
                "NAKİT " + TL(_gun.cashPaymentAmount) + " KART " + TL(_gun.creditCardPaymentAmount) });
            // a Z report closes the day: the next day starts at receipt 1 with zero totals
            if (tur == "Z") { _zNo++; _fisNo = 0; _gunFis = 0; _gun = new InposEcrSaleTotals(); }
            return r;
        }

        public static InposExtError SectionData(uint timeout, ref InposEcrSaleItem item)
        {
            var r = Bagli(); if (r != InposExtError.Success) return r;
            KeyValuePair<int, string> k;
            if (!_kisim.TryGetValue(item.section, out k)) return Hata(InposExtError.InvalidParameter, InposExtErrorDetail.InvalidSection);
            item.name = k.Value; item.unitPrice = 0;
            return r;
        }

        // ---- the link to the register ----
        static InposExtError Hata(InposExtError e, InposExtErrorDetail d) { _detay = d; return e; }
        static InposExtError Acik()
        {
            var r = Bagli();
            return r != InposExtError.Success ? r : _satis ? r : InposExtError.EcrSaleStateInvalid;
        }
        static void Kapat()
        {
            _satis = false; _faturali = false; _top = new InposEcrSaleTotals(); _satirlar.Clear();
            if (_durum == InposEcrState.UsageOpen || _durum == InposEcrState.PaymentCompleted) _durum = InposEcrState.Open;
            _satisDurum = InposEcrSaleState.DataNotAvailable;
        }
        // a closed peer is a lost link; lines the register sent are applied before each call
        static InposExtError Bagli()
        {
            _detay = InposExtErrorDetail.ProcessSuccess;
            if (_kasa == null) return InposExtError.ConnectionNotOpen;
            try
            {
                var s = _kasa.Client;
                if (s.Poll(0, SelectMode.SelectRead) && s.Available == 0) { Close(); return InposExtError.SocketError; }
                while (s.Available > 0) { var b = new byte[s.Available]; _gelen += Encoding.UTF8.GetString(b, 0, s.Receive(b)); }
            }
            catch (SocketException) { Close(); return InposExtError.SocketError; }
            for (int n; (n = _gelen.IndexOf('\n')) >= 0; _gelen = _gelen.Substring(n + 1)) Komut(_gelen.Substring(0, n).Trim().Split(new[] { ' ' }, 4));
            return InposExtError.Success;
        }
        static void Komut(string[] p)
        {
            int n, kdv; InposEcrState d;
            if (p[0] == "kagit" && p.Length > 1 && int.TryParse(p[1], out n)) _kagit = Math.Max(0, n);
            else if (p[0] == "durum" && p.Length > 1 && Enum.TryParse(p[1], out d)) _durum = d;
            else if (p[0] == "kisim" && p.Length > 3 && int.TryParse(p[1], out n) && n >= 1 && n <= 8 && int.TryParse(p[2], out kdv)) _kisim[(byte)n] = new KeyValuePair<int, string>(kdv, p[3]);
        }
        // printing sends the lines to the register and uses up one line of paper each
        static void Yazdir(List<string> satirlar)
        {
            _kagit = Math.Max(0, _kagit - satirlar.Count);
            try { var b = Encoding.UTF8.GetBytes(string.Join("\n", satirlar) + "\n"); _kasa.GetStream().Write(b, 0, b.Length); } catch { }
        }
        static string TL(ulong k) { return ((decimal)k / 100).ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
