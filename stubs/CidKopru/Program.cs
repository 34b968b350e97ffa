// Stand-in for MimeroPOSCidKopru.exe, the caller-ID bridge that drives the CIDSHOW / GCallerID boxes' drivers
// (a device that cannot be had here). Started as `MimeroPOSCidKopru.exe <cidshow|gcid> <parent pid>` by
// EvteVik.CidKopru; it speaks the same tab-separated stdout lines: DURUM\t<status>, ARAMA\t<number>\t<line>, HATA\t<error>.
// Calls are fed to it as lines appended to the file named by CIDKOPRU_GIRIS (default: MimeroPOSCidKopru.giris.txt
// beside the exe), one call per line: "<number>" or "<number>\t<line>". It ends when its parent ends.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

static class CidKopruStandIn
{
    static int Main(string[] args)
    {
        string tur = args.Length > 0 ? args[0] : "";
        if (tur != "cidshow" && tur != "gcid") { Console.WriteLine("HATA\tBilinmeyen kutu türü: " + tur); return 2; }
        int ebeveyn; int.TryParse(args.Length > 1 ? args[1] : "", out ebeveyn);
        string giris = Environment.GetEnvironmentVariable("CIDKOPRU_GIRIS")
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MimeroPOSCidKopru.giris.txt");
        long konum = File.Exists(giris) ? new FileInfo(giris).Length : 0;   // only calls fed after the start
        Console.WriteLine("DURUM\t" + (tur == "gcid" ? "GCallerID" : "CIDSHOW") + " kutusu dinleniyor");
        while (ebeveyn <= 0 || Yasiyor(ebeveyn))
        {
            if (File.Exists(giris) && new FileInfo(giris).Length > konum)
                using (var f = new FileStream(giris, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    f.Seek(konum, SeekOrigin.Begin);
                    var r = new StreamReader(f);
                    string l;
                    while ((l = r.ReadLine()) != null)
                    {
                        var t = l.Split('\t');
                        if (t[0].Trim().Length > 0) Console.WriteLine("ARAMA\t" + t[0].Trim() + "\t" + (t.Length > 1 ? t[1] : "hat 1"));
                    }
                    konum = f.Length;
                }
            Thread.Sleep(200);
        }
        return 0;
    }

    static bool Yasiyor(int pid)
    {
        try { return !Process.GetProcessById(pid).HasExited; } catch { return false; }
    }
}
