/*
 * Every test instance comes through the constructor. Under a shared lock it sets up the data
 * folder once per process and then creates a uniquely coded tenant held in db. Cagir, Api and
 * Giris then call App.Handle directly with in-memory Req and Res objects, so no socket is
 * involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Alfa;
using WebPos;
using Xunit;

// Süreç içi WebPos testlerinin ortak kurulumu: koşu başına bir veri klasörü, teste ait yeni işletme (Seed.Minimal, yönetici PIN 1234),
// LocalHost'un yaptığı gibi App.Handle üzerinden istekler.
public class Kiraci
{
    /// <summary>
    /// Two constructors running at once cannot both see an empty DataDir and initialize twice.
    /// </summary>
    static readonly object Kilit = new object();
    public TenantDb db;
    public readonly string kod;

    public Kiraci(string onek, string ad = "Test")
    {
        lock (Kilit)
        {
            // An empty DataDir means Init has not run in this process yet; later instances reuse
            // the same folder.
            if (string.IsNullOrEmpty(Tenants.DataDir))
            {
                var d = Path.Combine(Path.GetTempPath(), "webpos-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(d);
                App.Root = d; App.DataDir = d;
                Tenants.Init(d, d);
            }
            // Eight hex characters from a GUID keep tenant codes apart among all tests sharing the
            // folder.
            kod = onek + Guid.NewGuid().ToString("N").Substring(0, 8);
            db = Tenants.Create(kod, ad, false);
        }
    }

    // Durum kodu ve JSON gövdesi; byte[] gövde olduğu gibi gider.
    public static Tuple<int, Dictionary<string, object>> Cagir(string yontem, string yol, object govde = null, string tok = null)
    {
        var h = new Dictionary<string, string>();
        if (tok != null) h["Authorization"] = "Bearer " + tok;
        var res = new Res();
        App.Handle(new Req(yontem, yol, h, govde == null ? null : govde as byte[] ?? Encoding.UTF8.GetBytes(J.Str(govde)), "127.0.0.1", false), res);
        return Tuple.Create(res.Status, J.DD(J.Parse(Encoding.UTF8.GetString(res.Body.ToArray()))));
    }
    public static Dictionary<string, object> Api(string yontem, string yol, string tok, object govde, int beklenen = 200)
    {
        var r = Cagir(yontem, yol, govde, tok);
        // On a mismatch the message shows the path, the actual status and the reply body.
        Assert.True(r.Item1 == beklenen, yol + " → " + r.Item1 + " " + J.Str(r.Item2));
        return r.Item2;
    }
    public string Giris(string pin) { return J.S(Api("POST", "/api/login", null, J.Obj("tenant", kod, "pin", pin)), "token"); }
}
