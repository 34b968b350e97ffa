/*
 * Wraps runs of the server executable under Mono for the tests. Komut builds the start info every
 * run shares: data folder, cloud address, stub tools on PATH and a UTF-8 locale. Calistir runs a
 * single switch to completion. The constructor starts a long-running console server on a free
 * loopback port and blocks until /api/info answers 200. Http and Api are the HTTP client the test
 * classes use against it. Dispose kills the process and deletes the data folder, including a
 * folder passed in by the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Alfa;
using Xunit;

// DalnoTec.exe, README'deki gibi ayrı bir Mono sürecinde: /console, 127.0.0.1'de boş bir port, geçici veri klasörü,
// kök exe'nin klasörü (derleme public/ ve inpos/ klasörlerini oraya koyar). sc.exe ve netsh yerine stubs/wintools PATH'te;
// bulut paneli (güncelleme kanalı) bu makinede kapalı bir porta yönelir.
public class Sunucu : IDisposable
{
    /// <summary>
    /// Adres is the loopback base URL built from Port, Kok is the WebPos folder in the repository,
    /// and Veri is the data folder handed to the server.
    /// </summary>
    public Process P; public string Adres, Kok, Veri; public int Port;
    /// <summary>
    /// Cikti gathers the server's stdout and stderr lines under a lock so a start failure can show
    /// them.
    /// </summary>
    public readonly StringBuilder Cikti = new StringBuilder();

    /// <summary>
    /// Walks up from the test assembly's folder until a parent holds WebPos/public. Fails if the
    /// filesystem root is reached without finding one.
    /// </summary>
    public static string Depo()
    {
        var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "WebPos", "public"))) d = d.Parent;
        Assert.True(d != null, "WebPos/public bulunamadı");
        return d.FullName;
    }
    public static string Exe { get { return Path.Combine(Depo(), "WebPos", "bin", "Debug", "DalnoTec.exe"); } }
    /// <summary>
    /// Creates a temp folder named by the prefix plus eight hex characters from a new GUID, so
    /// parallel or repeated runs never share data.
    /// </summary>
    public static string YeniKlasor(string on) { var d = Path.Combine(Path.GetTempPath(), on + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Binding the listener to port 0 makes the OS assign a free port, which is read and then
    /// released for the server to bind.
    /// </summary>
    public static int BosPort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    public static ProcessStartInfo Komut(string args, string veri)
    {
        // The executable path is quoted, /data and /bulut always come first, and the caller's
        // switches are appended after them.
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" /data:\"" + veri + "\" /bulut:http://127.0.0.1:9 " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // MONO_IOMAP=all makes Mono map Windows-style paths, ignoring case and accepting
        // backslashes, when the server touches files.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["LANG"] = "C.UTF-8";
        // Each data folder gets its own winstub directory, so the stub tools' state files land
        // where the tests read them.
        psi.EnvironmentVariables["WINSTUB_DIR"] = Path.Combine(veri, "winstub");
        // The stub tools are placed first on PATH, joined with the Unix ':' separator, so they run
        // instead of any real system tools.
        psi.EnvironmentVariables["PATH"] = Path.Combine(Depo(), "stubs", "wintools") + ":" + Environment.GetEnvironmentVariable("PATH");
        return psi;
    }

    // Bir komut satırı anahtarını (/sifir, /gecis, /iceaktar, /install ...) sonuna dek çalıştırır: çıkış kodu ve çıktı.
    public static Tuple<int, string> Calistir(string args, string veri)
    {
        using (var p = Process.Start(Komut(args, veri)))
        {
            // Both streams are read asynchronously before waiting, so a full stdout or stderr pipe
            // cannot stall the child process.
            var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
            Assert.True(p.WaitForExit(120000), "komut bitmedi: " + args);
            // Returns the exit code with stdout followed by stderr in one string.
            return Tuple.Create(p.ExitCode, o.Result + e.Result);
        }
    }

    public Sunucu(string args, string veri = null)
    {
        Veri = veri ?? YeniKlasor("wp-sunucu"); Kok = Path.Combine(Depo(), "WebPos");
        Port = BosPort(); Adres = "http://127.0.0.1:" + Port;
        P = Process.Start(Komut("/console /bind:127.0.0.1 /port:" + Port + " " + args, Veri));
        P.OutputDataReceived += (s, e) => { lock (Cikti) Cikti.AppendLine(e.Data); };
        P.ErrorDataReceived += (s, e) => { lock (Cikti) Cikti.AppendLine(e.Data); };
        // The asynchronous line readers must begin after the handlers are attached, or early
        // output would be lost.
        P.BeginOutputReadLine(); P.BeginErrorReadLine();
        var son = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            // Connection errors during start-up are ignored. The loop fails after 90 seconds, or
            // as soon as the process exits, with the captured output.
            try { if (Http("GET", "/api/info", null, null).Item1 == 200) break; } catch { }
            Assert.True(DateTime.UtcNow < son && !P.HasExited, "sunucu açılmadı: " + Cikti);
            Thread.Sleep(300);
        }
    }

    public Tuple<int, Dictionary<string, object>> Http(string yontem, string yol, string tok, object govde)
    {
        var req = (HttpWebRequest)WebRequest.Create(Adres + yol);
        req.Method = yontem; req.Timeout = 20000; req.Proxy = null;
        if (tok != null) req.Headers["Authorization"] = "Bearer " + tok;
        if (govde != null) { var b = Encoding.UTF8.GetBytes(J.Str(govde)); req.ContentType = "application/json"; using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length); }
        HttpWebResponse res;
        // A WebException that carries a response is used like a normal response, so error codes
        // such as 401 or 409 are returned instead of thrown.
        try { res = (HttpWebResponse)req.GetResponse(); } catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        using (res) using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
        { var t = r.ReadToEnd(); object o = null; try { o = J.Parse(t); } catch { } return Tuple.Create((int)res.StatusCode, J.DD(o)); }
    }
    public Dictionary<string, object> Api(string yol, string tok, object govde = null, int beklenen = 200)
    {
        // The method is chosen by the body: no body means GET, and any body means POST.
        var r = Http(govde == null ? "GET" : "POST", yol, tok, govde);
        Assert.True(r.Item1 == beklenen, yol + " → " + r.Item1 + " " + J.Str(r.Item2));
        return r.Item2;
    }
    public string Giris(string pin, string isletme = "") { return J.S(Api("/api/login", null, J.Obj("tenant", isletme, "pin", pin)), "token"); }

    public void Dispose()
    {
        // Kill and delete errors are swallowed so cleanup never masks a test failure.
        try { if (!P.HasExited) { P.Kill(); P.WaitForExit(5000); } } catch { }
        try { Directory.Delete(Veri, true); } catch { }
    }
}
