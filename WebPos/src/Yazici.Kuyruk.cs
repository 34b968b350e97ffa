/*
 * Runs one background thread that prints queued receipt jobs. Queue inserts rows into print_queue
 * and calls Kick. The thread wakes on that signal or every 3 seconds and drains each opened tenant
 * in turn. For each job it parses the stored body back into lines, hands them to FisYazdir, and
 * then records either success or a failed attempt on the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Alfa;
using EvteVik;

namespace WebPos
{
    public static partial class Yazici
    {
        static Thread _worker;

        // Kuyruk işçisi: açık tüm kiracıların kuyruğunu boşaltır; yeni iş gelince ya da 3 saniyede bir uyanır.
        public static void StartWorker()
        {
            // Once the thread exists, further calls do nothing. It is a background thread, so it
            // does not keep the process alive.
            if (_worker != null) return;
            _worker = new Thread(() =>
            {
                while (true)
                {
                    _kick.WaitOne(3000);
                    foreach (var db in Tenants.Opened())
                    {
                        // Errors are caught per tenant, so one failing database does not stop the
                        // others from draining.
                        try { Drain(db); }
                        catch (Exception ex) { Log.Write("[yazici] " + db.Code + ": " + ex.Message); }
                    }
                }
            }) { IsBackground = true, Name = "yazici" };
            _worker.Start();
        }

        // Bekleyen kayıtları Windows yazıcısına ham bayt olarak gönderir; başarılıysa 'printed' işaretler,
        // hata alırsa deneme sayısını artırır, 3 denemeden sonra 'error' olur.
        static void Drain(TenantDb db)
        {
            // Takes the oldest 20 pending jobs per pass; the rest wait for the next wake. Jobs for
            // printers with a non-empty station are excluded from this loop and stay pending.
            var jobs = db.All(@"SELECT q.id,q.job,q.body,q.tries,p.device,p.name AS pname FROM print_queue q JOIN printers p ON p.id=q.printer_id WHERE q.status='pending' AND (p.station IS NULL OR p.station='') ORDER BY q.id LIMIT 20");
            foreach (var j in jobs)
            {
                try
                {
                    var b = J.DD(J.Parse(S(j["body"])));
                    var lines = J.LL(J.Get(b, "lines")).Select(J.DD).ToList();
                    // The body keys w, copies and lines are the ones Queue writes. A copies value
                    // below 1 is raised to 1.
                    PrintLines(S(j["device"]), (int)J.Num(b, "w"), lines, Math.Max(1, (int)J.Num(b, "copies")));
                    db.Run("UPDATE print_queue SET status='printed', printed_at=?, error='' WHERE id=?", Schema.Now(), j["id"]);
                }
                catch (Exception ex)
                {
                    // For example, tries 0 becomes 1 and the job stays pending after a 1.5 s
                    // pause. Tries 2 becomes 3, and the job is marked error without pausing.
                    int denemeSayisi = (int)L(j["tries"]) + 1;
                    db.Run("UPDATE print_queue SET status=?, tries=?, error=? WHERE id=?",
                        denemeSayisi >= 3 ? "error" : "pending", denemeSayisi, J.Clip(ex.Message, 400), j["id"]);
                    Log.Write("[yazici] " + S(j["pname"]) + " (" + S(j["device"]) + "): " + ex.Message);
                    if (denemeSayisi < 3) Thread.Sleep(1500);
                }
            }
        }

        // Windows'ta listelenen yazıcı adları.
        public static List<string> SystemPrinters()
        {
            return FisYazdir.Yazicilar();
        }

        // Satırları ortak fiş yazdırma sınıfıyla yazıcıya gönderir.
        private static void PrintLines(string device, int width, List<Dictionary<string, object>> lines, int copies)
        {
            // Maps the stored keys t, b, d, a and k back to text, bold, big, alignment and style
            // key.
            FisYazdir.Yaz(device, width, lines.Select(l => new FisSatir(
                J.S(l, "t"), J.IsTrue(l, "b"), J.IsTrue(l, "d"), J.S(l, "a"), J.S(l, "k"))).ToList(), copies);
        }
    }
}
