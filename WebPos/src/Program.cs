/*
 * Entry point for running as a Windows service, a console server, or a one-shot command-line tool.
 * Main parses /key:value options and gives priority to install, uninstall and the data commands,
 * each of which sets the exit code and returns. A non-interactive start runs as a service. An
 * interactive start hands off to an installed service and opens the client, and otherwise serves
 * in a console until killed. SvcTool drives sc.exe to register the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace WebPos
{
    public static class Program
    {
        // Sabit: install/uninstall/pencere-açtır araçları her sürümde aynı hizmeti görür.
        public const string ServiceName = "DalnoTecWeb";

        /// <summary>
        /// Option keys are compared without regard to case, so /Install and /install are the same.
        /// </summary>
        public static Dictionary<string, string> Opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reports whether standard output is a usable handle, i.e. neither 0 nor -1, as with a
        /// console or redirection.
        /// </summary>
        static bool CiktiYonlu()
        {
            long h = GetStdHandle(-11).ToInt64();   // STD_OUTPUT_HANDLE
            return h != 0 && h != -1;
        }
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll")] static extern bool AllocConsole();
        [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int n);

        /// <summary>
        /// Returns null for a missing or empty value, so /port: with nothing after it counts as
        /// unset.
        /// </summary>
        public static string Opt(string k) { string v; return Opts.TryGetValue(k, out v) && v.Length > 0 ? v : null; }

        public static void Main(string[] args)
        {
            // Attaching with -1 targets the parent process's console; only when both checks fail
            // is a new console allocated before serving.
            bool masaustu = CiktiYonlu() || AttachConsole(-1);
            // Relative paths then resolve against the executable's folder instead of the launching
            // directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // /anahtar:değer veya -anahtar:değer
            foreach (var a in args)
            {
                // The key ends at the first colon only if that colon sits at index 2 or later.
                // /gecis:zorla gives gecis=zorla, while /p:1 becomes key "p:1" with an empty
                // value; a repeated key keeps its last value.
                var k = a.TrimStart('/', '-');
                int i = k.IndexOf(':');
                if (i > 1) Opts[k.Substring(0, i)] = k.Substring(i + 1);
                else Opts[k] = "";
            }

            if (Opts.ContainsKey("install"))
            {
                Environment.ExitCode = SvcTool.Install(ServiceName, "MimeroPOS Gelişmiş Web", "MimeroPOS Gelişmiş Web - tüm sistemler tek yerde - port 8798");
                return;
            }
            if (Opts.ContainsKey("uninstall")) { Environment.ExitCode = SvcTool.Uninstall(ServiceName); return; }
            if (Opts.ContainsKey("gecis")) { Environment.ExitCode = App.GecisCli(Opts["gecis"] == "zorla"); return; }
            if (Opts.ContainsKey("iceaktar")) { Environment.ExitCode = App.IceAktarCli(Opts["iceaktar"]); return; }
            if (Opts.ContainsKey("sifir")) { Environment.ExitCode = App.SifirCli(Opts["sifir"]); return; }
            // Etkileşimsiz başlatma: Windows hizmeti olarak çalış.
            if (!Opts.ContainsKey("console") && !Environment.UserInteractive) { ServiceBase.Run(new Svc()); return; }

            // Kurulu hizmet varsa o sunmalı: burada yalnız uygulama açılır.
            if (!Opts.ContainsKey("console") && HizmetKurulu()) { UygulamayiAc(); return; }

            if (!masaustu) AllocConsole();
            // A startup exception is printed, and the process exits with code 1 instead of
            // serving.
            try { App.Start(); }
            catch (Exception ex) { Console.WriteLine("BASLATILAMADI: " + ex); Environment.ExitCode = 1; return; }
            Console.WriteLine("MimeroPOS Gelişmiş Web http://127.0.0.1:" + App.Port + " - Ctrl+C ile durdurun");
            // The main thread blocks forever; the server keeps running until the process is ended.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Any failure to list services counts as not installed.
        /// </summary>
        static bool HizmetKurulu()
        {
            try { return ServiceController.GetServices().Any(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase)); }
            catch { return false; }
        }

        // Hizmet duruyorsa başlatır, sonra masaüstü uygulamasını ya da tarayıcıyı açar.
        static void UygulamayiAc()
        {
            // The service is started only if fully stopped, without waiting for it to be running.
            try { using (var svc = new ServiceController(ServiceName)) if (svc.Status == ServiceControllerStatus.Stopped) svc.Start(); }
            catch { }   // hizmet başlatılamasa da uygulama açılsın.
            string url = "http://127.0.0.1:" + Port() + "/";
            string masaustuExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalnoTecMasaustu.exe");
            try
            {
                if (File.Exists(masaustuExe))
                    Process.Start(new ProcessStartInfo(masaustuExe, "/sunucu:" + url) { UseShellExecute = false });
                else Process.Start(url);   // masaüstü uygulaması yoksa tarayıcıda aç.
            }
            catch { }
        }

        /// <summary>
        /// The /port option wins when it parses as an integer; otherwise App.Port is used.
        /// </summary>
        static int Port() { int p; return int.TryParse(Opt("port"), out p) ? p : App.Port; }
    }

    public static class SvcTool
    {
        /// <summary>
        /// Runs sc.exe with no window, echoes its trimmed output and returns its exit code.
        /// </summary>
        static int Sc(string args)
        {
            var psi = new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                Console.WriteLine(o.Trim()); return p.ExitCode;
            }
        }
        // Yolda boşluk olabilir: binPath tırnak içinde verilir.
        public static int Install(string name, string display, string desc)
        {
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            // Any existing service is stopped and deleted first, with pauses between steps; their
            // results are ignored, and only the create result is returned.
            Sc("stop " + name); Thread.Sleep(1500);
            Sc("delete " + name); Thread.Sleep(1000);
            // For C:\A B\pos.exe the argument becomes binPath= "\"C:\A B\pos.exe\"", so the
            // service command line keeps the path intact despite the space.
            int rc = Sc("create " + name + " binPath= \"\\\"" + exe + "\\\"\" start= delayed-auto DisplayName= \"" + display + "\"");
            Sc("description " + name + " \"" + desc + "\"");
            // The failure counter resets after 86400 seconds, and each of the first three failures
            // restarts the service after 5000 ms.
            Sc("failure " + name + " reset= 86400 actions= restart/5000/restart/5000/restart/5000");
            Sc("sdset " + name + " D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)");   // etkileşimli kullanıcı hizmeti başlatabilsin
            Sc("start " + name);
            return rc;
        }
        public static int Uninstall(string name)
        {
            Sc("stop " + name); Thread.Sleep(1500);
            return Sc("delete " + name);
        }
    }

    public class Svc : ServiceBase
    {
        public Svc() { ServiceName = Program.ServiceName; CanStop = true; CanShutdown = true; }
        /// <summary>
        /// The flag is set before App.Start, so it already holds while startup runs.
        /// </summary>
        protected override void OnStart(string[] args) { Guncelleme.Hizmet = true; App.Start(); }
        protected override void OnStop() { App.Stop(); }
    }
}
