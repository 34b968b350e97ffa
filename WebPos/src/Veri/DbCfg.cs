// DbCfg: the storage settings in <data>/veritabani.json (built-in SQLite or SQL Server); the password is kept
// protected for this machine (DPAPI, as SambaCek does).
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// The field defaults are the built-in SQLite setup with Windows authentication, which is what
    /// Load returns when the file is missing.
    /// </summary>
    public class DbCfg
    {
        public const string FileName = "veritabani.json";
        public string Mode = "sqlite";
        public string Server = "";
        public string Auth = "windows";
        public string User = "";
        string _prot = "";
        /// <summary>
        /// Never yields null: a null assigned here is stored as an empty string.
        /// </summary>
        public string PassProt { get { return _prot ?? ""; } set { _prot = value ?? ""; } }
        public string Prefix = "MimeroPOS";

        /// <summary>Plain password: the setter stores it protected, the getter decrypts ("" when it cannot).</summary>
        public string Pass
        {
            // Base64-decodes PassProt and unprotects it with machine scope. Any failure, such as a
            // value protected on another machine or text that is not valid Base64, returns an
            // empty password instead of throwing.
            get { try { return PassProt.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(PassProt), null, DataProtectionScope.LocalMachine)); } catch { return ""; } }
            set { PassProt = string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine)); }
        }

        public bool Mssql { get { return Mode == "mssql"; } }
        public string MasterDb { get { return Prefix + "_Master"; } }
        /// <summary>
        /// Example: prefix Shop gives the master database Shop_Master and, for code a1, the tenant
        /// database Shop_a1.
        /// </summary>
        public string TenantDbName(string code) { return Prefix + "_" + code; }

        /// <summary>
        /// Accepts 1 to 64 characters: a leading letter, then letters, digits or underscores. Null
        /// is rejected.
        /// </summary>
        public static bool ValidPrefix(string p) { return p != null && Regex.IsMatch(p, "^[A-Za-z][A-Za-z0-9_]{0,63}$"); }

        public string ServerCs() { return Cs("master"); }
        public string Cs(string database)
        {
            var b = new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, ConnectTimeout = 15, MultipleActiveResultSets = false, ApplicationName = "DalnoTec" };
            // Only Auth "sql" sends a user name and password; every other value uses integrated
            // security. A password that cannot be decrypted is sent as empty.
            if (Auth == "sql") { b.UserID = User; b.Password = Pass; } else b.IntegratedSecurity = true;
            return b.ConnectionString;
        }

        public string Describe(string dataDir)
        {
            return Mssql ? "SQL Server · " + Server + " · " + Prefix : "Dahili (SQLite) · " + dataDir;
        }

        /// <summary>Reads <dir>/veritabani.json; a missing file gives the built-in SQLite settings; a malformed one throws.</summary>
        public static DbCfg Load(string dir)
        {
            var c = new DbCfg();
            var f = Path.Combine(dir, FileName);
            if (!File.Exists(f)) return c;
            var d = new Dictionary<string, object>(J.DD(J.Parse(File.ReadAllText(f, Encoding.UTF8))), StringComparer.OrdinalIgnoreCase);
            // Keys match case-insensitively. Any mode other than mssql falls back to sqlite, and
            // any auth other than sql falls back to windows.
            c.Mode = J.S(d, "mode") == "mssql" ? "mssql" : "sqlite";
            c.Server = J.S(d, "server");
            c.Auth = J.S(d, "auth") == "sql" ? "sql" : "windows";
            c.User = J.S(d, "user");
            // Save writes the protected password under "pass", so Load takes "passProt" when
            // present and "pass" otherwise. Either one is treated as already protected.
            c.PassProt = J.Has(d, "passProt") ? J.S(d, "passProt") : J.S(d, "pass");
            var px = J.S(d, "prefix").Trim();
            // An empty or invalid prefix reverts to the default.
            c.Prefix = ValidPrefix(px) ? px : "MimeroPOS";
            return c;
        }

        public void Save(string dir)
        {
            Directory.CreateDirectory(dir);
            var f = Path.Combine(dir, FileName);
            // The JSON is written to a .tmp file first, without a byte order mark, and only then
            // moved over the old file.
            File.WriteAllText(f + ".tmp", J.Str(J.Obj("mode", Mode, "server", Server, "auth", Auth, "user", User, "pass", PassProt, "prefix", Prefix)), new UTF8Encoding(false));
            if (File.Exists(f)) File.Delete(f);
            File.Move(f + ".tmp", f);
        }
    }
}
