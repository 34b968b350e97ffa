/*
 * Holds the station's server address, token and name in static fields and keeps them in a JSON
 * file under the user's application data folder. Load returns false on any read or parse failure,
 * including a missing file or key, and otherwise reports whether both server and token are
 * non-empty. Save writes all three fields back; Clear deletes the file and nulls the token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace SolviNix
{
    static class IstasyonAyar
    {
        public static readonly string FilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MimeroPOS", "GelismisIstasyon.txt");
        public static string Server, Token, Name;
        public static bool Load()
        {
            try
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                Server = Convert.ToString(d["server"]); Token = Convert.ToString(d["token"]);
                // The name key is optional; when it is absent, Name becomes empty.
                Name = d.ContainsKey("name") ? Convert.ToString(d["name"]) : "";
                return Server.Length > 0 && Token.Length > 0;
            }
            catch { return false; }
        }
        public static void Save()
        {
            // The folder is created first so that the first Save works on a machine where it does
            // not exist yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "server", Server }, { "token", Token }, { "name", Name }
            }));
        }
        public static void Clear()
        {
            try { File.Delete(FilePath); } catch { }
            Token = null;
        }
    }
}
