using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace SolviNixTests
{
    /// <summary>SolviNix'in testleri için ortam: geçici klasörler, iki ekranlı Xvfb, DalnoTecMasaustu.exe'yi Mono altında başlatma.</summary>
    static class Ortam
    {
        public static readonly string Kok = Path.Combine(Path.GetTempPath(), "solvinix-" + Process.GetCurrentProcess().Id);
        public static readonly string Bin = Path.GetDirectoryName(typeof(SolviNix.IstasyonAyar).Assembly.Location);
        public static readonly string Stub = Path.Combine(Kok, "stub"), Config = Path.Combine(Kok, "config");
        static string _ekran;

        static Ortam()
        {
            // The spooler stand-in's printers live under the temp root, for this process and the programs it starts.
            Environment.SetEnvironmentVariable("WINSPOOL_DIR", Path.Combine(Stub, "printers"));
            Directory.CreateDirectory(Path.Combine(Stub, "printers"));
            // IstasyonAyar keeps the pairing path of its first use: it is taken under the temp root, and the variable
            // goes back at once so the other tests in this process keep their %AppData%.
            var eski = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            RuntimeHelpers.RunClassConstructor(typeof(SolviNix.IstasyonAyar).TypeHandle);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", eski);
            EventHandler sil = (s, e) => { try { Directory.Delete(Kok, true); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += sil; AppDomain.CurrentDomain.DomainUnload += sil;
        }

        public static string Yazici(string ad)
        {
            var p = Path.Combine(Stub, "printers", ad);
            File.WriteAllBytes(p, new byte[0]);
            return p;
        }

        /// <summary>Xvfb with two Xinerama screens (1024x768 and 800x600); this process uses it too when it has no DISPLAY.</summary>
        public static string Ekran()
        {
            lock (Stub)
            {
                if (_ekran != null) return _ekran;
                // Its chatter goes to /dev/null rather than to a reader thread, which Mono cannot abort cleanly on unload.
                var xvfb = Process.Start(new ProcessStartInfo("sh", "-c 'exec Xvfb -displayfd 1 -nolisten tcp +xinerama -screen 0 1024x768x24 -screen 1 800x600x24 2>/dev/null'")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                _ekran = ":" + xvfb.StandardOutput.ReadLine().Trim();
                // The runner may run the tests in a second AppDomain, which is unloaded rather than exited.
                EventHandler kapat = (s, e) => { try { xvfb.Kill(); } catch { } };
                AppDomain.CurrentDomain.ProcessExit += kapat; AppDomain.CurrentDomain.DomainUnload += kapat;
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) Environment.SetEnvironmentVariable("DISPLAY", _ekran);
                return _ekran;
            }
        }

        public static int Kapi() { var dinleyici = new TcpListener(IPAddress.Loopback, 0); dinleyici.Start(); int p = ((IPEndPoint)dinleyici.LocalEndpoint).Port; dinleyici.Stop(); return p; }

        public static bool Bekle(Func<bool> kosul, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (kosul()) return true; Thread.Sleep(100); }
            return kosul();
        }

        /// <summary>Starts DalnoTecMasaustu.exe under Mono on the two-screen display; env holds name, value pairs.</summary>
        public static Process Calistir(string args, params string[] env)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "DalnoTecMasaustu.exe") + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = Path.Combine(Kok, "home");
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Config;
            psi.EnvironmentVariables["WINSTUB_DIR"] = Stub;
            psi.EnvironmentVariables["DISPLAY"] = Ekran();
            for (int i = 0; i + 1 < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            return Process.Start(psi);
        }

        public static void Durdur(Process p) { try { if (!p.HasExited) p.Kill(); p.WaitForExit(3000); } catch { } }
    }

    /// <summary>The web server's side of the routes SolviNix calls: answers from a function and keeps every request.</summary>
    sealed class Sunucu : IDisposable
    {
        readonly HttpListener _l = new HttpListener();
        readonly Func<string, string, string> _yanit;
        public readonly int Port = Ortam.Kapi();
        public readonly string Url;
        public readonly ConcurrentQueue<string> Istekler = new ConcurrentQueue<string>();

        /// <summary>yanit(path, body): JSON to send; null gives 404, a JSON "error" object 401.</summary>
        public Sunucu(Func<string, string, string> yanit)
        {
            _yanit = yanit; Url = "http://127.0.0.1:" + Port + "/";
            _l.Prefixes.Add(Url); _l.Start();
            // Callbacks rather than a thread blocked in GetContext: under Mono, Close does not free such a thread,
            // and aborting it at exit can crash the runtime.
            _l.BeginGetContext(Al, null);
        }

        void Al(IAsyncResult ar)
        {
            HttpListenerContext c;
            try { c = _l.EndGetContext(ar); } catch { return; }
            try { _l.BeginGetContext(Al, null); } catch { }
            try { Isle(c); } catch { }
        }

        void Isle(HttpListenerContext c)
        {
            string govde = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            Istekler.Enqueue(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + govde);
            string yanitJson = _yanit(c.Request.Url.AbsolutePath, govde);
            c.Response.StatusCode = yanitJson == null ? 404 : yanitJson.StartsWith("{\"error\"") ? 401 : 200;
            var b = Encoding.UTF8.GetBytes(yanitJson ?? "{\"error\":\"yok\"}");
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        public bool Geldi(string parca, int ms = 20000) { return Ortam.Bekle(() => Istekler.Any(i => i.Contains(parca)), ms); }

        public void Dispose() { try { _l.Close(); } catch { } }
    }
}
