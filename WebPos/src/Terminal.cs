/*
 * Keeps an editable in-memory copy (Draft) of each open ticket screen and persists it on demand.
 * Every endpoint except Open, Discard and the multi-ticket or screen commands finds the draft with
 * Bul and locks on it. It then builds a fresh RuleCtx, applies operations through Uygula or fires
 * rules through Kural.Fire, and answers with the Durum snapshot. Kaydet is the only save path for
 * drafts: it checks the stored version against BaseVersion, stamps unsent lines with the next
 * order number, stores the ticket and sends those lines to the kitchen. A screen's life is Open,
 * any number of Get/Op/Command calls, then Close, Bill, a settling Pay, Discard, or a move that
 * empties the ticket, each of which ends in Birak.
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
    // Sunucu tarafı adisyon terminali (/api/terminal/*): adisyon bellekteki bir taslakta (Draft) düzenlenir,
    // kapatınca Adisyon.Store ile yazılır; yeni satırlar yeni gönderim numarasıyla kilitlenip mutfağa gider.
    // İşlemler (ops): add, note, entity, ticketNote, ticketTag, orderTag, qty, remove (gönderilmemiş satır),
    // gift, void, move, discount (calc), unlock. Satır: "tmp" (istemci anahtarı), "orderId" ya da "lines" listesi.
    // Kurallar Kural.Fire ile çalışır; RuleCtx'in arayüz komutları (ui) sonuçla döner.
    public static class Terminal
    {
        /// <summary>
        /// All tenants share one map keyed by the random draft id, so every lookup compares
        /// Draft.Tenant with the session's tenant code.
        /// </summary>
        static readonly ConcurrentDictionary<string, Draft> _taslaklar = new ConcurrentDictionary<string, Draft>();
        /// <summary>
        /// Maps each draft id to its client "tmp" keys, which point at TOrder instances. The inner
        /// maps are plain dictionaries and are only read or written while the owning draft is
        /// locked. Birak removes them together with the draft.
        /// </summary>
        static readonly ConcurrentDictionary<string, Dictionary<string, TOrder>> _tmpSatirlar = new ConcurrentDictionary<string, Dictionary<string, TOrder>>();
        /// <summary>
        /// Converters for database values: null and DBNull become 0 or "", and everything else is
        /// converted with the invariant culture, so a decimal point is read the same on any server
        /// locale.
        /// </summary>
        static long L(object o) { return o == null || o is DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture); }
        static double D(object o) { return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        static string S(object o) { return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads a request number; any value J.Finite rejects becomes 0, and the cast truncates
        /// toward zero, so 3.9 gives 3 and -2.5 gives -2.
        /// </summary>
        static long N(Dictionary<string, object> d, string k) { double n = J.Num(d, k); return J.Finite(n) ? (long)n : 0; }

        // ---------- güncelleyici / veritabanı değişimi ----------
        public static int Kirli() { return _taslaklar.Values.Count(x => x.Dirty); }
        public static int Acik(int minutes) { var esik = DateTime.UtcNow.AddMinutes(-minutes); return _taslaklar.Values.Count(x => x.Touched >= esik); }
        /// <summary>
        /// Drops every draft and tmp map for all tenants; any screen still open then gets the 404
        /// from Bul on its next call.
        /// </summary>
        public static void ClearAll() { _taslaklar.Clear(); _tmpSatirlar.Clear(); }

        // ---------- taslak ----------
        static Draft Bul(Session s, Dictionary<string, object> b)
        {
            Draft d;
            // A draft belonging to another tenant is reported exactly like an expired one, so ids
            // from other tenants can't be told apart from missing ones.
            if (!_taslaklar.TryGetValue(J.S(b, "draftId"), out d) || d.Tenant != s.T.Code) throw new PosError(404, "Adisyon ekranı bulunamadı (süresi dolmuş olabilir); yeniden açın.");
            // Refreshing Touched on every access keeps an active screen out of the 12-hour sweep
            // in Open and inside the Acik count.
            d.Touched = DateTime.UtcNow;
            // The flag can only be switched on here; no request ever clears it for the rest of the
            // draft's life.
            if (J.IsTrue(b, "mutfakYok")) d.MutfakYok = true;
            return d;
        }
        /// <summary>
        /// Removes the draft and its tmp map; TryRemove simply returns false when an id is already
        /// gone, so a second call raises no error.
        /// </summary>
        static void Birak(Draft d) { Draft x; _taslaklar.TryRemove(d.Id, out x); Dictionary<string, TOrder> m; _tmpSatirlar.TryRemove(d.Id, out m); }
        /// <summary>
        /// Creates the tmp map on first use, so drafts that never added a line may have no entry.
        /// </summary>
        static Dictionary<string, TOrder> TmpSatirlar(Draft d) { return _tmpSatirlar.GetOrAdd(d.Id, _ => new Dictionary<string, TOrder>()); }
        /// <summary>
        /// A new context is built per request, so Ui, Selected and the request flags never carry
        /// over between calls. Rules may set c.MutfakYok separately, and Kaydet checks it next to
        /// the draft's own flag.
        /// </summary>
        static RuleCtx Ctx(Session s, Draft d) { return new RuleCtx { Db = s.T, S = s, T = d.T, MutfakYok = d.MutfakYok }; }

        /// <summary>
        /// Recomputes totals before serializing, then tags each order object with its position
        /// ("index") and, when one exists, its client tmp key, found through a reverse map from
        /// order instance to key.
        /// </summary>
        static Dictionary<string, object> Durum(Session s, Draft d, RuleCtx c)
        {
            var t = d.T;
            Adisyon.Recalc(t);
            var tj = Adisyon.ToJson(t);
            Dictionary<string, TOrder> m;
            var ters = _tmpSatirlar.TryGetValue(d.Id, out m) ? m.ToDictionary(kv => kv.Value, kv => kv.Key) : new Dictionary<TOrder, string>();
            var ol = J.LL(tj["orders"]);
            // The loop is bounded by both lists and pairs JSON entries with t.Orders by position,
            // so an "index" value sent back by the client addresses the same line in Satirlar.
            for (int i = 0; i < ol.Count && i < t.Orders.Count; i++)
            { string k; var od = J.DD(ol[i]); od["index"] = i; if (ters.TryGetValue(t.Orders[i], out k)) od["tmp"] = k; }
            tj["orders"] = ol;
            // A null context (used by Get) yields an empty ui list and false task and payment
            // flags.
            return J.Obj("draftId", d.Id, "ticket", tj, "dirty", d.Dirty, "mutfakYok", d.MutfakYok, "sambaMode", Kural.SambaMode(s.T, t),
                "ui", c == null ? new List<object>() : c.Ui, "tasks", c != null && c.TasksChanged, "paymentRequested", c != null && c.PaymentRequested);
        }

        // ---------- uçlar ----------
        public static Dictionary<string, object> Open(Session s, Dictionary<string, object> b)
        {
            var db = s.T;
            // Every Open sweeps drafts of all tenants that have not been touched for over 12
            // hours, whether or not they hold unsaved changes.
            foreach (var eski in _taslaklar.Values.Where(x => (DateTime.UtcNow - x.Touched).TotalHours > 12).ToList()) Birak(eski);
            // A positive ticketId edits a stored ticket; 0 starts a new, unsaved one.
            long id = N(b, "ticketId");
            Ticket t;
            if (id > 0)
            {
                t = Adisyon.Load(db, id);
                if (t.IsClosed) throw new PosError(409, "Adisyon kapalı.");
                // Aynı kullanıcının aynı adisyondaki değişmemiş eski ekranı bırakılır.
                foreach (var x in _taslaklar.Values.Where(x => x.Tenant == db.Code && x.UserId == s.UserId && s.UserId > 0 && !x.Dirty && x.T.Id == id).ToList()) Birak(x);
            }
            else
            {
                // A new ticket needs an open work period; editing an existing ticket skips this
                // check.
                if (Adisyon.OpenPeriod(db) == 0) throw new PosError(409, "Gün açık değil: önce gün başı yapın.");
                long dep = N(b, "departmentId"), tt = N(b, "ticketTypeId");
                // Without a department, the first one by sort then id is taken, limited to the
                // requested ticket type when one is given. For example, tt=3 picks the first
                // department whose ticket_type_id is 3.
                if (dep == 0) { var d0 = db.Get("SELECT id FROM departments" + (tt > 0 ? " WHERE ticket_type_id=?" : "") + " ORDER BY sort, id LIMIT 1", tt); if (d0 != null) dep = L(d0["id"]); }
                // The ticket type is read from the chosen department; when dep is still 0 the
                // query finds no row and tt stays 0.
                if (tt == 0) { var d1 = db.Get("SELECT ticket_type_id FROM departments WHERE id=?", dep); if (d1 != null) tt = L(d1["ticket_type_id"]); }
                // Only both being zero is rejected, so a ticket can start with just one of the two
                // ids.
                if (dep == 0 && tt == 0) throw new PosError(400, "Bölüm seçilmedi.");
                t = new Ticket { DepartmentId = dep, TypeId = tt };
            }
            // BaseVersion records the version seen at open; Kaydet and Tasi compare it with the
            // stored row to detect edits made elsewhere. A new ticket is not written until Kaydet.
            var d = new Draft { Id = Crypto.RandomHex(12), Tenant = db.Code, UserId = s.UserId, T = t, BaseVersion = t.Version, MutfakYok = J.IsTrue(b, "mutfakYok") };
            // The draft is registered before the initial ops run, which is why the catch below
            // must remove it again.
            _taslaklar[d.Id] = d;
            var c = Ctx(s, d);
            // Locking the draft object serializes concurrent requests for the same screen;
            // different screens proceed in parallel.
            lock (d)
            {
                try
                {
                    // TicketCreated fires only for new tickets and before the initial ops, so
                    // rules can prepare the ticket first.
                    if (id == 0) Kural.Fire(c, "TicketCreated", null);
                    Uygula(s, d, c, J.LL(J.Get(b, "ops")));
                }
                catch { Birak(d); throw; }
                return Durum(s, d, c);
            }
        }

        public static Dictionary<string, object> Get(Session s, Dictionary<string, object> b)
        {
            var d = Bul(s, b);
            // Returns a snapshot without firing rules or changing the ticket, apart from the
            // recalculation inside Durum.
            lock (d) return Durum(s, d, null);
        }

        public static Dictionary<string, object> Op(Session s, Dictionary<string, object> b)
        {
            var d = Bul(s, b);
            lock (d)
            {
                var c = Ctx(s, d);
                // The body can carry an "ops" list or be a single operation itself, read with the
                // same fields.
                var ops = J.Has(b, "ops") ? J.LL(J.Get(b, "ops")) : new List<object> { b };
                var r = Uygula(s, d, c, ops);
                // Uygula returns non-null only when a move emptied and deleted the source ticket;
                // the released screen's result is then passed through unchanged.
                return r ?? Durum(s, d, c);
            }
        }

        public static Dictionary<string, object> Command(Session s, Dictionary<string, object> b)
        {
            var d = Bul(s, b);
            lock (d)
            {
                var c = Ctx(s, d);
                // Line selection is optional here (gerekli=false), so commands can run with
                // nothing selected.
                c.Selected.AddRange(Satirlar(d, b, false));
                string ad = J.S(b, "name"), deger = J.S(b, "value");
                if (ad.Length == 0) throw new PosError(400, "Komut adı yok.");
                // The draft is marked dirty before the rules run, even if they change nothing.
                d.Dirty = true;
                Kural.Fire(c, "AutomationCommandExecuted", J.Obj("AutomationCommandName", ad, "CommandValue", deger, "Value", deger));
                Adisyon.Recalc(d.T);
                // Kural adisyonu kapattıysa ya da kapatma istediyse adisyon kaydedilip ekran kapanır.
                if (!d.T.IsClosed && !c.CloseRequested) return Durum(s, d, c);
                // When a rule only requested closing, TicketClosing is fired here; a ticket that a
                // rule already closed skips it.
                if (!d.T.IsClosed) Kural.Fire(c, "TicketClosing", null);
                // A version conflict or store error propagates from here, and the draft is then
                // kept so the user can retry or reopen.
                long id = Kaydet(s, d, c);
                Birak(d);
                return J.Obj("id", id, "closed", true, "ticket", Adisyon.ToJson(d.T), "ui", c.Ui, "tasks", c.TasksChanged);
            }
        }

        public static Dictionary<string, object> Close(Session s, Dictionary<string, object> b)
        {
            var d = Bul(s, b);
            lock (d)
            {
                var c = Ctx(s, d);
                // TicketClosing always fires, but whether the ticket really closes is up to the
                // rules; "closed" reports the outcome, and the screen is released in both cases.
                Kural.Fire(c, "TicketClosing", null);
                int gonderilen;
                // An unsaved ticket with no lines stores nothing and returns id 0, while
                // gonderilen counts the lines sent to the kitchen.
                long id = Kaydet(s, d, c, out gonderilen);
                Birak(d);
                return J.Obj("id", id, "number", d.T.Number, "closed", d.T.IsClosed, "sent", gonderilen, "ui", c.Ui, "tasks", c.TasksChanged);
            }
        }

        // Hesap: kaydet, "Hesap=İstendi" durumu ve hesap fişi (Adisyon.BillRequest); ekran kapanır.
        public static Dictionary<string, object> Bill(Session s, Dictionary<string, object> b)
        {
            var d = Bul(s, b);
            lock (d)
            {
                // Saving first is needed because BillRequest works on the stored ticket id.
                long id = Kaydet(s, d, Ctx(s, d));
                // Only an empty new ticket yields id 0; that case throws before Birak, so the
                // screen stays open.
                if (id == 0) throw new PosError(409, "Adisyon boş.");
                Birak(d);
                // "on" defaults to true unless the request explicitly sends false.
                return Adisyon.BillRequest(s, id, !J.IsFalse(J.Get(b, "on")));
            }
        }

        // Ödeme: {draftId, paymentTypeId, amount, tendered}. Kalan kapanınca adisyon kapanır (kurallar kapatmıyorsa)
        // ve ekran bırakılır; kısmi ödemede taslak kaydedilmiş haliyle açık kalır.
        public static Dictionary<string, object> Pay(Session s, Dictionary<string, object> b)
        {
            // The permission is checked before the draft is looked up, so an unauthorized user
            // can't even probe a draft id.
            s.Need("pay", "ödeme");
            var d = Bul(s, b);
            lock (d)
            {
                var db = s.T; var t = d.T;
                var c = Ctx(s, d);
                if (t.IsClosed) throw new PosError(409, "Adisyon kapalı.");
                Adisyon.Recalc(t);
                if (t.Orders.Count == 0) throw new PosError(409, "Ödenecek tutar yok.");
                double amt, ten;
                // OdemeEkle reports whether a payment was recorded and returns the amount and the
                // tendered sum used for the change below.
                if (Adisyon.OdemeEkle(s, t, b, c, out amt, out ten)) d.Dirty = true;
                // A remainder of 0.004 or less counts as paid, which absorbs floating rounding
                // below half a cent; for example, 0.003 left closes the ticket. The close is
                // skipped when rules close tickets and the ticket runs in Samba mode.
                if (!t.IsClosed && t.Remaining <= 0.004 && !(Kural.RulesCloseTickets(db) && Kural.SambaMode(db, t))) { t.IsClosed = true; t.ClosedAt = Schema.Now(); }
                // Partial payments are saved too, so the stored version moves forward and the
                // draft stays consistent with the database.
                long id = Kaydet(s, d, c);
                bool fis = false;
                if (t.IsClosed)
                {
                    Birak(d);
                    // The receipt prints only when the print_receipt setting is "1"; a printer
                    // error is logged and "printed" stays false, while the payment remains saved.
                    if (db.Setting("print_receipt", "") == "1") try { fis = Yazici.Bill(db, t, s.UserName, true); } catch (Exception ex) { Log.Write("[terminal] ödeme fişi: " + ex.Message); }
                }
                // Durum still works after Birak because the draft object is held locally; only its
                // map entries are gone.
                var r = Durum(s, d, c);
                // Change is the tendered sum minus the amount, never negative, rounded to 2
                // decimals; for example, tendered 100 and amount 87.5 give 12.5.
                r["id"] = id; r["closed"] = t.IsClosed; r["change"] = Math.Round(Math.Max(0, ten - amt), 2); r["printed"] = fis;
                // A null draftId tells the client the screen no longer exists.
                if (t.IsClosed) r["draftId"] = null;
                return r;
            }
        }

        public static Dictionary<string, object> Discard(Session s, Dictionary<string, object> b)
        {
            Draft d;
            // Unknown ids or drafts of another tenant are ignored silently; unsaved changes are
            // dropped without taking the draft lock.
            if (_taslaklar.TryGetValue(J.S(b, "draftId"), out d) && d.Tenant == s.T.Code) Birak(d);
            return J.Obj("ok", true);
        }

        // Komut birden çok adisyonda (ticketIds): her biri yüklenir, kurallar çalışır, kaydedilir.
        public static Dictionary<string, object> CommandOnTickets(Session s, Dictionary<string, object> b)
        {
            // Works on stored tickets directly: no drafts are created, and each ticket is loaded,
            // run through the rules and stored on its own.
            var db = s.T; var ui = new List<object>(); var hatalar = new List<object>(); int n = 0; bool tasks = false;
            string ad = J.S(b, "name"), deger = J.S(b, "value");
            if (ad.Length == 0) throw new PosError(400, "Komut adı yok.");
            // Ids are read as numbers, non-positive ones dropped and duplicates removed, so each
            // ticket is processed at most once.
            foreach (var id in J.LL(J.Get(b, "ticketIds")).Select(x => (long)J.Num(x)).Where(x => x > 0).Distinct())
            {
                // A PosError on one ticket is collected and the loop moves on; any other exception
                // leaves the loop, and tickets stored before it stay stored.
                try
                {
                    var t = Adisyon.Load(db, id);
                    if (t.IsClosed) throw new PosError(409, "Adisyon kapalı.");
                    var c = new RuleCtx { Db = db, S = s, T = t };
                    Kural.Fire(c, "AutomationCommandExecuted", J.Obj("AutomationCommandName", ad, "CommandValue", deger, "Value", deger));
                    Adisyon.Store(db, s, t);
                    // Okc.Kapandi is called only for tickets the rules closed during this command.
                    if (t.IsClosed) Okc.Kapandi(s, t.Id);
                    ui.AddRange(c.Ui); tasks |= c.TasksChanged; n++;
                }
                catch (PosError e) { hatalar.Add(J.Obj("id", id, "error", e.Message)); }
            }
            // "ok" is true only when every ticket succeeded; "count" is the number of tickets
            // stored.
            return J.Obj("ok", hatalar.Count == 0, "count", n, "errors", hatalar, "ui", ui, "tasks", tasks);
        }

        // Ekran komutu: adisyonsuz bağlam (varlık verilmişse adı/tipi olay verisinde); LoadTicket ile yüklenen adisyon kaydedilir.
        public static Dictionary<string, object> CommandOnScreen(Session s, Dictionary<string, object> b)
        {
            var db = s.T;
            string ad = J.S(b, "name"), deger = J.S(b, "value");
            if (ad.Length == 0) throw new PosError(400, "Komut adı yok.");
            var ex = J.Obj("AutomationCommandName", ad, "CommandValue", deger, "Value", deger);
            long eid = N(b, "entityId");
            // An unknown entity id leaves the event data without entity fields instead of failing
            // the command.
            var er = eid > 0 ? db.Get("SELECT e.id,e.name,IFNULL(et.name,'') AS tname FROM entities e LEFT JOIN entity_types et ON et.id=e.type_id WHERE e.id=?", eid) : null;
            if (er != null) { ex["EntityId"] = eid; ex["EntityName"] = S(er["name"]); ex["EntityTypeName"] = S(er["tname"]); }
            var c = new RuleCtx { Db = db, S = s };
            Kural.Fire(c, "AutomationCommandExecuted", ex);
            long tid = 0;
            // Only a ticket that the rules loaded into the context (c.Loaded) is stored; other
            // changes to c.T are not written.
            if (c.Loaded && c.T != null)
            {
                Adisyon.Store(db, s, c.T); tid = c.T.Id;
                if (c.T.IsClosed) Okc.Kapandi(s, tid);
            }
            return J.Obj("ok", true, "ticketId", tid, "ui", c.Ui, "tasks", c.TasksChanged);
        }

        // ---------- kayıt ----------
        static long Kaydet(Session s, Draft d, RuleCtx c) { int n; return Kaydet(s, d, c, out n); }
        static long Kaydet(Session s, Draft d, RuleCtx c, out int gonderilen)
        {
            var db = s.T; var t = d.T;
            gonderilen = 0;
            // An unsaved ticket with no lines is never written and yields id 0, which Bill treats
            // as empty.
            if (t.Id == 0 && t.Orders.Count == 0) return 0;
            if (t.Id > 0)
            {
                // Optimistic check: the stored version must equal BaseVersion. For example,
                // opening at version 5 while another terminal saved version 6 gives a 409, and the
                // user must reopen.
                var row = db.Get("SELECT version FROM tickets WHERE id=?", t.Id);
                if (row == null) throw new PosError(404, "Adisyon silinmiş.");
                if ((int)L(row["version"]) != d.BaseVersion) throw new PosError(409, "Adisyon başka bir yerde değişti; yeniden açın.");
            }
            var yeni = t.Orders.Where(o => !o.Locked).ToList();
            var once = yeni.Select(o => o.OrderNumber).ToList();
            int g = t.Orders.Where(o => o.Locked).Select(o => o.OrderNumber).DefaultIfEmpty(0).Max() + 1;
            foreach (var o in yeni) { o.Locked = true; o.OrderNumber = g; }
            try { Adisyon.Store(db, s, t); }
            catch { for (int i = 0; i < yeni.Count; i++) { yeni[i].Locked = false; yeni[i].OrderNumber = once[i]; } throw; }
            // The version written by Store becomes the new base for the next save.
            d.BaseVersion = t.Version; d.Dirty = false;
            // Voided lines are stamped and stored but never sent to the kitchen.
            var gonder = yeni.Where(o => o.State("GStatus") != "Void").ToList();
            // The kitchen is skipped when the draft or the rule context says "no kitchen".
            bool mutfak = gonder.Count > 0 && !d.MutfakYok && !c.MutfakYok;
            // Kurallar mutfak işini basıyorsa (ExecutePrintJob) fiş yalnız kural istediğinde basılır.
            if (mutfak && Kural.SambaMode(db, t) && Kural.RulesPrint(db))
                mutfak = c.Prints.Any(p => !Regex.IsMatch(p.ToLower(new CultureInfo("tr-TR")), "hesap|adisyon|bill|fiş|fis|receipt|makbuz"));
            // Only a non-negative result from Yazici.Kitchen counts as sent; print errors are
            // logged and never undo the save.
            if (mutfak) try { if (Yazici.Kitchen(db, t, gonder, s.UserName) >= 0) gonderilen = gonder.Count; } catch (Exception ex) { Log.Write("[terminal] mutfak fişi: " + ex.Message); }
            return t.Id;
        }

        // ---------- işlemler ----------
        // Satır başvuruları: "tmp", "orderId", "index" ya da "lines"/"orders" listesi (tmp metni ya da sipariş id'si).
        static List<TOrder> Satirlar(Draft d, Dictionary<string, object> x, bool gerekli)
        {
            // References are resolved in the order given, and each order appears in the result at
            // most once.
            var t = d.T; var m = TmpSatirlar(d); var l = new List<TOrder>();
            Action<object> ekle = r =>
            {
                TOrder o = null;
                // A string is first tried as a tmp key; any other value is read as a number and
                // matched against order ids.
                if (r is string && m.TryGetValue((string)r, out o)) { }
                else { double n = J.Num(r); if (J.Finite(n) && n > 0) o = t.Orders.FirstOrDefault(z => z.Id == (long)n); }
                // The Contains check rejects tmp entries whose order is no longer on this ticket,
                // and any reference that can't be resolved fails the whole operation.
                if (o == null || !t.Orders.Contains(o)) throw new PosError(404, "Satır bulunamadı: " + J.S(r));
                if (!l.Contains(o)) l.Add(o);
            };
            if (J.Has(x, "tmp")) ekle(J.S(x, "tmp"));
            if (J.Has(x, "orderId")) ekle(J.Get(x, "orderId"));
            // "index" is a position in t.Orders, the same one Durum puts on each order.
            if (J.Has(x, "index")) { int i = (int)N(x, "index"); if (i < 0 || i >= t.Orders.Count) throw new PosError(404, "Satır bulunamadı."); if (!l.Contains(t.Orders[i])) l.Add(t.Orders[i]); }
            // List entries may be plain values or objects; an object's "tmp" key is used before
            // its "id".
            foreach (var r in J.LL(J.Get(x, "lines")).Concat(J.LL(J.Get(x, "orders")))) ekle(r is Dictionary<string, object> ? (J.Has((Dictionary<string, object>)r, "tmp") ? J.Get((Dictionary<string, object>)r, "tmp") : J.Get((Dictionary<string, object>)r, "id")) : r);
            // With gerekli set, an empty selection is an error; Command passes false to allow
            // none.
            if (gerekli && l.Count == 0) throw new PosError(400, "Satır seçilmedi.");
            return l;
        }
        /// <summary>
        /// A locked ticket blocks edits to lines and calculations until the unlock operation clears
        /// the flag.
        /// </summary>
        static void Kilitli(Ticket t) { if (t.IsLocked) throw new PosError(409, "Adisyon kilitli; önce kilidi açın."); }
        /// <summary>
        /// Sent lines can't be changed, only gifted or voided; ne completes the message.
        /// </summary>
        static void Gonderilmemis(List<TOrder> l, string ne) { if (l.Any(o => o.Locked)) throw new PosError(409, "Mutfağa gönderilmiş satır" + ne + "; iade/iptal edin."); }

        // Sipariş etiketi: etiket tablosundan fiyatıyla; grup add_price_to_order ise fiyat satır fiyatına eklenir (ek).
        static TagV SipEtiketi(TenantDb db, object x, out double ek)
        {
            string grup = "", ad; double q = 1; ek = 0;
            if (x is Dictionary<string, object>)
            {
                var dx = (Dictionary<string, object>)x;
                grup = J.S(dx, "tagName"); ad = J.S(dx, "tag"); if (ad.Length == 0) ad = J.S(dx, "name");
                double qq = J.Num(dx, "qty"); if (J.Finite(qq) && qq > 0) q = qq;
            }
            else ad = J.S(x);
            // An empty name returns null, and callers skip it.
            if (ad.Length == 0) return null;
            var r = db.Get("SELECT t.name, t.price, g.name AS gname, IFNULL(g.add_price_to_order,0) AS ap FROM tags t JOIN tag_groups g ON g.id=t.group_id WHERE t.name=? AND (?='' OR g.name=?) ORDER BY g.sort, g.id LIMIT 1", ad, grup, grup);
            if (r == null) return new TagV { TagName = grup, Tag = ad.Clip(100), Qty = q };
            // When the group adds its price to the order, the tag itself is unpriced and ek
            // carries price times quantity; for example, price 2.5 with qty 2 adds 5 to the line
            // price.
            if (L(r["ap"]) == 1) { ek = D(r["price"]) * q; return new TagV { TagName = S(r["gname"]), Tag = S(r["name"]), Qty = q }; }
            return new TagV { TagName = S(r["gname"]), Tag = S(r["name"]), Price = D(r["price"]), Qty = q };
        }

        // İşlemleri sırayla uygular; taşıma kaynak adisyonu boşaltıp silerse ekranın son sonucu döner (yoksa null).
        static Dictionary<string, object> Uygula(Session s, Draft d, RuleCtx c, List<object> ops)
        {
            var db = s.T; var t = d.T;
            // A closed ticket rejects any non-empty op list.
            if (ops.Count > 0 && t.IsClosed) throw new PosError(409, "Adisyon kapalı.");
            // Ops run in order; an exception stops the loop, and ops already applied stay in the
            // in-memory draft.
            foreach (var x in ops.Select(J.DD))
            {
                string op = J.S(x, "op");
                switch (op)
                {
                    case "add":
                    {
                        var mi = db.Get("SELECT id,name,group_code FROM menu_items WHERE id=?", N(x, "menuItemId"));
                        if (mi == null) throw new PosError(404, "Ürün bulunamadı.");
                        // The named portion is used when it exists, otherwise the item's first
                        // portion by sort then id.
                        var por = db.Get("SELECT id,name,price FROM portions WHERE menu_item_id=? AND name=? ORDER BY sort,id LIMIT 1", L(mi["id"]), J.S(x, "portion"))
                               ?? db.Get("SELECT id,name,price FROM portions WHERE menu_item_id=? ORDER BY sort,id LIMIT 1", L(mi["id"]));
                        if (por == null) throw new PosError(400, "\"" + S(mi["name"]) + "\" için fiyat (porsiyon) yok.");
                        var dep = db.Get("SELECT IFNULL(price_tag,'') AS pt FROM departments WHERE id=?", t.DepartmentId);
                        string etiket = dep == null ? "" : S(dep["pt"]);
                        // The department's price tag replaces the portion price when a
                        // portion_prices row exists for it.
                        var tp = etiket.Length > 0 ? db.Get("SELECT price FROM portion_prices WHERE portion_id=? AND price_tag=?", L(por["id"]), etiket) : null;
                        double fiyat = tp != null ? D(tp["price"]) : D(por["price"]), q = J.Num(x, "qty"), ap = J.Num(x, "price");
                        // A missing qty means 1; a qty that is present must be finite and within
                        // (0, 9999].
                        if (!J.Has(x, "qty")) q = 1;
                        if (!J.Finite(q) || q <= 0 || q > 9999) throw new PosError(400, "Adet geçersiz.");
                        // Fiyatı 0 olan (açık fiyatlı) üründe fiyat istekten alınır.
                        if (fiyat == 0 && J.Finite(ap) && ap > 0) fiyat = ap;
                        var o = new TOrder { MenuItemId = L(mi["id"]), Name = S(mi["name"]), Portion = S(por["name"]), Price = fiyat, Qty = q, PriceTag = etiket,
                            GroupCode = S(mi["group_code"]), User = s.UserName ?? "", Note = J.S(x, "note").Clip(300) };
                        // Each resolved tag's extra price is added to the line price.
                        foreach (var tg in J.LL(J.Get(x, "tags"))) { double ek; var v = SipEtiketi(db, tg, out ek); if (v != null) { o.Tags.Add(v); o.Price += ek; } }
                        t.Orders.Add(o);
                        // Without a client key one is generated from the map size; for example, a
                        // map with 2 entries gives "n3".
                        var m = TmpSatirlar(d); string k = J.S(x, "tmp"); if (k.Length == 0) k = "n" + (m.Count + 1);
                        m[k] = o;
                        d.Dirty = true;
                        // During OrderAdded the selection holds only the new line, and it is
                        // cleared afterwards so later ops and events start with no selection.
                        c.Selected.Clear(); c.Selected.Add(o);
                        Kural.Fire(c, "OrderAdded", J.Obj("MenuItemName", o.Name, "PortionName", o.Portion, "Quantity", (decimal)o.Qty));
                        c.Selected.Clear();
                        break;
                    }
                    case "note":
                        // No lock or sent check applies, so notes can change on sent lines and on
                        // a locked ticket.
                        foreach (var o in Satirlar(d, x, true)) o.Note = J.S(x, "note").Clip(300);
                        d.Dirty = true; break;
                    case "orderTag":
                    {
                        Kilitli(t);
                        // Orders are checked for being sent before any tag changes, so the op
                        // changes either all selected lines or none.
                        var l = Satirlar(d, x, true); Gonderilmemis(l, "in etiketi değişmez");
                        foreach (var o in l)
                        {
                            double ek; var v = SipEtiketi(db, x, out ek);
                            if (v == null) continue;
                            // A tag matches by value and, when a group name is given, also by
                            // group; a match is removed, otherwise the tag is added.
                            var mevcut = o.Tags.FirstOrDefault(z => z.Tag == v.Tag && (v.TagName.Length == 0 || z.TagName == v.TagName));
                            // The removed amount is recomputed from the current tag price and the
                            // requested quantity, not read from the earlier addition.
                            if (mevcut != null) { o.Tags.Remove(mevcut); o.Price -= ek; }
                            else { o.Tags.Add(v); o.Price += ek; }
                        }
                        d.Dirty = true; break;
                    }
                    case "entity":
                    {
                        long tid = N(x, "typeId"), eid = N(x, "entityId");
                        var er = eid > 0 ? db.Get("SELECT id,name,type_id,custom FROM entities WHERE id=?", eid) : null;
                        if (eid > 0 && er == null) throw new PosError(404, "Kayıt bulunamadı.");
                        // When only the entity is given, its own type is used.
                        if (er != null && tid == 0) tid = L(er["type_id"]);
                        var et = db.Get("SELECT id,name FROM entity_types WHERE id=?", tid);
                        if (et == null) throw new PosError(400, "Varlık tipi bulunamadı.");
                        // A ticket holds at most one entity per type, so a new one replaces the
                        // old, and an empty name simply clears that type.
                        var eskisi = t.Entities.FirstOrDefault(e => e.TypeId == tid);
                        t.Entities.RemoveAll(e => e.TypeId == tid);
                        // A stored entity supplies its name; otherwise the request's free-text
                        // name is used, trimmed and clipped to 100 characters.
                        string ad = er != null ? S(er["name"]) : J.S(x, "name").Trim().Clip(100);
                        if (ad.Length > 0) t.Entities.Add(new TEnt { TypeId = tid, TypeName = S(et["name"]), EntityId = er == null ? 0 : L(er["id"]), Name = ad, Custom = er == null ? "" : S(er["custom"]) });
                        d.Dirty = true;
                        // The event carries the previous name, or "" when the type was empty.
                        Kural.Fire(c, "TicketEntityChanged", J.Obj("EntityTypeName", S(et["name"]), "EntityName", ad, "OldEntityName", eskisi == null ? "" : eskisi.Name));
                        break;
                    }
                    case "ticketNote": t.Note = J.S(x, "note").Clip(500); d.Dirty = true; break;
                    case "ticketTag":
                    {
                        string ad = J.S(x, "tagName").Trim(), v = J.S(x, "tag").Trim().Clip(200);
                        if (ad.Length == 0) throw new PosError(400, "Etiket adı yok.");
                        // Each tag name holds a single value; an empty value removes the tag.
                        t.Tags.RemoveAll(z => z.S == ad);
                        if (v.Length > 0) t.Tags.Add(new StateV { S = ad, V = v });
                        d.Dirty = true;
                        Kural.Fire(c, "TicketTagSelected", J.Obj("TagName", ad, "TagValue", v));
                        break;
                    }
                    case "qty":
                    {
                        Kilitli(t);
                        double q = J.Num(x, "qty");
                        if (!J.Finite(q) || q <= 0 || q > 9999) throw new PosError(400, "Adet geçersiz.");
                        var l = Satirlar(d, x, true); Gonderilmemis(l, "ın adedi değişmez");
                        // All selected lines get the same quantity; it is not added to their
                        // current one.
                        foreach (var o in l) o.Qty = q;
                        d.Dirty = true; break;
                    }
                    case "remove":
                    {
                        Kilitli(t);
                        var l = Satirlar(d, x, true); Gonderilmemis(l, " silinemez");
                        foreach (var o in l) t.Orders.Remove(o);
                        // Tmp keys of removed lines are dropped so they can't resolve later.
                        foreach (var kv in TmpSatirlar(d).Where(kv => l.Contains(kv.Value)).ToList()) TmpSatirlar(d).Remove(kv.Key);
                        d.Dirty = true; break;
                    }
                    case "gift": case "void":
                    {
                        Kilitli(t);
                        // "on" defaults to true; false undoes the state, and the permission name
                        // is the op itself.
                        bool ikram = op == "gift", ac = !J.IsFalse(J.Get(x, "on"));
                        s.Need(op, ikram ? "ikram" : "iade/iptal");
                        foreach (var o in Satirlar(d, x, true))
                        {
                            // A gift stops price calculation but still decreases inventory, while
                            // a void stops both; this works on sent lines too.
                            if (ac) { o.SetState("GStatus", ikram ? "Gift" : "Void", J.S(x, "reason").Clip(200)); o.CalculatePrice = false; if (!ikram) o.DecreaseInventory = false; }
                            else if (o.State("GStatus") == (ikram ? "Gift" : "Void")) { o.SetState("GStatus", ""); o.CalculatePrice = true; o.DecreaseInventory = true; }
                        }
                        d.Dirty = true; break;
                    }
                    case "discount": case "calc":
                    {
                        Kilitli(t);
                        // The calculation type can be sent as calcTypeId or typeId.
                        long ctId = N(x, "calcTypeId"); if (ctId == 0) ctId = N(x, "typeId");
                        var ct = db.Get("SELECT * FROM calc_types WHERE id=?", ctId);
                        if (ct == null) throw new PosError(404, "Hesaplama tipi bulunamadı.");
                        string perm = S(J.Get(ct, "perm"));
                        // A type with a perm value needs that permission.
                        if (perm.Length > 0) s.Need(perm, S(ct["name"]));
                        var cur = t.Calcs.FirstOrDefault(z => z.TypeId == ctId);
                        // The request amount overrides the type's default; max_amount bounds it
                        // when positive.
                        double tutar = J.Has(x, "amount") ? J.Num(x, "amount") : D(ct["amount"]), max = D(J.Get(ct, "max_amount"));
                        if (!J.Finite(tutar)) throw new PosError(400, "Tutar geçersiz.");
                        // toggle: aynı tip yeniden seçilince kalkar; tutarı 0 olan hesaplama tutulmaz.
                        if (J.IsTrue(x, "remove") || tutar == 0 || (cur != null && L(J.Get(ct, "toggle")) == 1 && !J.Has(x, "amount"))) { if (cur != null) t.Calcs.Remove(cur); d.Dirty = true; break; }
                        // The limit applies to the absolute value; for example, with max 50, an
                        // amount of -60 is rejected.
                        if (max > 0 && Math.Abs(tutar) > max) throw new PosError(400, "\"" + S(ct["name"]) + "\" en çok " + max.ToString("0.##", CultureInfo.InvariantCulture) + " olabilir.");
                        // Each type appears at most once; an existing entry is updated in place
                        // with the type's current settings.
                        if (cur == null) { cur = new TCalc { TypeId = ctId }; t.Calcs.Add(cur); }
                        cur.Name = S(ct["name"]); cur.Method = (int)L(ct["method"]); cur.Amount = tutar; cur.Decrease = L(ct["decrease"]) == 1;
                        cur.UsePlainSum = L(J.Get(ct, "use_plain_sum")) == 1; cur.Sort = (int)L(ct["sort"]);
                        d.Dirty = true; break;
                    }
                    case "unlock":
                        // Needs the unlock permission; the ticket isn't saved until the next
                        // Kaydet.
                        s.Need("unlock", "adisyon kilidi");
                        t.IsLocked = false; d.Dirty = true; break;
                    case "move":
                    {
                        // A non-null result means the source was emptied and released, so no
                        // further ops may run on it.
                        var r = Tasi(s, d, x);
                        if (r != null) return r;
                        break;
                    }
                    default: throw new PosError(400, "Bilinmeyen işlem: " + op);
                }
            }
            return null;
        }

        // Satırları başka adisyona ({ticketId}) ya da masaya ({entityId}: açık adisyonu, yoksa aynı bölümde yeni) taşır.
        // İki adisyon hemen kaydedilir; gönderilmemiş satırlar hedefte yeni gönderimle mutfağa gider. Boşalan kaynak silinir.
        static Dictionary<string, object> Tasi(Session s, Draft d, Dictionary<string, object> x)
        {
            var db = s.T; var t = d.T;
            // Moving needs the "move" permission and an unlocked ticket, and selected lines may
            // include sent ones.
            s.Need("move", "satır taşıma");
            Kilitli(t);
            var l = Satirlar(d, x, true);
            long hedefId = N(x, "ticketId"), eid = N(x, "entityId");
            // Before moving, a stored source must still match BaseVersion, the same check Kaydet
            // makes.
            if (t.Id > 0)
            {
                var row = db.Get("SELECT version FROM tickets WHERE id=?", t.Id);
                if (row == null || (int)L(row["version"]) != d.BaseVersion) throw new PosError(409, "Adisyon başka bir yerde değişti; yeniden açın.");
            }
            Ticket hedef;
            if (hedefId == 0 && eid > 0)
            {
                // An entity target resolves to its newest open ticket, or to a new ticket when it
                // has none.
                var ac = db.Get("SELECT t.id FROM tickets t JOIN ticket_entities te ON te.ticket_id=t.id WHERE t.is_closed=0 AND te.entity_id=? ORDER BY t.id DESC LIMIT 1", eid);
                if (ac != null) hedefId = L(ac["id"]);
            }
            if (hedefId > 0)
            {
                // Moving to the same ticket is refused.
                if (hedefId == t.Id) throw new PosError(400, "Satırlar aynı adisyona taşınamaz.");
                hedef = Adisyon.Load(db, hedefId);
                if (hedef.IsClosed) throw new PosError(409, "Hedef adisyon kapalı.");
            }
            else if (eid > 0)
            {
                var er = db.Get("SELECT e.id,e.name,e.type_id,e.custom,IFNULL(et.name,'') AS tname FROM entities e LEFT JOIN entity_types et ON et.id=e.type_id WHERE e.id=?", eid);
                if (er == null) throw new PosError(404, "Kayıt bulunamadı.");
                // A new target copies type and department from the source and carries the chosen
                // entity.
                hedef = new Ticket { TypeId = t.TypeId, DepartmentId = t.DepartmentId };
                hedef.Entities.Add(new TEnt { TypeId = L(er["type_id"]), TypeName = S(er["tname"]), EntityId = eid, Name = S(er["name"]), Custom = S(er["custom"]) });
            }
            else throw new PosError(400, "Hedef adisyon ya da masa seçilmedi.");
            // Only unsent lines get the new send number; sent ones keep theirs and are not printed
            // again.
            var yeni = l.Where(o => !o.Locked).ToList();
            var once = yeni.Select(o => o.OrderNumber).ToList();
            // The snapshot of the source lines is what the rollback below restores.
            var liste = t.Orders.ToList();
            // The number is counted over all target lines, locked or not; for example, target
            // numbers 1, 1 and 2 give 3.
            int g = hedef.Orders.Select(o => o.OrderNumber).DefaultIfEmpty(0).Max() + 1;
            foreach (var o in l) { t.Orders.Remove(o); hedef.Orders.Add(o); }
            foreach (var o in yeni) { o.Locked = true; o.OrderNumber = g; }
            // A stored source left with no lines and no payments is deleted through the callback
            // during the target's store.
            bool bos = t.Id > 0 && t.Orders.Count == 0 && t.Payments.Count == 0;
            var tasinan = l.Where(o => o.Id > 0).Select(o => o.Id).ToList();
            try
            {
                Adisyon.Store(db, s, hedef, () =>
                {
                    // Kitchen display rows of moved stored lines are moved to the target; ids are
                    // numbers, so the IN list holds only digits. Errors here are ignored.
                    if (tasinan.Count > 0) try { db.Run("UPDATE kds_items SET ticket_id=? WHERE order_id IN (" + string.Join(",", tasinan) + ")", hedef.Id); } catch (Exception) { }
                    if (bos) { db.Run("DELETE FROM calculations WHERE ticket_id=?", t.Id); db.Run("DELETE FROM ticket_entities WHERE ticket_id=?", t.Id); db.Run("DELETE FROM tickets WHERE id=?", t.Id); }
                });
            }
            catch { t.Orders.Clear(); t.Orders.AddRange(liste); for (int i = 0; i < yeni.Count; i++) { yeni[i].Locked = false; yeni[i].OrderNumber = once[i]; } throw; }
            // Tmp keys of moved lines are dropped, since those lines now belong to the target.
            foreach (var kv in TmpSatirlar(d).Where(kv => l.Contains(kv.Value)).ToList()) TmpSatirlar(d).Remove(kv.Key);
            var gonder = yeni.Where(o => o.State("GStatus") != "Void").ToList();
            // Only the draft's own no-kitchen flag is checked here, and print errors are logged
            // without undoing the move.
            if (gonder.Count > 0 && !d.MutfakYok) try { Yazici.Kitchen(db, hedef, gonder, s.UserName); } catch (Exception ex) { Log.Write("[terminal] mutfak fişi: " + ex.Message); }
            Hub.Publish(db.Code, "tickets", J.Obj("by", s.UserName, "ticket", hedef.Id));
            // Audit text looks like "#12 → #15: 2 Tea, 1 Water", or starts with "yeni adisyon" for
            // an unsaved source.
            Adisyon.Audit(db, s, "Satır taşıma", (t.Id > 0 ? "#" + t.Number : "yeni adisyon") + " → #" + hedef.Number + ": " + string.Join(", ", l.Select(o => o.Qty.ToString("0.##", CultureInfo.InvariantCulture) + " " + o.Name)));
            // An emptied source ends the screen and returns a closed result with the moved count.
            if (bos) { Birak(d); return J.Obj("draftId", null, "closed", true, "moved", l.Count, "targetId", hedef.Id, "ui", new List<object>()); }
            // A stored source is saved again so its version matches the database, and it stays
            // dirty only while unsent lines remain; an unsaved source is not written.
            if (t.Id > 0) { Adisyon.Store(db, s, t); d.BaseVersion = t.Version; d.Dirty = t.Orders.Any(o => !o.Locked); }
            return null;
        }
    }
}
