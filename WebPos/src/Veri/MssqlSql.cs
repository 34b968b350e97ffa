// MssqlSql: turns one SQLite-dialect statement, as the files write them, into T-SQL for MssqlVt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WebPos
{
    public static class MssqlSql
    {
        public class Stmt
        {
            public string Text;
            /// <summary>Number of '?' placeholders, bound as @p0..@pN-1.</summary>
            public int Params;
            /// <summary>For an INSERT with an explicit id: the expression of that id (Insert returns it).</summary>
            public string IdExpr;
            /// <summary>Needs the __meta table (user_version).</summary>
            public bool Meta;
        }

        /// <summary>
        /// Ws stands for any run of whitespace or a comment, QId for a quoted identifier already
        /// rewritten to bracket form, and Param for a placeholder.
        /// </summary>
        enum K { Ws, Word, Num, Str, QId, Param, Sym }
        struct Tok { public K k; public string s; public Tok(K k, string s) { this.k = k; this.s = s; } public override string ToString() { return s; } }

        /// <summary>Text columns that get an index in another script than their CREATE TABLE (so they must be NVARCHAR(400), not MAX).</summary>
        static readonly HashSet<string> KeyText = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "orders.date", "devices.id", "print_agents.id", "samba_cfg.tbl", "samba_import_batches.source_key", "samba_imported_tickets.source_key",
            "samba_imported_periods.source_key", "entity_states.state_name", "portion_prices.price_tag", "settings.k", "tenants.code",
            "kiosk_orders.status", "qr_orders.status", "okc_fis.durum", "rezervasyonlar.tarih", "rezervasyonlar.telefon", "cari_hareket.hesap", "tasks.type" };

        static List<Tok> Lex(string sql)
        {
            var r = new List<Tok>(); int i = 0, n = sql.Length;
            while (i < n)
            {
                // Each branch advances j past exactly one token. Whitespace and both comment
                // styles collapse to a single space token, and words may start with @ or $. A
                // number keeps any following letters and dots as one token, and a numbered ?NNN
                // placeholder loses its digits.
                char c = sql[i]; int j = i + 1;
                if (char.IsWhiteSpace(c)) { while (j < n && char.IsWhiteSpace(sql[j])) j++; r.Add(new Tok(K.Ws, " ")); }
                else if (c == '-' && j < n && sql[j] == '-') { while (j < n && sql[j] != '\n') j++; r.Add(new Tok(K.Ws, " ")); }
                else if (c == '/' && j < n && sql[j] == '*') { int e = sql.IndexOf("*/", j + 1, StringComparison.Ordinal); j = e < 0 ? n : e + 2; r.Add(new Tok(K.Ws, " ")); }
                else if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    char end = c == '[' ? ']' : c;
                    // A doubled closing quote inside a quoted token is an escaped quote and does
                    // not end it, while a bracketed name ends at the first ']'. An unterminated
                    // quote runs to the end of the text.
                    while (j < n) { if (sql[j] == end) { if (end != ']' && j + 1 < n && sql[j + 1] == end) { j += 2; continue; } j++; break; } j++; }
                    var body = sql.Substring(i, j - i);
                    // String literals are kept verbatim. Double-quoted and backtick names become
                    // bracket form, with their escape undone and any ']' doubled: "a""b" becomes
                    // [a"b] and `x]y` becomes [x]]y].
                    if (c == '\'') r.Add(new Tok(K.Str, body));
                    else r.Add(new Tok(K.QId, "[" + body.Substring(1, Math.Max(0, body.Length - 2)).Replace(c == '[' ? "\0" : new string(end, 2), c == '[' ? "\0" : end.ToString()).Replace("]", "]]") + "]"));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '$') { while (j < n && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_' || sql[j] == '$')) j++; r.Add(new Tok(K.Word, sql.Substring(i, j - i))); }
                else if (char.IsDigit(c) || (c == '.' && j < n && char.IsDigit(sql[j]))) { while (j < n && (char.IsLetterOrDigit(sql[j]) || sql[j] == '.')) j++; r.Add(new Tok(K.Num, sql.Substring(i, j - i))); }
                else if (c == '?') { while (j < n && char.IsDigit(sql[j])) j++; r.Add(new Tok(K.Param, "?")); }
                else
                {
                    // Only these two-character operators are joined; every other character becomes
                    // a one-character symbol.
                    string two = j < n ? sql.Substring(i, 2) : "";
                    if (two == "||" || two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "==") { r.Add(new Tok(K.Sym, two)); j = i + 2; }
                    else r.Add(new Tok(K.Sym, c.ToString()));
                }
                i = j;
            }
            return r;
        }

        /// <summary>
        /// Trim drops the leading and trailing space tokens left by lexing and by Spaced.
        /// </summary>
        static string Txt(IEnumerable<Tok> t) { var sb = new StringBuilder(); foreach (var x in t) sb.Append(x.s); return sb.ToString().Trim(); }
        static bool W(Tok t, string w) { return t.k == K.Word && t.s.Equals(w, StringComparison.OrdinalIgnoreCase); }
        static bool S(Tok t, string s) { return t.k == K.Sym && t.s == s; }
        static List<Tok> NoWs(List<Tok> t) { return t.Where(x => x.k != K.Ws).ToList(); }
        /// <summary>
        /// Br and Bare convert between plain and bracket form: Bare("[a]]b]") is a]b, and Br("a")
        /// is [a].
        /// </summary>
        static string Br(string name) { return name.StartsWith("[") ? name : "[" + name + "]"; }
        static string Bare(string name) { return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name; }
        /// <summary>
        /// Builds a Unicode literal with its quotes doubled: O'Neil becomes N'O''Neil'.
        /// </summary>
        static string NStr(string s) { return "N'" + s.Replace("'", "''") + "'"; }

        /// <summary>Index of the ')' matching the '(' at open, or -1.</summary>
        static int Close(List<Tok> t, int open)
        {
            int d = 0;
            // The '(' at open raises the depth to 1, and the ')' that brings it back to 0 is
            // returned; the result is -1 when none does.
            for (int i = open; i < t.Count; i++) { if (S(t[i], "(")) d++; else if (S(t[i], ")") && --d == 0) return i; }
            return -1;
        }
        /// <summary>Splits t[from..to) on depth-0 commas.</summary>
        static List<List<Tok>> SplitArgs(List<Tok> t, int from, int to)
        {
            // Always returns at least one list. Empty input yields a single empty argument, and a
            // trailing comma yields an empty last one.
            var r = new List<List<Tok>> { new List<Tok>() }; int d = 0;
            for (int i = from; i < to; i++)
            {
                if (S(t[i], "(")) d++; else if (S(t[i], ")")) d--;
                if (d == 0 && S(t[i], ",")) { r.Add(new List<Tok>()); continue; }
                r[r.Count - 1].Add(t[i]);
            }
            return r;
        }
        static int NextNonWs(List<Tok> t, int i) { while (i < t.Count && t[i].k == K.Ws) i++; return i; }

        /// <summary>Functions, words, literals and LIMIT of an expression or statement.</summary>
        static List<Tok> Expr(List<Tok> t)
        {
            var r = new List<Tok>();
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                // Each string literal gets the N prefix so that it is an NVARCHAR literal.
                if (x.k == K.Str) { r.Add(new Tok(K.Str, "N" + x.s)); continue; }
                if (S(x, "==")) { r.Add(new Tok(K.Sym, "=")); continue; }
                // == becomes =, and the || concatenation operator becomes +.
                if (S(x, "||")) { r.Add(new Tok(K.Sym, "+")); continue; }
                if (x.k != K.Word) { r.Add(x); continue; }
                int p = NextNonWs(t, i + 1);
                bool call = p < t.Count && S(t[p], "(");
                string u = x.s.ToUpperInvariant();
                // COLLATE NOCASE is dropped as a pair; other collations pass through.
                if (u == "COLLATE" && p < t.Count && W(t[p], "NOCASE")) { i = p; continue; }
                if (!call)
                {
                    // Bare USER and PLAN are reserved words in T-SQL, so they are bracketed as
                    // identifiers.
                    if (u == "USER" || u == "PLAN") { r.Add(new Tok(K.QId, "[" + x.s + "]")); continue; }
                    if (u == "TRUE") { r.Add(new Tok(K.Num, "1")); continue; }
                    if (u == "FALSE") { r.Add(new Tok(K.Num, "0")); continue; }
                    // Becomes UTC text in style 120, yyyy-mm-dd hh:mi:ss, which is 19 characters.
                    if (u == "CURRENT_TIMESTAMP") { r.Add(new Tok(K.Word, "CONVERT(NVARCHAR(19),GETUTCDATE(),120)")); continue; }
                    r.Add(x); continue;
                }
                int c = Close(t, p);
                // A call with no matching ')' is kept as the bare word, and the loop continues
                // token by token.
                if (c < 0) { r.Add(x); continue; }
                // Arguments are translated first and recursively, so nested calls and their LIMITs
                // are rewritten before the outer function is mapped.
                var args = SplitArgs(t, p + 1, c).Select(a => Expr(a)).ToList();
                var argTexts = args.Select(a => Txt(a)).ToList();
                string rep = null;
                switch (u)
                {
                    case "IFNULL": rep = "COALESCE(" + string.Join(", ", argTexts) + ")"; break;
                    // A missing start defaults to 1 and a missing length to 1000000000, which
                    // takes the rest of the string.
                    case "SUBSTR": rep = "SUBSTRING(" + argTexts[0] + ", " + (argTexts.Count > 1 ? argTexts[1] : "1") + ", " + (argTexts.Count > 2 ? argTexts[2] : "1000000000") + ")"; break;
                    case "LENGTH": rep = "LEN(" + argTexts[0] + ")"; break;
                    // T-SQL takes the search text first, so INSTR(s, x) becomes CHARINDEX(x, s).
                    // Other argument counts keep the original call.
                    case "INSTR": if (argTexts.Count == 2) rep = "CHARINDEX(" + argTexts[1] + ", " + argTexts[0] + ")"; break;
                    // T-SQL requires the length argument, so a one-argument ROUND gets 0.
                    case "ROUND": if (argTexts.Count == 1) rep = "ROUND(" + argTexts[0] + ", 0)"; break;
                    // Without a separator argument the separator is a comma.
                    case "GROUP_CONCAT": rep = "STRING_AGG(" + argTexts[0] + ", " + (argTexts.Count > 1 ? argTexts[1] : "N','") + ")"; break;
                    // Only the multi-argument scalar forms change: MAX(a, b) becomes (SELECT
                    // MAX(_v) FROM (VALUES (a), (b)) AS _m(_v)). The one-argument aggregate is
                    // kept.
                    case "MAX": case "MIN": if (argTexts.Count > 1) rep = "(SELECT " + u + "(_v) FROM (VALUES " + string.Join(", ", argTexts.Select(a => "(" + a + ")")) + ") AS _m(_v))"; break;
                    case "DATETIME": case "DATE":
                        // Only the 'now' forms are mapped. Any other argument leaves rep null, and
                        // the original call is kept.
                        if (argTexts.Count >= 1 && argTexts[0].Equals("N'now'", StringComparison.OrdinalIgnoreCase))
                        {
                            // A 'localtime' modifier anywhere after 'now' switches from UTC to
                            // server local time; other modifiers are ignored.
                            string now = argTexts.Skip(1).Any(a => a.Equals("N'localtime'", StringComparison.OrdinalIgnoreCase)) ? "GETDATE()" : "GETUTCDATE()";
                            // DATE uses style 23, yyyy-mm-dd, which is 10 characters; DATETIME
                            // uses style 120.
                            rep = u == "DATE" ? "CONVERT(NVARCHAR(10), " + now + ", 23)" : "CONVERT(NVARCHAR(19), " + now + ", 120)";
                        }
                        break;
                    case "CAST":
                        {
                            var a = args[0]; int asi = -1, d = 0;
                            // Finds the last AS at the argument's own depth, so an AS inside a
                            // nested call is not taken.
                            for (int k = 0; k < a.Count; k++) { if (S(a[k], "(")) d++; else if (S(a[k], ")")) d--; else if (d == 0 && W(a[k], "AS")) asi = k; }
                            // The target type is mapped without key sizing, so a text cast becomes
                            // NVARCHAR(MAX). A CAST without a top-level AS is kept as written.
                            if (asi >= 0) rep = "CAST(" + Txt(a.Take(asi)) + " AS " + MapType(Txt(a.Skip(asi + 1)), false) + ")";
                            break;
                        }
                }
                // For an unmapped call, the name, the original whitespace before '(', the
                // translated arguments and ')' are rebuilt, so inner rewrites still apply.
                if (rep == null) { r.Add(x); r.AddRange(t.Skip(i + 1).Take(p - i - 1)); r.Add(t[p]); r.AddRange(Join(args)); r.Add(t[c]); }
                else r.Add(new Tok(K.Word, rep));
                i = c;
            }
            // Limit runs on every nested expression as well as the outermost one, each time on the
            // list just built.
            return Limit(r);
        }
        static List<Tok> Join(List<List<Tok>> args)
        {
            var r = new List<Tok>();
            for (int i = 0; i < args.Count; i++) { if (i > 0) r.Add(new Tok(K.Sym, ",")); r.AddRange(args[i]); }
            return r;
        }

        /// <summary>"SELECT … LIMIT n" → "SELECT TOP (n) …", for each LIMIT at its own parenthesis depth.</summary>
        static List<Tok> Limit(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!W(t[i], "LIMIT")) continue;
                // The LIMIT count runs from the next token up to a depth-0 OFFSET, ';' or ',', or
                // up to the ')' that closes the enclosing group.
                int a = NextNonWs(t, i + 1), e = a, d = 0;
                while (e < t.Count)
                {
                    if (S(t[e], "(")) d++;
                    else if (S(t[e], ")")) { if (d == 0) break; d--; }
                    else if (d == 0 && (W(t[e], "OFFSET") || S(t[e], ";") || S(t[e], ","))) break;
                    e++;
                }
                // Both LIMIT n OFFSET m and LIMIT m, n are rejected instead of translated.
                if (e < t.Count && (W(t[e], "OFFSET") || S(t[e], ","))) throw new NotSupportedException("SQL Server çevirisi: LIMIT … OFFSET desteklenmiyor");
                string n = Txt(t.GetRange(a, e - a));
                int sel = -1; d = 0;
                // Walks back to the SELECT at the same depth and stops at an enclosing '(', so a
                // LIMIT inside a subquery binds to that subquery's SELECT.
                for (int j = i - 1; j >= 0; j--)
                {
                    if (S(t[j], ")")) d++;
                    else if (S(t[j], "(")) { if (d == 0) break; d--; }
                    else if (d == 0 && W(t[j], "SELECT")) { sel = j; break; }
                }
                if (sel < 0) throw new NotSupportedException("SQL Server çevirisi: LIMIT için SELECT bulunamadı");
                // The LIMIT tokens are removed before the insertion; sel stays valid because it
                // lies before i.
                t.RemoveRange(i, e - i);
                int ins = sel + 1, q = NextNonWs(t, ins);
                // TOP has to follow DISTINCT or ALL. Example: SELECT DISTINCT a FROM t LIMIT 5
                // becomes SELECT DISTINCT TOP (5) a FROM t.
                if (q < t.Count && (W(t[q], "DISTINCT") || W(t[q], "ALL"))) ins = q + 1;
                t.Insert(ins, new Tok(K.Word, " TOP (" + n + ")"));
                // Resuming right after the inserted TOP lets the scan find further LIMITs at other
                // depths.
                i = ins;
            }
            return t;
        }

        /// <summary>
        /// Column only treats its second token as a type when it is one of these words; otherwise
        /// that token starts the constraints.
        /// </summary>
        static readonly string[] TypeWords = { "INTEGER", "INT", "BIGINT", "SMALLINT", "TINYINT", "TEXT", "REAL", "FLOAT", "DOUBLE", "NUMERIC", "DECIMAL", "BLOB", "VARCHAR", "NVARCHAR", "CHAR", "CLOB", "BOOLEAN", "DATETIME", "DATE" };

        static string MapType(string type, bool key)
        {
            var u = type.Trim().ToUpperInvariant();
            // Any size in parentheses is dropped, so VARCHAR(20) maps like TEXT.
            int p = u.IndexOf('('); var b = (p < 0 ? u : u.Substring(0, p)).Trim();
            switch (b)
            {
                // Every integer-like type and BOOLEAN becomes BIGINT.
                case "INTEGER": case "INT": case "BIGINT": case "SMALLINT": case "TINYINT": case "BOOLEAN": return "BIGINT";
                case "REAL": case "FLOAT": case "DOUBLE": case "NUMERIC": case "DECIMAL": return "FLOAT";
                case "BLOB": return "VARBINARY(MAX)";
                // Text, character and date types and any unknown type become NVARCHAR(400) when
                // key is set, and NVARCHAR(MAX) otherwise.
                default: return key ? "NVARCHAR(400)" : "NVARCHAR(MAX)";
            }
        }

        /// <summary>"table.column" of every CREATE INDEX in a script, so Exec can size those text columns.</summary>
        public static HashSet<string> IndexedColumns(IEnumerable<string> stmts)
        {
            var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in stmts)
            {
                var t = NoWs(Lex(s));
                if (t.Count < 3 || !W(t[0], "CREATE")) continue;
                // UNIQUE is optional. A statement that is not CREATE [UNIQUE] INDEX is skipped.
                int i = W(t[1], "UNIQUE") ? 2 : 1;
                if (!W(t[i], "INDEX")) continue;
                // The first ON is taken as the one before the table name, and the column list's
                // '(' must sit at on + 2.
                int on = t.FindIndex(x => W(x, "ON")); if (on < 0 || on + 2 >= t.Count) continue;
                string tb = Bare(t[on + 1].s); int c = Close(t, on + 2); if (c < 0) continue;
                // Only the first token of each column entry counts, so "name DESC" records name.
                foreach (var a in SplitArgs(t, on + 3, c)) if (a.Count > 0) r.Add(tb + "." + Bare(a[0].s));
            }
            return r;
        }

        /// <summary>Translates one statement. keys gives a table's unique keys (for INSERT OR REPLACE / ON CONFLICT without a target); ctx the indexed columns of the script.</summary>
        public static Stmt Translate(string sql, Func<string, List<List<string>>> keys = null, HashSet<string> ctx = null)
        {
            var st = new Stmt();
            // Trailing semicolons are removed before lexing.
            var t = Lex(sql.Trim().TrimEnd(';'));
            int n = 0;
            // Placeholders are numbered by position, so "a=? AND b=?" becomes "a=@p0 AND b=@p1"
            // with Params 2. This runs before dispatch, so every rewriter sees the @p names.
            for (int i = 0; i < t.Count; i++) if (t[i].k == K.Param) t[i] = new Tok(K.Param, "@p" + n++);
            st.Params = n;
            var nw = NoWs(t);
            if (nw.Count == 0) { st.Text = "DECLARE @__noop INT"; return st; }
            string w0 = nw[0].k == K.Word ? nw[0].s.ToUpperInvariant() : "", w1 = nw.Count > 1 && nw[1].k == K.Word ? nw[1].s.ToUpperInvariant() : "";
            if (w0 == "PRAGMA") return Pragma(nw, st);
            if (w0 == "VACUUM")
            {
                // Anything after VACUUM, such as VACUUM INTO, throws.
                if (nw.Count > 1) throw new NotSupportedException("VACUUM INTO yalnızca dahili (SQLite) veritabanında çalışır");
                st.Text = "DECLARE @__noop INT"; return st;
            }
            if (w0 == "CREATE" && w1 == "TABLE") { st.Text = CreateTable(nw, ctx); return st; }
            if (w0 == "CREATE" && (w1 == "INDEX" || (w1 == "UNIQUE" && nw.Count > 2 && W(nw[2], "INDEX")))) { st.Text = CreateIndex(nw); return st; }
            if (w0 == "ALTER" && w1 == "TABLE") { st.Text = Alter(nw); return st; }
            // REPLACE INTO is routed to Insert, which treats it as INSERT OR REPLACE.
            if (w0 == "INSERT" || (w0 == "REPLACE" && w1 == "INTO")) { st.Text = Insert(t, keys, st); return st; }
            // SELECT, UPDATE, DELETE and other statements keep their original whitespace and only
            // get the expression rewrites, including LIMIT.
            st.Text = Txt(Expr(t));
            return st;
        }

        static Stmt Pragma(List<Tok> t, Stmt st)
        {
            string name = t.Count > 1 ? t[1].s.ToLowerInvariant() : "";
            if (name == "user_version")
            {
                st.Meta = true;
                // An assignment writes the value. Any other form reads it, giving 0 when __meta
                // has no user_version row.
                if (t.Count > 3 && S(t[2], "="))
                {
                    // The value must parse as an int, so only a number is ever placed into the
                    // generated literals.
                    string v = Txt(t.Skip(3)); int iv; if (!int.TryParse(v, out iv)) throw new ArgumentException("user_version: " + v);
                    // Updates the stored row, and inserts it only when no row was updated.
                    st.Text = "UPDATE __meta SET v=N'" + iv + "' WHERE k=N'user_version'; IF @@ROWCOUNT=0 INSERT INTO __meta(k,v) VALUES(N'user_version',N'" + iv + "')";
                }
                else st.Text = "SELECT COALESCE((SELECT TOP (1) CAST(v AS INT) FROM __meta WHERE k=N'user_version'),0) AS user_version";
                return st;
            }
            if (name == "table_info" && t.Count > 3)
            {
                // Returns the column list shaped like SQLite's table_info result, taken from
                // INFORMATION_SCHEMA in the dbo schema; pk is always 0. The name may be given
                // quoted or bracketed.
                st.Text = "SELECT ORDINAL_POSITION-1 AS cid, COLUMN_NAME AS name, DATA_TYPE AS type, CASE WHEN IS_NULLABLE='NO' THEN 1 ELSE 0 END AS notnull, COLUMN_DEFAULT AS dflt_value, 0 AS pk FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='dbo' AND TABLE_NAME=" + NStr(Bare(t[3].k == K.Str ? t[3].s.Trim('\'') : t[3].s)) + " ORDER BY ORDINAL_POSITION";
                return st;
            }
            st.Text = "DECLARE @__noop INT";
            return st;
        }

        static string CreateTable(List<Tok> t, HashSet<string> ctx)
        {
            // t is whitespace-free. t[2] is either the table name or IF, and IF NOT EXISTS spans
            // three tokens.
            int i = 2; bool ifNotExists = false;
            if (W(t[i], "IF")) { ifNotExists = true; i += 3; }
            string name = Bare(t[i].s); i++;
            if (!S(t[i], "(")) throw new NotSupportedException("SQL Server çevirisi: CREATE TABLE biçimi");
            int c = Close(t, i);
            var defs = SplitArgs(t, i + 1, c);
            // A first pass collects the columns named in table-level PRIMARY KEY and UNIQUE
            // clauses. Column can then size them as key text, even though those clauses come after
            // the column definitions.
            var keyCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in defs)
                if (d.Count > 1 && (W(d[0], "PRIMARY") || W(d[0], "UNIQUE")))
                {
                    int o = d.FindIndex(x => S(x, "(")); int e = Close(d, o);
                    if (o >= 0 && e > o) foreach (var a in SplitArgs(d, o + 1, e)) if (a.Count > 0) keyCols.Add(Bare(a[0].s));
                }
            var outDefs = new List<string>();
            foreach (var d in defs)
            {
                if (d.Count == 0) continue;
                if (W(d[0], "PRIMARY") || W(d[0], "UNIQUE"))
                {
                    int o = d.FindIndex(x => S(x, "(")), e = Close(d, o);
                    // A table-level key is rebuilt with bracketed column names, keeping only the
                    // first token of each entry.
                    outDefs.Add((W(d[0], "PRIMARY") ? "PRIMARY KEY" : "UNIQUE") + " (" + string.Join(", ", SplitArgs(d, o + 1, e).Select(a => Br(Bare(a[0].s)))) + ")");
                    continue;
                }
                // Spaced puts spaces back between the tokens before Expr, because the list came
                // without whitespace.
                if (W(d[0], "CHECK") || W(d[0], "CONSTRAINT")) { outDefs.Add(Txt(Expr(Spaced(d)))); continue; }
                // Table-level FOREIGN KEY clauses are dropped, as are column REFERENCES in Column.
                if (W(d[0], "FOREIGN")) continue;
                outDefs.Add(Column(name, d, keyCols, ctx));
            }
            string body = "CREATE TABLE " + Br(name) + " (" + string.Join(", ", outDefs) + ")";
            // IF NOT EXISTS becomes an OBJECT_ID guard on a user table in dbo.
            return ifNotExists ? "IF OBJECT_ID(" + NStr("dbo." + Br(name)) + ", N'U') IS NULL " + body : body;
        }

        static string Column(string table, List<Tok> d, HashSet<string> keyCols, HashSet<string> ctx)
        {
            string col = Bare(d[0].s);
            int i = 1; string type = "";
            // Example: "name TEXT NOT NULL" has type TEXT and rest NOT NULL. "flag NOT NULL" has
            // no type and is mapped by the default branch of MapType.
            if (i < d.Count && d[i].k == K.Word && TypeWords.Contains(d[i].s.ToUpperInvariant()))
            {
                type = d[i].s; i++;
                // A size or precision in parentheses stays attached to the type word.
                if (i < d.Count && S(d[i], "(")) { int e = Close(d, i); type += Txt(d.GetRange(i, e - i + 1)); i = e + 1; }
            }
            var rest = d.Skip(i).ToList();
            bool pk = false, uniq = false; var keep = new List<Tok>();
            for (int k = 0; k < rest.Count; k++)
            {
                var x = rest[k];
                // PRIMARY is both noted and kept, so the column's PRIMARY KEY text passes through.
                if (W(x, "PRIMARY")) { pk = true; }
                if (W(x, "UNIQUE")) uniq = true;
                // AUTOINCREMENT is dropped; an integer id primary key gets IDENTITY instead.
                if (W(x, "AUTOINCREMENT")) continue;
                // Skips REFERENCES, the referenced table, an optional column list and any trailing
                // ON DELETE or ON UPDATE actions.
                if (W(x, "REFERENCES")) { int o = k + 2 < rest.Count && S(rest[k + 2], "(") ? Close(rest, k + 2) : k + 1; k = o; while (k + 1 < rest.Count && (W(rest[k + 1], "ON") || W(rest[k + 1], "DELETE") || W(rest[k + 1], "UPDATE") || W(rest[k + 1], "CASCADE") || W(rest[k + 1], "SET") || W(rest[k + 1], "NULL") || W(rest[k + 1], "RESTRICT") || W(rest[k + 1], "NO") || W(rest[k + 1], "ACTION"))) k++; continue; }
                keep.Add(x);
            }
            // A column is sized as a key when it is a primary key or unique, appears in a
            // table-level key, is listed in KeyText, or is indexed according to ctx.
            bool key = pk || uniq || keyCols.Contains(col) || KeyText.Contains(table + "." + col) || (ctx != null && ctx.Contains(table + "." + col));
            string mappedType = MapType(type, key);
            // Example: "id INTEGER PRIMARY KEY AUTOINCREMENT" becomes "[id] BIGINT IDENTITY(1,1)
            // PRIMARY KEY". A primary key with any other name stays plain BIGINT.
            if (mappedType == "BIGINT" && pk && col.Equals("id", StringComparison.OrdinalIgnoreCase)) mappedType = "BIGINT IDENTITY(1,1)";
            // Remaining constraints such as NOT NULL or DEFAULT go through Expr, so literals and
            // CURRENT_TIMESTAMP defaults are rewritten too.
            var r = Txt(Expr(Spaced(keep)));
            return Br(col) + " " + mappedType + (r.Length > 0 ? " " + r : "");
        }

        static string CreateIndex(List<Tok> t)
        {
            // t is whitespace-free; after UNIQUE, the index name moves one position to the right.
            bool uniq = W(t[1], "UNIQUE"); int i = uniq ? 3 : 2; bool ifNotExists = false;
            if (W(t[i], "IF")) { ifNotExists = true; i += 3; }
            string ix = Bare(t[i].s); i++;
            if (!W(t[i], "ON")) throw new NotSupportedException("SQL Server çevirisi: CREATE INDEX biçimi");
            string tb = Bare(t[i + 1].s); int o = i + 2, c = Close(t, o);
            // DESC is kept per column; any other modifier after the column name is dropped.
            var cols = SplitArgs(t, o + 1, c).Select(a => Br(Bare(a[0].s)) + (a.Any(x => W(x, "DESC")) ? " DESC" : "")).ToList();
            // A WHERE after the column list is kept, which gives a filtered index.
            string where = c + 1 < t.Count && W(t[c + 1], "WHERE") ? " " + Txt(Expr(Spaced(t.Skip(c + 1)))) : "";
            string body = "CREATE " + (uniq ? "UNIQUE " : "") + "INDEX " + Br(ix) + " ON " + Br(tb) + " (" + string.Join(", ", cols) + ")" + where;
            // IF NOT EXISTS becomes a sys.indexes lookup for this index name on this table.
            return ifNotExists ? "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=" + NStr(ix) + " AND object_id=OBJECT_ID(" + NStr("dbo." + Br(tb)) + ")) " + body : body;
        }
        /// <summary>
        /// Appends a space token after every token; Txt later trims the final one.
        /// </summary>
        static List<Tok> Spaced(IEnumerable<Tok> t) { return t.SelectMany(x => new[] { x, new Tok(K.Ws, " ") }).ToList(); }

        static string Alter(List<Tok> t)
        {
            // t is whitespace-free, so t[2] is the table and t[3] is the action word.
            string tb = Bare(t[2].s);
            if (t.Count > 4 && W(t[3], "ADD"))
            {
                int i = W(t[4], "COLUMN") ? 5 : 4;
                // The added column gets no table-level key or ctx information, so only its own
                // constraints and KeyText decide its sizing.
                return "ALTER TABLE " + Br(tb) + " ADD " + Column(tb, t.Skip(i).ToList(), new HashSet<string>(), null);
            }
            // RENAME COLUMN a TO b maps to sp_rename with the table-qualified old name; t[7] is
            // the new name after TO.
            if (t.Count > 7 && W(t[3], "RENAME") && W(t[4], "COLUMN"))
                return "EXEC sp_rename " + NStr(tb + "." + Bare(t[5].s)) + ", " + NStr(Bare(t[7].s)) + ", 'COLUMN'";
            if (t.Count > 5 && W(t[3], "RENAME") && W(t[4], "TO")) return "EXEC sp_rename " + NStr(tb) + ", " + NStr(Bare(t[5].s));
            if (t.Count > 5 && W(t[3], "DROP")) return "ALTER TABLE " + Br(tb) + " DROP COLUMN " + Br(Bare(t[W(t[4], "COLUMN") ? 5 : 4].s));
            throw new NotSupportedException("SQL Server çevirisi: ALTER TABLE biçimi");
        }

        /// <summary>INSERT [OR IGNORE|OR REPLACE] INTO t(cols) VALUES(...)|SELECT … [ON CONFLICT …]; explicit ids go through IDENTITY_INSERT.</summary>
        static string Insert(List<Tok> t, Func<string, List<List<string>>> keys, Stmt st)
        {
            var x = NoWs(t);
            int i = 1; string mode = W(x[0], "REPLACE") ? "REPLACE" : "";
            // OR is followed by the conflict mode, such as IGNORE or REPLACE; REPLACE INTO starts
            // in REPLACE mode.
            if (W(x[i], "OR")) { mode = x[i + 1].s.ToUpperInvariant(); i += 2; }
            if (!W(x[i], "INTO")) throw new NotSupportedException("SQL Server çevirisi: INSERT biçimi");
            string tb = Bare(x[i + 1].s); i += 2;
            var cols = new List<string>();
            // Column names are unbracketed so they can be compared with key names and with id.
            if (i < x.Count && S(x[i], "(")) { int c = Close(x, i); cols = SplitArgs(x, i + 1, c).Select(a => Bare(Txt(a))).ToList(); i = c + 1; }
            // the tail: VALUES(...) or SELECT …, then an optional ON CONFLICT clause
            int onConflict = -1, dd = 0;
            // ON CONFLICT is only recognised at depth 0, so words inside parentheses are never
            // mistaken for it.
            for (int k = i; k < x.Count; k++) { if (S(x[k], "(")) dd++; else if (S(x[k], ")")) dd--; else if (dd == 0 && W(x[k], "ON") && k + 1 < x.Count && W(x[k + 1], "CONFLICT")) { onConflict = k; break; } }
            var src = x.GetRange(i, (onConflict < 0 ? x.Count : onConflict) - i);
            List<string> vals = null;
            // Per-value translation only applies to a single VALUES row that ends the source.
            // Multi-row VALUES or SELECT leave vals null, which turns off the key-based matching
            // below.
            if (src.Count > 0 && W(src[0], "VALUES") && S(src[1], "("))
            {
                int c = Close(src, 1);
                if (c == src.Count - 1) vals = SplitArgs(src, 2, c).Select(a => Txt(Expr(Spaced(a)))).ToList();
            }
            string srcTxt = vals != null ? "VALUES(" + string.Join(", ", vals) + ")" : Txt(Expr(Spaced(src)));
            string colTxt = cols.Count > 0 ? "(" + string.Join(", ", cols.Select(Br)) + ")" : "";
            string ins = "INSERT INTO " + Br(tb) + colTxt + " " + srcTxt;
            // An explicit id column means the insert supplies its own key value.
            int idIndex = cols.FindIndex(c => c.Equals("id", StringComparison.OrdinalIgnoreCase));
            if (idIndex >= 0)
            {
                // IdExpr is set only when that value comes from a single VALUES row, e.g. @p0 for
                // INSERT INTO t(id, name) VALUES(?, ?).
                if (vals != null && idIndex < vals.Count) st.IdExpr = vals[idIndex];
                string q = Br(tb);
                // IDENTITY_INSERT is switched on only when the table has an identity column. It is
                // switched off again both after success and in the CATCH, which then rethrows the
                // error.
                ins = "DECLARE @__ii INT = COALESCE(OBJECTPROPERTY(OBJECT_ID(" + NStr("dbo." + q) + "), 'TableHasIdentity'), 0); IF @__ii=1 SET IDENTITY_INSERT " + q + " ON; "
                    + "BEGIN TRY " + ins + "; END TRY BEGIN CATCH IF @__ii=1 SET IDENTITY_INSERT " + q + " OFF; THROW; END CATCH; IF @__ii=1 SET IDENTITY_INSERT " + q + " OFF";
            }
            // match compares each key column with the value inserted for it: key code with cols
            // (code, name) and vals (@p0, @p1) gives [code]=@p0. It needs vals, and every key
            // column must be among the inserted columns.
            Func<List<string>, string> match = ks => string.Join(" AND ", ks.Select(k => Br(k) + "=" + vals[cols.FindIndex(c => c.Equals(k, StringComparison.OrdinalIgnoreCase))]));
            // Picks the first unique key whose columns are all being inserted. It is null without
            // a keys lookup or without a single VALUES row.
            Func<List<string>> keyOf = () =>
            {
                if (keys == null || vals == null) return null;
                return keys(tb).FirstOrDefault(ks => ks.All(k => cols.Contains(k, StringComparer.OrdinalIgnoreCase)));
            };
            // Duplicate-key errors 2601 and 2627 are swallowed; any other error is rethrown.
            string ignore = "BEGIN TRY " + ins + "; END TRY BEGIN CATCH IF ERROR_NUMBER() NOT IN (2601, 2627) THROW; END CATCH";
            if (onConflict >= 0)
            {
                int k = onConflict + 2; List<string> target = null;
                // An explicit target such as ON CONFLICT(code) takes precedence; otherwise keyOf
                // supplies one.
                if (k < x.Count && S(x[k], "(")) { int c = Close(x, k); target = SplitArgs(x, k + 1, c).Select(a => Bare(a[0].s)).ToList(); k = c + 1; }
                if (target == null) target = keyOf();
                if (!W(x[k], "DO")) throw new NotSupportedException("SQL Server çevirisi: ON CONFLICT biçimi");
                // DO NOTHING with a known target and values becomes an existence check before the
                // insert; otherwise duplicate-key errors are simply ignored.
                if (W(x[k + 1], "NOTHING"))
                    return target != null && vals != null ? "IF NOT EXISTS (SELECT 1 FROM " + Br(tb) + " WHERE " + match(target) + ") BEGIN " + ins + "; END" : ignore;
                if (vals == null || target == null) throw new NotSupportedException("SQL Server çevirisi: ON CONFLICT DO UPDATE için VALUES ve anahtar gerekli");
                // DO UPDATE SET a=excluded.a, … [WHERE …]: excluded.c becomes the inserted value of c
                var set = x.Skip(k + 3).ToList();
                // Each excluded.c becomes the parenthesized value inserted for c, or NULL when c
                // is not among the inserted columns. For example, SET name=excluded.name with vals
                // (@p0, @p1) gives name=(@p1).
                var updateTokens = new List<Tok>();
                for (int j = 0; j < set.Count; j++)
                {
                    if (W(set[j], "excluded") && j + 2 < set.Count && S(set[j + 1], "."))
                    {
                        int ci = cols.FindIndex(c => c.Equals(Bare(set[j + 2].s), StringComparison.OrdinalIgnoreCase));
                        updateTokens.Add(new Tok(K.Word, ci >= 0 ? "(" + vals[ci] + ")" : "NULL")); j += 2; continue;
                    }
                    updateTokens.Add(set[j]);
                }
                int whereIndex = -1; dd = 0;
                // A depth-0 WHERE in DO UPDATE is split off and ANDed with the key match, so the
                // update only runs when it holds.
                for (int j = 0; j < updateTokens.Count; j++) { if (S(updateTokens[j], "(")) dd++; else if (S(updateTokens[j], ")")) dd--; else if (dd == 0 && W(updateTokens[j], "WHERE")) { whereIndex = j; break; } }
                string sets = Txt(Expr(Spaced(whereIndex < 0 ? updateTokens : updateTokens.Take(whereIndex)))), cond = whereIndex < 0 ? "" : " AND (" + Txt(Expr(Spaced(updateTokens.Skip(whereIndex + 1)))) + ")";
                // If a matching row exists, it is updated, with the existence check taking UPDLOCK
                // and HOLDLOCK; otherwise the insert runs. When a row exists but the WHERE fails,
                // nothing is written.
                return "IF EXISTS (SELECT 1 FROM " + Br(tb) + " WITH (UPDLOCK, HOLDLOCK) WHERE " + match(target) + ") UPDATE " + Br(tb) + " SET " + sets + " WHERE " + match(target) + cond + " ELSE BEGIN " + ins + "; END";
            }
            if (mode == "IGNORE") return ignore;
            if (mode == "REPLACE")
            {
                // REPLACE deletes any row that clashes on any unique key covered by the inserted
                // columns, then inserts. With no such key, it is a plain insert.
                var all = keys == null || vals == null ? new List<List<string>>() : keys(tb).Where(ks => ks.All(kc => cols.Contains(kc, StringComparer.OrdinalIgnoreCase))).ToList();
                if (all.Count == 0) return ins;
                return "DELETE FROM " + Br(tb) + " WHERE " + string.Join(" OR ", all.Select(ks => "(" + match(ks) + ")")) + "; " + ins;
            }
            return ins;
        }
    }
}
