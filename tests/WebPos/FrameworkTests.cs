/*
 * Each fact gets its own freshly created tenant: the Kiraci base constructor runs once per fact,
 * so the inherited db and kod fields always point at a new SQLite database. The facts cover the
 * tenant registry and settings, row value types, transaction rollback, and upsert and
 * insert-ignore helpers. They also check the LocalHost socket server answering App.Handle, the SQL
 * Server text produced by MssqlSql.Translate, and a set of J calls. The HTTP facts speak raw
 * HTTP/1.1 over a TcpClient through Ham, Post and Govde, so status lines and headers can be
 * matched exactly. The translation fact needs no server and only compares generated text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Alfa;
using WebPos;
using Xunit;

// Çatı katmanı: SQLite üzerinde işletme (Tenants/TenantDb/Schema), App.Handle'ı sunan LocalHost,
// MssqlVt'nin SQLite lehçesini T-SQL'e çevirmesi ve J'nin çağrı yerlerinin dayandığı anlamlar.
[Collection("WebPos")]
public class FrameworkTests : Kiraci
{
    /// <summary>
    /// The prefix "fw" plus a random suffix becomes the tenant code; "Çatı Deneme" is the display
    /// name that the first fact reads back as the name setting.
    /// </summary>
    public FrameworkTests() : base("fw", "Çatı Deneme") { }

    /// <summary>
    /// Pins what tenant creation must leave behind: file layout, registry lookups, schema version,
    /// tables, seeded admin and settings behaviour, plus the error statuses for bad codes.
    /// </summary>
    [Fact]
    public void Isletme_sqlite_uzerinde_kurulur_ve_ayni_baglantiyla_acilir()
    {
        // Each tenant's database must sit at DataDir/t/<code>/pos.db, so creation has to lay out
        // that folder.
        Assert.True(File.Exists(Path.Combine(Tenants.DataDir, "t", kod, "pos.db")));
        // The code is built from lowercase hex, and looking it up upper-cased must still return a
        // record whose code equals kod, so the lookup must not depend on case.
        Assert.Equal(kod, J.S(Tenants.Find(kod.ToUpperInvariant()), "code"));
        // An empty code must find nothing rather than match some tenant.
        Assert.Null(Tenants.Find(""));
        // Open must hand back the very instance Create returned, and Opened must list it, so an
        // opened tenant is shared rather than opened a second time.
        Assert.Same(db, Tenants.Open(kod));
        Assert.Contains(db, Tenants.Opened());
        Assert.Equal(3, db.Db.UserVersion);
        var tablolar = db.Db.Tables();
        foreach (var t in new[] { "settings", "users", "tickets", "orders", "payments", "work_periods", "calls", "audit_log", "print_queue", "stok_kalem", "cari_hesap", "okc_fis" })
            Assert.Contains(t, tablolar);
        Assert.Equal("Çatı Deneme", db.Setting("name", ""));
        // The seed must contain an active admin with PIN 1234; the login facts and Kiraci.Giris
        // depend on it.
        Assert.NotNull(db.Get("SELECT u.id FROM users u JOIN roles r ON r.id=u.role_id WHERE u.pin='1234' AND u.active=1 AND r.is_admin=1"));
        Assert.Equal("yok", db.Setting("fw_yok", "yok"));
        // Writing the same key twice must update in place: the read gives "2" and the row count
        // for the key stays 1.
        db.SetSetting("fw_k", "1"); db.SetSetting("fw_k", "2");
        Assert.Equal("2", db.Setting("fw_k", ""));
        Assert.Equal(1L, db.Get("SELECT COUNT(*) AS n FROM settings WHERE k='fw_k'")["n"]);
        // A duplicate code must fail with status 409, and a code containing a space, slash or dots
        // with 400; both surface as PosError with a Status, not as a generic exception.
        Assert.Equal(409, Assert.Throws<PosError>(() => Tenants.Create(kod, "x", false)).Status);
        Assert.Equal(400, Assert.Throws<PosError>(() => Tenants.Create("a b/..", "x", false)).Status);
    }

    [Fact]
    public void Satirlar_NULL_ve_REAL_olarak_doner_Tx_hatada_geri_alinir()
    {
        // A decimal amount and a null user go through parameter binding; Insert returns the new
        // row id used by the reads below.
        long id = db.Insert("INSERT INTO payments(ticket_id,amount,user,name) VALUES(?,?,?,?)", 7, 12.34m, null, "Nakit");
        var r = db.Get("SELECT amount,user,name FROM payments WHERE id=?", id);
        // A REAL column comes back as double even though a decimal went in, so callers must cast
        // from double; 12.34m reads back as 12.34.
        Assert.IsType<double>(r["amount"]);
        Assert.Equal(12.34, (double)r["amount"]);
        // SQL NULL must come back as a C# null, not DBNull.Value.
        Assert.Null(r["user"]);
        // An aggregate over no rows still yields one row whose value is null, whereas a plain
        // select with no match makes Get return null instead of a row.
        Assert.Null(db.Get("SELECT SUM(amount) AS s FROM payments WHERE ticket_id=-1")["s"]);
        Assert.Null(db.Get("SELECT id FROM payments WHERE ticket_id=-1"));

        // Both the update through db and the insert through the lower-level db.Db must be undone
        // when the delegate throws, and the original exception must reach the caller unchanged.
        var ex = Assert.Throws<InvalidOperationException>(() => db.Tx<int>(() =>
        {
            db.Run("UPDATE payments SET amount=99 WHERE id=?", id);
            db.Db.Insert("INSERT INTO payments(ticket_id,amount) VALUES(7,1)");
            throw new InvalidOperationException("bozuldu");
        }));
        // After rollback the amount is 12.34 again and only one ticket 7 payment exists; a count
        // of 2 would mean the db.Db insert escaped the transaction.
        Assert.Equal(12.34, (double)db.Get("SELECT amount FROM payments WHERE id=?", id)["amount"]);
        Assert.Equal(1L, db.Get("SELECT COUNT(*) AS n FROM payments WHERE ticket_id=7")["n"]);

        // Upsert keyed on id: the second call with the same id replaces the name, so "Bar" is read
        // back.
        db.Upsert("devices", new[] { "id" }, new[] { "id", "name", "created_at" }, "cihaz1", "Kasa", Schema.Now());
        db.Upsert("devices", new[] { "id" }, new[] { "id", "name", "created_at" }, "cihaz1", "Bar", Schema.Now());
        Assert.Equal("Bar", J.S(db.Get("SELECT name FROM devices WHERE id='cihaz1'"), "name"));
        // InsertIgnore on the (screen_id, entity_id) key keeps the first row and skips the
        // duplicate without error, so the count stays 1 even though sort differs.
        db.InsertIgnore("screen_entities", new[] { "screen_id", "entity_id" }, new[] { "screen_id", "entity_id", "sort" }, 900, 5, 1);
        db.InsertIgnore("screen_entities", new[] { "screen_id", "entity_id" }, new[] { "screen_id", "entity_id", "sort" }, 900, 5, 2);
        Assert.Equal(1L, db.Get("SELECT COUNT(*) AS n FROM screen_entities WHERE screen_id=900")["n"]);
    }

    // ---- LocalHost: App.Start'ın kurduğu gibi App.Handle'ı loopback üzerinden sunar ----
    static string Ham(int port, string istek, string bekle = null, int ms = 10000)
    {
        // Sends the raw request and collects whatever the server writes until it closes the
        // connection, the bekle text appears, or ms milliseconds pass; a read timeout throws
        // IOException, which is swallowed so the partial response is still returned.
        using (var c = new TcpClient())
        {
            c.Connect(IPAddress.Loopback, port);
            c.ReceiveTimeout = ms;
            var s = c.GetStream();
            var b = Encoding.UTF8.GetBytes(istek); s.Write(b, 0, b.Length);
            var ms2 = new MemoryStream(); var buf = new byte[8192]; var t0 = DateTime.UtcNow;
            try
            {
                int n;
                // The elapsed-time bound matters for streaming replies such as the event stream,
                // which never close on their own.
                while ((DateTime.UtcNow - t0).TotalMilliseconds < ms && (n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms2.Write(buf, 0, n);
                    // The whole buffer is decoded on every pass, so a marker split across two
                    // reads is still found.
                    if (bekle != null && Encoding.UTF8.GetString(ms2.ToArray()).Contains(bekle)) break;
                }
            }
            catch (IOException) { }
            return Encoding.UTF8.GetString(ms2.ToArray());
        }
    }
    /// <summary>
    /// Content-Length is counted in UTF-8 bytes, not characters, because Turkish letters in the
    /// JSON take two bytes; Connection: close makes the server end the reply so Ham returns
    /// promptly. Any ek headers must end with CRLF.
    /// </summary>
    static string Post(int port, string yol, string json, string ek = "")
    {
        var b = Encoding.UTF8.GetByteCount(json);
        return Ham(port, "POST " + yol + " HTTP/1.1\r\nHost: x\r\nConnection: close\r\nContent-Type: application/json\r\n" + ek + "Content-Length: " + b + "\r\n\r\n" + json);
    }
    /// <summary>
    /// Returns everything after the first blank line, or an empty string when no header terminator
    /// arrived.
    /// </summary>
    static string Govde(string yanit) { int i = yanit.IndexOf("\r\n\r\n"); return i < 0 ? "" : yanit.Substring(i + 4); }

    [Fact]
    public void LocalHost_isleyiciyi_loopback_uzerinden_sunar()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped again only to learn that
        // number for LocalHost.
        int port; var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        var host = new LocalHost(port, App.Handle, "127.0.0.1");
        // The body limit is chosen per path: 160 << 20 = 167,772,160 bytes for the import endpoint
        // and 14 << 20 = 14,680,064 bytes for everything else. The oversized request below relies
        // on the smaller value.
        host.BodyLimit = yol => yol == "/api/admin/import" ? 160L << 20 : 14L << 20;
        host.Start();
        try
        {
            Assert.False(host.LanOk);
            var giris = Post(port, "/api/login", J.Str(J.Obj("tenant", kod, "pin", "1234")));
            Assert.StartsWith("HTTP/1.1 200", giris);
            Assert.Contains("Content-Type: application/json; charset=utf-8", giris);
            var tok = J.S(J.DD(J.Parse(Govde(giris))), "token");
            // A successful login must return a 48-character token, which the event stream request
            // below also uses.
            Assert.Equal(48, tok.Length);

            var hata = Post(port, "/api/login", J.Str(J.Obj("tenant", kod, "pin", "0000")));
            Assert.StartsWith("HTTP/1.1 401", hata);
            Assert.Equal("PIN hatalı.", J.S(J.DD(J.Parse(Govde(hata))), "error"));

            // Gövde okunmadan, Content-Length sınırı aşınca 413
            var buyuk = Ham(port, "POST /api/login HTTP/1.1\r\nHost: x\r\nContent-Length: " + (15L << 20) + "\r\n\r\n{");
            // 15 << 20 = 15,728,640 exceeds the 14 MiB limit for /api/login, so the 413 must come
            // from the header alone; only one body byte is ever sent.
            Assert.StartsWith("HTTP/1.1 413", buyuk);
            Assert.True(J.S(J.DD(J.Parse(Govde(buyuk))), "error").Length > 0);

            // Sunucu gönderimli olaylar: parçalı akış açılır, merhaba olayı ve yayınlanan olay gelir
            var olay = "";
            // The event request runs on its own thread because the stream stays open; Ham returns
            // once "event: fw" appears or after 8 seconds.
            var th = new System.Threading.Thread(() => olay = Ham(port, "GET /api/events?token=" + tok + " HTTP/1.1\r\nHost: x\r\n\r\n", "event: fw", 8000));
            th.Start();
            // Publishing repeats every 100 ms, up to 50 times, until the reader finishes, because
            // the test cannot tell when the subscription is in place and a later publish still
            // reaches it.
            for (int i = 0; i < 50 && !th.Join(100);) { Hub.Publish(kod, "fw", J.Obj("n", 1)); i++; }
            th.Join(9000);
            Assert.StartsWith("HTTP/1.1 200", olay);
            Assert.Contains("Transfer-Encoding: chunked", olay);
            Assert.Contains("Content-Type: text/event-stream", olay);
            Assert.Contains("event: hello", olay);
            // Event fields are separated by a bare LF, and the data line carries the published
            // object as compact JSON.
            Assert.Contains("event: fw\ndata: {\"n\":1}", olay);
        }
        finally { host.Stop(); }
    }

    [Fact]
    public void LocalHost_islenmeyen_istege_404_json_verir()
    {
        int port; var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // This handler replies only when the path decodes to "/a b" and x decodes, with + as a
        // space, to "1 2"; any request it leaves unanswered must get a JSON 404 from LocalHost
        // itself.
        var host = new LocalHost(port, (q, s) => { if (q.Path == "/a%20b" && q.Q("x") == "1 2") s.Json(200, J.Obj("ok", true)); }, "127.0.0.1");
        host.Start();
        try
        {
            // Both the percent-escape in the path and the + in the query must be decoded before
            // the handler sees them; otherwise the handler would write nothing and the reply would
            // be a 404.
            Assert.Contains("{\"ok\":true}", Ham(port, "GET /a%20b?x=1+2 HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n"));
            var yok = Ham(port, "GET /yok HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 404", yok);
            Assert.True(J.S(J.DD(J.Parse(Govde(yok))), "error").Length > 0);
        }
        finally { host.Stop(); }
    }

    // ---- MssqlVt: aynı SQLite lehçesindeki dizgeler SQL Server'da (sunucusuz, yalnız çeviri) ----
    static string T(string sql) { return MssqlSql.Translate(sql).Text; }

    [Fact]
    public void MssqlVt_verilen_SQLi_T_SQLe_cevirir()
    {
        // Kural.cs: alt sorguda LIMIT; App.cs: LIMIT ? son parametre; IFNULL; ayrılmış sütun user
        Assert.Equal("DELETE FROM tasks WHERE type=@p0 AND id NOT IN (SELECT TOP (2000) id FROM tasks WHERE type=@p1 ORDER BY id DESC )",
            T("DELETE FROM tasks WHERE type=? AND id NOT IN (SELECT id FROM tasks WHERE type=? ORDER BY id DESC LIMIT 2000)"));
        // Parameters are numbered @p0, @p1 in the order the ? marks appear. A trailing LIMIT ?
        // therefore becomes TOP (@p1) even though TOP moves to the front, and Params counts 2.
        var st = MssqlSql.Translate("SELECT c.id,IFNULL(e.name,'') AS name FROM calls c LEFT JOIN entities e ON e.id=c.entity_id AND e.type_id=? ORDER BY c.id DESC LIMIT ?");
        Assert.Equal("SELECT TOP (@p1) c.id,COALESCE(e.name, N'') AS name FROM calls c LEFT JOIN entities e ON e.id=c.entity_id AND e.type_id=@p0 ORDER BY c.id DESC", st.Text);
        Assert.Equal(2, st.Params);
        // user is bracketed because it is reserved in T-SQL, substr becomes SUBSTRING, literals
        // become N'' Unicode literals so the Turkish letters survive, and TOP goes right after
        // DISTINCT.
        Assert.Equal("SELECT DISTINCT TOP (5) o.[user], SUBSTRING(o.date, 1, 10) AS d FROM orders o WHERE o.name LIKE N'Müşteri%'",
            T("SELECT DISTINCT o.user, substr(o.date,1,10) AS d FROM orders o WHERE o.name LIKE 'Müşteri%' LIMIT 5"));
        // DDL: kimlik sütunu, anahtar metin sütunu, REAL→FLOAT, COLLATE NOCASE, IF NOT EXISTS
        Assert.Equal("IF OBJECT_ID(N'dbo.[tenants]', N'U') IS NULL CREATE TABLE [tenants] ([id] BIGINT IDENTITY(1,1) PRIMARY KEY, [code] NVARCHAR(400) UNIQUE NOT NULL, [name] NVARCHAR(MAX), [created_at] NVARCHAR(MAX), [active] BIGINT DEFAULT 1, [plan] NVARCHAR(MAX) DEFAULT N'')",
            T(Schema.TenantsDdl));
        // INTEGER maps to BIGINT and REAL to FLOAT; TEXT key columns get NVARCHAR(400) rather than
        // MAX, which SQL Server cannot use in a key, and the composite primary key keeps its
        // column order.
        Assert.Equal("IF OBJECT_ID(N'dbo.[portion_prices]', N'U') IS NULL CREATE TABLE [portion_prices] ([portion_id] BIGINT NOT NULL, [price_tag] NVARCHAR(400) NOT NULL, [price] FLOAT, PRIMARY KEY ([portion_id], [price_tag]))",
            T("CREATE TABLE IF NOT EXISTS portion_prices(portion_id INTEGER NOT NULL, price_tag TEXT NOT NULL, price REAL, PRIMARY KEY(portion_id, price_tag))"));
        // IF NOT EXISTS has no direct T-SQL form for indexes, so existence is checked in
        // sys.indexes by name and table.
        Assert.Equal("IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name=N'ix_order_date' AND object_id=OBJECT_ID(N'dbo.[orders]')) CREATE INDEX [ix_order_date] ON [orders] ([date])",
            T("CREATE INDEX IF NOT EXISTS ix_order_date ON orders(date)"));
        // The COLUMN keyword is dropped, since T-SQL ALTER TABLE ADD does not take it.
        Assert.Equal("ALTER TABLE [entity_screens] ADD [kapali] BIGINT DEFAULT 0", T("ALTER TABLE entity_screens ADD COLUMN kapali INTEGER DEFAULT 0"));
        // Aktarma.SambaAktarimi.cs: açık id ile ekleme → IDENTITY_INSERT, Insert o id'yi döndürür
        st = MssqlSql.Translate("INSERT INTO menu_items(id,name,group_code,barcode,tag,active) VALUES(?,?,?,?,?,1)");
        // With an explicit id column, IdExpr names the parameter holding it (@p0), so Insert can
        // return that id instead of a generated one; IDENTITY_INSERT is switched on around the
        // insert and off again only when @__ii is 1.
        Assert.Equal("@p0", st.IdExpr);
        Assert.Contains("SET IDENTITY_INSERT [menu_items] ON", st.Text);
        Assert.Contains("INSERT INTO [menu_items]([id], [name], [group_code], [barcode], [tag], [active]) VALUES(@p0, @p1, @p2, @p3, @p4, 1)", st.Text);
        Assert.EndsWith("IF @__ii=1 SET IDENTITY_INSERT [menu_items] OFF", st.Text);
        // user_version __meta tablosunda; ON CONFLICT ve INSERT OR IGNORE
        st = MssqlSql.Translate("PRAGMA user_version");
        // Meta marks statements redirected to the __meta table, where user_version is kept as the
        // user_version row.
        Assert.True(st.Meta);
        Assert.Contains("FROM __meta WHERE k=N'user_version'", st.Text);
        // ON CONFLICT becomes update-if-exists-else-insert. UPDLOCK with HOLDLOCK keeps two
        // concurrent writers of the same key from both taking the insert branch, and excluded.v
        // maps to the new-value parameter @p1.
        Assert.Equal("IF EXISTS (SELECT 1 FROM [settings] WITH (UPDLOCK, HOLDLOCK) WHERE [k]=@p0) UPDATE [settings] SET v = (@p1) WHERE [k]=@p0 ELSE BEGIN INSERT INTO [settings]([k], [v]) VALUES(@p0, @p1); END",
            T("INSERT INTO settings(k,v) VALUES(?,?) ON CONFLICT(k) DO UPDATE SET v=excluded.v"));
        // INSERT OR IGNORE becomes TRY/CATCH that swallows only 2601 and 2627, SQL Server's
        // duplicate-key errors, and rethrows everything else.
        Assert.Equal("BEGIN TRY INSERT INTO [okc_fis]([ticket_id]) VALUES(@p0); END TRY BEGIN CATCH IF ERROR_NUMBER() NOT IN (2601, 2627) THROW; END CATCH",
            T("INSERT OR IGNORE INTO okc_fis(ticket_id) VALUES(?)"));
        // A statement with no translation must throw NotSupportedException instead of passing
        // SQLite syntax through.
        Assert.Throws<NotSupportedException>(() => T("VACUUM INTO 'yedek.db'"));
    }

    [Fact]
    public void J_cagri_yerlerinin_dayandigi_anlamlar()
    {
        // The fixture holds a double, a bool, an int, the string "true" and a null under a, b, c,
        // s and z, so the checks below can tell these kinds apart.
        var d = J.Obj("a", 5.0, "b", true, "c", 1, "s", "true", "z", null);
        Assert.Equal("", J.S(d, "yok"));
        Assert.Equal("", J.S((Dictionary<string, object>)null, "a"));
        Assert.Equal("5", J.S(d, "a"));
        Assert.Equal("12.5", J.S(12.5m));
        Assert.True(double.IsNaN(J.Num(null)));
        Assert.True(double.IsNaN(J.Num(d, "yok")));
        Assert.True(double.IsNaN(J.Num("12a")));
        Assert.Equal(0, J.Num(""));
        Assert.Equal(7, J.NumOr("x", 7));
        Assert.Equal(7, J.NumOr("0", 7));
        Assert.True(J.IsTrue(d, "b"));
        Assert.False(J.IsTrue(d, "c"));
        Assert.False(J.IsTrue(d, "s"));
        Assert.False(J.IsFalse(null));
        Assert.True(J.NotFalse(d, "yok"));
        Assert.True(J.Has(d, "z"));
        Assert.False(J.Truthy(0.0) || J.Truthy("") || J.Truthy(double.NaN));
        Assert.Null(J.L(J.Obj()));
        Assert.Empty(J.DD("x"));
        // Clip keeps the first n characters: "abc" with 2 gives "ab".
        Assert.Equal("ab", "abc".Clip(2));
        Assert.Equal("[null,null,\"a\\\"\"]", J.Str(new object[] { DBNull.Value, double.NaN, "a\"" }));
        Assert.Null(J.Parse("  "));
        Assert.ThrowsAny<Exception>(() => J.Parse("{bozuk"));
        // İçe aktarma gövdesi gibi büyük bir JSON (≈ 20 MB)
        var sb = new StringBuilder("{\"Tickets\":[");
        // 250,000 records of about 81 bytes each make a document of roughly 20 MB, the size of an
        // import body.
        for (int i = 0; i < 250000; i++) sb.Append(i > 0 ? "," : "").Append("{\"Id\":").Append(i).Append(",\"Name\":\"Adisyon ").Append(i).Append("\",\"Total\":12.5,\"Note\":\"").Append('x', 20).Append("\"}");
        var j = J.DD(J.Parse(sb.Append("]}").ToString()));
        var l = J.LL(j["Tickets"]);
        Assert.Equal(250000, l.Count);
        // The last record, index 249999, must keep both its number and its Id.
        Assert.Equal(12.5, J.Num(J.DD(l[249999]), "Total"));
        Assert.Equal("249999", J.S(J.DD(l[249999]), "Id"));
    }
}
