/*
 * Tests the cloud link, licensing and update download against a helper panel process started on
 * loopback. The BulutKurulum fixture starts the process once for the class, in its own temporary
 * folder, and Dispose stops the tunnel, removes the "bulut" option and kills the process. Before
 * every test, the BulutTests constructor points Program.Opts["bulut"] at the panel and posts the
 * licence key with the tenant's token. Tests check the panel's side by reading its folder
 * directly, for stored backups, or by filling its update channel. Licence enforcement is active
 * only while BulutKurulumu keeps kurulum.ini in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Alfa;
using WebPos;
using Xunit;

/// <summary>The stand-ins of stubs/Bulut on loopback, for the cloud and marketplace tests.</summary>
public static class BulutOrtam
{
    /// <summary>Starts BulutStandIn.exe (panel|pazar) on a free loopback port and returns its base URL.</summary>
    public static string StandIn(string tur, string klasor, out Process p)
    {
        // Goes three folders up from the test output directory to reach the helper's Debug build.
        string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "Bulut", "bin", "Debug", "BulutStandIn.exe"));
        // Under Mono an .exe cannot be started directly, so mono is launched with the exe path as
        // its first argument.
        bool mono = Type.GetType("Mono.Runtime") != null;
        // The arguments are the kind (panel or pazar), port 0 and the quoted folder. The helper
        // reports the port it actually bound on its first output line.
        p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + tur + " 0 \"" + klasor + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the process prints its base URL. The assert makes sure it is a loopback
        // address.
        string url = p.StandardOutput.ReadLine();
        Assert.StartsWith("http://127.0.0.1:", url);
        return url;
    }
    /// <summary>
    /// Swallows every exception, so a process that has already ended cannot make the teardown fail.
    /// </summary>
    public static void Durdur(Process p) { try { if (!p.HasExited) p.Kill(); p.Dispose(); } catch { } }
}

public class BulutKurulum : Kiraci, IDisposable
{
    /// <summary>
    /// A GUID makes the panel folder unique for each fixture. Panel holds the base URL returned by
    /// StandIn.
    /// </summary>
    public readonly string PanelDir = Path.Combine(Path.GetTempPath(), "panel-" + Guid.NewGuid().ToString("N")), Panel;
    readonly Process _p;
    public BulutKurulum() : base("bl") { Panel = BulutOrtam.StandIn("panel", PanelDir, out _p); }
    /// <summary>
    /// Stops the tunnel first, then removes the option, then kills the panel process.
    /// </summary>
    public void Dispose() { Tunnel.Stop(); Program.Opts.Remove("bulut"); BulutOrtam.Durdur(_p); }
}

[Collection("WebPos")]
public class BulutTests : IClassFixture<BulutKurulum>
{
    readonly BulutKurulum _k;
    readonly string _tok;
    const string Anahtar = "ABCD-EFGH-JKLM-NPQR";
    // The panel link (bulut.json) is one per server; entering the key binds it to this test's tenant.
    public BulutTests(BulutKurulum k)
    {
        // Runs before every test: it points the server at the panel, signs in, and binds the key.
        // The post must return 200 even though the panel later rejects the key.
        _k = k; Program.Opts["bulut"] = k.Panel; _tok = k.Giris("1234");
        Assert.Equal(200, Kiraci.Cagir("POST", "/api/bulut", J.Obj("key", Anahtar), _tok).Item1);
    }

    // kurulum.ini "tur=bulut" puts the licence check in force; it is removed again so other calls are not refused.
    void BulutKurulumu(Action a)
    {
        string ini = Path.Combine(App.Root, "kurulum.ini");
        // While this file exists the licence check applies. The finally block deletes it even when
        // the action throws.
        File.WriteAllText(ini, "[kurulum]\r\ntur=bulut\r\n");
        try { a(); } finally { File.Delete(ini); }
    }

    [Fact]
    public void DenemeBaslatmaPanelceReddedilir()
    {
        BulutKurulumu(() =>
        {
            // A trial request with no token is refused by the panel with 403.
            var r = Kiraci.Cagir("POST", "/api/lisans/deneme", J.Obj("isletme", "Deneme Lokantası", "telefon", "05321234567"));
            Assert.Equal(403, r.Item1);
            Assert.Contains("Deneme lisansı verilemedi", J.S(r.Item2, "error"));
            // No licence: signing in stays refused.
            Assert.Equal(402, Kiraci.Cagir("POST", "/api/login", J.Obj("tenant", _k.kod, "pin", "1234")).Item1);
        });
    }

    [Fact]
    public void GirilenAnahtarPanelceReddedilir()
    {
        BulutKurulumu(() =>
        {
            // The key is sent in lower case. The panel's 403 is turned into a 400 for the client,
            // with its text kept in Tunnel.LastError.
            var r = Kiraci.Cagir("POST", "/api/lisans/anahtar", J.Obj("key", Anahtar.ToLowerInvariant()));
            Assert.Equal(400, r.Item1);
            Assert.Contains("anahtarı tanımadı", J.S(r.Item2, "error"));
            Assert.Contains(" 403 anahtar", Tunnel.LastError);
            Assert.False(Tunnel.Connected);
            Assert.Equal(402, Kiraci.Cagir("POST", "/api/login", J.Obj("tenant", _k.kod, "pin", "1234")).Item1);
        });
    }

    [Fact]
    public void LisansDurumuKurulumTurunuIzler()
    {
        var yerel = Kiraci.Cagir("GET", "/api/lisans").Item2;
        // Without kurulum.ini, no licence is required.
        Assert.False(J.IsTrue(yerel, "gerekli"));
        BulutKurulumu(() =>
        {
            var d = Kiraci.Cagir("GET", "/api/lisans").Item2;
            Assert.Equal("bulut", J.S(d, "tur"));
            Assert.True(J.IsTrue(d, "gerekli"));
        });
    }

    [Fact]
    public void UzakErisimDurumuPanelinReddiniGosterir()
    {
        var r = Kiraci.Cagir("GET", "/api/bulut", null, _tok);
        Assert.True(J.IsTrue(r.Item2, "hasKey"));
        Assert.False(J.IsTrue(r.Item2, "connected"));
        // The key comes back masked: its last group is shown and its first group is hidden.
        Assert.EndsWith("NPQR", J.S(r.Item2, "key"));
        Assert.DoesNotContain("ABCD", J.S(r.Item2, "key"));
        Assert.Contains("anahtarı tanımadı", J.S(r.Item2, "error"));
        Assert.Equal(_k.Panel, J.S(r.Item2, "cloud"));
        // remote is empty because the tunnel never connected.
        Assert.Equal("", J.S(r.Item2, "remote"));
    }

    [Fact]
    public void SimdiYedekPanelceSaklanir()
    {
        var r = Kiraci.Cagir("POST", "/api/bulut/yedek", null, _tok);
        Assert.Equal(200, r.Item1);
        // Single requires exactly one tenant backup file in the panel's yedek folder.
        var dosya = Directory.GetFiles(Path.Combine(_k.PanelDir, "yedek"), _k.kod + "-*.db.gz").Single();
        // The reported byte count equals the size of the compressed file that the panel stored.
        Assert.Equal(J.Num(r.Item2, "bytes"), new FileInfo(dosya).Length);
        using (var gz = new GZipStream(File.OpenRead(dosya), CompressionMode.Decompress))
        {
            var bas = new byte[15]; gz.Read(bas, 0, bas.Length);
            // The first 15 bytes of a SQLite database file are this text, so the backup is a
            // gzipped database.
            Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(bas));
        }
    }

    // Fills the stand-in's update channel: version.json naming DalnoTec.exe, and the content stored under the given hash.
    string Kanal(byte[] icerik, string sha)
    {
        string dir = Path.Combine(_k.PanelDir, "gelismis-update");
        Directory.CreateDirectory(Path.Combine(dir, "f"));
        // The channel serves content from f/<sha>.bin, so the file name must match the hash listed
        // in version.json.
        File.WriteAllBytes(Path.Combine(dir, "f", sha + ".bin"), icerik);
        File.WriteAllText(Path.Combine(dir, "version.json"), J.Str(J.Obj("version", "9.9.9", "notes", "deneme", "publishedAt", "2026-12-01",
            "files", new List<object> { J.Obj("path", "DalnoTec.exe", "sha256", sha) })));
        return _tok;
    }
    /// <summary>
    /// Lower-case hex without dashes, matching the form written into version.json.
    /// </summary>
    static string Sha(byte[] b) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

    [Fact]
    public void GuncellemeDenetlenirVeIndirilir()
    {
        var icerik = Encoding.UTF8.GetBytes("yeni sunucu programı " + Guid.NewGuid());
        string tok = Kanal(icerik, Sha(icerik));
        var r = Kiraci.Cagir("POST", "/api/guncelleme/kontrol", null, tok);
        Assert.Equal(200, r.Item1);
        Assert.Equal("9.9.9", J.S(r.Item2, "uzak"));
        // hazir means the download was stored and verified. On failure, the hata text becomes the
        // assert message.
        Assert.True(J.IsTrue(r.Item2, "hazir"), J.S(r.Item2, "hata"));
        // The download goes to DataDir/guncelleme/indirilen-<version>/, under the file name listed
        // in version.json.
        Assert.Equal(icerik, File.ReadAllBytes(Path.Combine(App.DataDir, "guncelleme", "indirilen-9.9.9", "DalnoTec.exe")));
    }

    [Fact]
    public void ParmakIziTutmayanIndirmeKurulmayaHazirOlmaz()
    {
        var icerik = Encoding.UTF8.GetBytes("bozuk indirme");
        // The stored bytes do not match the hash listed for them, so verifying the download must
        // fail.
        string tok = Kanal(icerik, Sha(Encoding.UTF8.GetBytes("başka içerik")));
        var r = Kiraci.Cagir("POST", "/api/guncelleme/kontrol", null, tok);
        Assert.False(J.IsTrue(r.Item2, "hazir"));
        Assert.Contains("parmak izi", J.S(r.Item2, "hata"));
    }
}
