// Stand-in for the cloud panel of WebPos (Bulut.cs, Alfa/Tunnel.cs, Guncelleme.cs), an outside licence, sign-in and
// relay service that cannot be had here. As a licence server it ALWAYS refuses: no trial, no key is ever known.
//
//   POST /gw-deneme                         trial start {makine,isletme,telefon,surum} → 403 {"error":...} (never a key)
//   POST /gw-yedek?key=K&tenant=T&version=V gzip body → kept as <folder>/yedek/<tenant>-<time>.db.gz → {"ok",dosya,bytes}
//   GET  /gelismis-update/version.json      update channel, served from <folder>/gelismis-update/version.json
//   GET  /gelismis-update/f/<sha256>.bin    the file of that SHA-256, from <folder>/gelismis-update/f/
//
// Tunnel protocol (client: Alfa/Tunnel.cs; plain HTTP long-poll under <cloud>/gw-tunnel):
//   POST /gw-tunnel/baglan  {key,surum,makine}
//        → 200 {"oturum":O, "site":{"expires":"yyyy-MM-dd"|"" (unlimited), "slug", "base", "business", "deneme":bool}}
//        → refusal: the status line's reason phrase is the word: "403 anahtar" (unknown key), "403 urun" (product off),
//          "403 lisans" (expired/suspended), "409 kullanimda" (key connected from another PC); body {"error":text}
//   GET  /gw-tunnel/bekle?oturum=O  waits ≤ 30 s → 200 {"id","method","url" (raw path+query),"headers":{},"body" (base64),"ip"}
//        | 204 nothing yet | 410 session over (the client reconnects)
//   POST /gw-tunnel/yanit?oturum=O&id=N  headers X-Durum: <status>, X-Basliklar: <url-escaped JSON object>;
//        body = the response; for event streams it is sent chunked and relayed as it arrives, until the panel closes it
//   POST /gw-tunnel/mesaj?oturum=O  JSON control message, e.g. {"type":"status","version",...}
// This stand-in refuses every key with "403 anahtar", so no session exists and bekle/yanit/mesaj answer 410.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

class Panel
{
    readonly string _klasor;
    public Panel(string klasor) { _klasor = klasor; Directory.CreateDirectory(klasor); }

    static Dictionary<string, object> Hata(string m) { return new Dictionary<string, object> { { "error", m } }; }

    public bool Isle(HttpListenerContext c)
    {
        string yol = c.Request.Url.AbsolutePath, m = c.Request.HttpMethod;
        if (yol == "/gw-deneme" && m == "POST")
        {
            StandIn.Govde(c);
            StandIn.Yaz(c, 403, "lisans", Hata("Deneme lisansı verilemedi: bu panel lisans vermiyor."));
            return true;
        }
        if (yol == "/gw-tunnel/baglan" && m == "POST")
        {
            StandIn.JsonGovde(c);
            StandIn.Yaz(c, 403, "anahtar", Hata("Anahtar panelde kayıtlı değil."));
            return true;
        }
        if (yol.StartsWith("/gw-tunnel/")) { StandIn.Govde(c); StandIn.Yaz(c, 410, "oturum yok", Hata("Oturum yok.")); return true; }
        if (yol == "/gw-yedek" && m == "POST")
        {
            string key = c.Request.QueryString["key"] ?? "", kiraci = c.Request.QueryString["tenant"] ?? "";
            byte[] b = StandIn.Govde(c);
            if (key.Length == 0 || !Regex.IsMatch(kiraci, "^[A-Za-z0-9_-]{1,40}$")) { StandIn.Yaz(c, 400, "Bad Request", Hata("key ve tenant gerekli.")); return true; }
            if (b.Length < 2 || b[0] != 0x1f || b[1] != 0x8b) { StandIn.Yaz(c, 400, "Bad Request", Hata("Yedek gzip değil.")); return true; }
            string dir = Path.Combine(_klasor, "yedek"); Directory.CreateDirectory(dir);
            string ad = kiraci + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".db.gz";
            File.WriteAllBytes(Path.Combine(dir, ad), b);
            StandIn.Yaz(c, 200, "OK", new Dictionary<string, object> { { "ok", true }, { "dosya", ad }, { "bytes", b.Length } });
            return true;
        }
        if (m == "GET" && yol == "/gelismis-update/version.json") { StandIn.Dosya(c, Path.Combine(_klasor, "gelismis-update", "version.json"), "application/json"); return true; }
        var f = Regex.Match(yol, "^/gelismis-update/f/([a-f0-9]{64})\\.bin$");
        if (m == "GET" && f.Success) { StandIn.Dosya(c, Path.Combine(_klasor, "gelismis-update", "f", f.Groups[1].Value + ".bin"), "application/octet-stream"); return true; }
        return false;
    }
}
