// Entry of the two outside-service stand-ins of WebPos (cloud panel and marketplaces); see Panel.cs and Pazaryeri.cs.
//   BulutStandIn.exe panel <port> <folder>   cloud panel: licence refusals, backup store, update channel from <folder>
//   BulutStandIn.exe pazar <port>            marketplace order APIs (Trendyol contract and the plain online-order contract)
// Listens on 127.0.0.1 only; port 0 takes a free port. The first stdout line is the base URL, e.g. http://127.0.0.1:5123
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

static class StandIn
{
    public static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static int Main(string[] args)
    {
        string tur = args.Length > 0 ? args[0] : "";
        int port; int.TryParse(args.Length > 1 ? args[1] : "0", out port);
        Func<HttpListenerContext, bool> isle;
        if (tur == "panel") isle = new Panel(Path.GetFullPath(args.Length > 2 ? args[2] : "panel")).Isle;
        else if (tur == "pazar") isle = new Pazaryeri().Isle;
        else { Console.Error.WriteLine("kullanım: BulutStandIn.exe panel <port> <klasör> | pazar <port>"); return 2; }
        if (port == 0) { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
        var l = new HttpListener(); l.Prefixes.Add("http://127.0.0.1:" + port + "/"); l.Start();
        Console.WriteLine("http://127.0.0.1:" + port); Console.Out.Flush();
        while (true)
        {
            var c = l.GetContext();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { if (!isle(c)) Yaz(c, 404, "Not Found", new Dictionary<string, object> { { "error", "bulunamadı" } }); }
                catch (Exception e) { try { Yaz(c, 500, "Error", new Dictionary<string, object> { { "error", e.Message } }); } catch { } }
            });
        }
    }

    public static byte[] Govde(HttpListenerContext c) { using (var ms = new MemoryStream()) { c.Request.InputStream.CopyTo(ms); return ms.ToArray(); } }
    public static Dictionary<string, object> JsonGovde(HttpListenerContext c)
    {
        try { return Js.DeserializeObject(Encoding.UTF8.GetString(Govde(c))) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        catch { return new Dictionary<string, object>(); }
    }
    /// <summary>JSON answer; the reason phrase of the status line is given, since the panel puts its refusal word there.</summary>
    public static void Yaz(HttpListenerContext c, int durum, string neden, object govde)
    {
        var b = Encoding.UTF8.GetBytes(Js.Serialize(govde));
        c.Response.StatusCode = durum; c.Response.StatusDescription = neden;
        c.Response.ContentType = "application/json; charset=utf-8"; c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
    }
    public static void Dosya(HttpListenerContext c, string yol, string tur)
    {
        if (!File.Exists(yol)) { Yaz(c, 404, "Not Found", new Dictionary<string, object> { { "error", "yok" } }); return; }
        var b = File.ReadAllBytes(yol);
        c.Response.StatusCode = 200; c.Response.ContentType = tur; c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
    }
}
