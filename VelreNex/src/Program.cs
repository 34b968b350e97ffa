using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace VelreNex
{
    public static class Program
    {
        /// <summary>
        /// Read order starts with this list, and only names that exist as dbo base tables are kept.
        /// Duplicates such as "TaskTypes", which appears twice, are removed by the case-insensitive
        /// Distinct in Read. Extra tables found in the database are appended after these.
        /// </summary>
        static readonly string[] Tables = new string[]{
            // Menü, ürün ve fiyatlar
            "MenuItems","MenuItemPortions","MenuItemPrices","MenuItemPriceDefinitions",
            "ScreenMenus","ScreenMenuCategories","ScreenMenuItems","MenuAssignments",
            // Sipariş etiketleri (porsiyon/durum/istek seçenekleri)
            "OrderTagGroups","OrderTags","OrderTagMaps","TicketTagGroups","TicketTags","TicketTagMaps",
            // Müşteriler, masalar, paketçi ve özel alanlar
            "EntityTypes","EntityCustomFields","Entities","EntityScreens","EntityScreenItems","EntityScreenMaps","EntityTypeAssignments","EntityStateValues",
            // Yapısal ayarlar
            "Departments","TicketTypes","Terminals","Numerators","States",
            // Kullanıcı, rol ve izinler
            "Users","UserRoles","Permissions",
            // Ödeme yöntemleri, para üstü, hesaplamalar ve vergiler
            "PaymentTypes","PaymentTypeMaps","ChangePaymentTypes","ChangePaymentTypeMaps","CalculationTypes","CalculationSelectors","CalculationSelectorCalculationTypes","CalculationSelectorMaps","TaxTemplates","TaxTemplateMaps",
            // Uygulama kuralları, otomasyon ve görevler
            "AppRules","AppRuleMaps","AppActions","ActionContainers","AutomationCommands","AutomationCommandMaps","Scripts","Triggers","TaskTypes","TaskTypeCustomFields",
            // Yazıcı, rapor ve veri dışa aktarım
            "Printers","PrinterTemplates","PrintJobs","PrinterMaps","CustomReports","DataExports","Widgets",
            // Ayarlar, hesaplar, döviz ve stok/reçete varlıkları
            "ProgramSettingValues","AccountTypes","Accounts","AccountTransactionTypes","AccountTransactionDocumentTypes","AccountTransactionDocumentTypeMaps","AccountTransactionDocumentTypeAccountTransactionTypes","AccountScreens","AccountScreenValues","ForeignCurrencies","Warehouses","WarehouseTypes","InventoryItems","InventoryItemUnits","Recipes","RecipeItems","InventoryTransactionTypes","InventoryTransactionDocumentTypes","ProductTimers","ProductTimerMaps",
            // Görev tipleri ve görev ek alanları
            "TaskTypes","TaskCustomFields"
        };

        // Parola, lisans ve oturum belirteci içerdiği için api üzerinden ASLA aktarılmaz.
        static readonly HashSet<string> SensitiveTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase){
            "RefreshTokens","TaskTokens","AddonLicenses","GraphqlClients"
        };
        // Adisyon/sipariş geçmişi — isteğe bağlı grup olarak işaretlenir.
        static readonly HashSet<string> HistoryTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase){
            "Tickets","Orders","Payments","Calculations","TicketEntities","WorkPeriods"
        };
        /// <summary>
        /// Columns with these exact names, or whose names match the pattern in IsSensitiveColumn,
        /// are dropped from every table before anything leaves the machine.
        /// </summary>
        static readonly HashSet<string> SensitiveColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase){
            "Password","Secret","ApiKey","AccessToken","RefreshToken","ConnectionString","LicenseKey","PrivateKey","Token","SevenShiftsEmployeeId"
        };
        /// <summary>
        /// Per-table columns to leave out, in addition to the global sensitive-column check.
        /// </summary>
        static readonly Dictionary<string, string[]> SkipCols = new Dictionary<string, string[]>{
            {"Users", new[]{"Password","SevenShiftsEmployeeId"}}
        };

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int n);

        /// <summary>
        /// STAThread is required because this process shows Windows Forms dialogs, including
        /// OpenFileDialog.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Masaüstü dosyasından (pencere modunda) açılırsa komut satırına bağlan:
            // böylece /? yardımı ve konsol çıktıları aynı komut penceresine düşer.
            long stdOut = GetStdHandle(-11).ToInt64(); // STD_OUTPUT_HANDLE
            // && binds tighter than ||. AttachConsole(-1) is only tried when the process has no
            // valid standard output handle (0 or -1), that is, when it was started without a
            // console.
            if (stdOut != 0 && stdOut != -1 || AttachConsole(-1)) // ebeveyn = cmd.exe
            {
                // Setting the encoding can throw when no console is actually attached, so the
                // failure is ignored and output keeps working.
                try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            }
            var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in args)
            {
                // Both "/x" and "-x" are accepted. Keys are case-insensitive because of the
                // dictionary comparer.
                var s = a.TrimStart('/', '-');
                int i = s.IndexOf(':');
                // The colon only splits a key from a value when the key is at least two characters
                // long. An argument like "C:\dir", with its colon at index 1, is stored whole as a
                // key with an empty value. A repeated option keeps the last value.
                if (i > 1) opts[s.Substring(0, i)] = s.Substring(i + 1); else opts[s] = "";
            }
            // Enables TLS 1.2 next to the older versions, because .NET Framework 4.5 does not
            // offer TLS 1.2 by default for HTTPS calls in Post.
            try { System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls; } catch { }
            Console.WriteLine("MimeroPOS Aktarım — SambaPOS / AlfaPOS ayarlarını MimeroPOS'a taşır\n");
            try
            {
                string sourceFile = null, json = null, src = null;
                // /bak and /json both carry a path in the same variable. When both are given, the
                // JSON path wins and fromBak stays true, but ReadJson is tried first below.
                bool fromBak = opts.TryGetValue("bak", out sourceFile), fromJson = opts.TryGetValue("json", out json);
                if (fromJson) sourceFile = json; // JSON'u SQL yedeği yolunda aç
                // Önce veri kaynağı, sonra aktarım seçenekleri sorulur.
                Kaynak secilenKaynak = null;
                // The source dialog is only shown when no source, /sessiz or /sunucu was given on
                // the command line.
                if (!fromBak && !fromJson && !opts.ContainsKey("sessiz") && !opts.ContainsKey("sunucu"))
                {
                    secilenKaynak = KaynakSec();
                    if (secilenKaynak == null) { Console.WriteLine("Aktarım iptal edildi."); return 0; }
                    // A backup source also carries the connection of the local server it will be
                    // restored onto. A live source only sets src.
                    if (secilenKaynak.Tur == "json") { fromJson = true; sourceFile = secilenKaynak.Dosya; }
                    else if (secilenKaynak.Tur == "yedek") { fromBak = true; sourceFile = secilenKaynak.Dosya; src = secilenKaynak.Baglanti; }
                    else { src = secilenKaynak.Baglanti; }
                }
                // In silent mode no waiting window is created, so the finally block below has to
                // check for null.
                var bekleme = opts.ContainsKey("sessiz") ? null : Bekle(fromBak ? "SambaPOS yedeği açılıp okunuyor…" : (fromJson ? "Aktarım dosyası okunuyor…" : "SambaPOS verileri okunuyor…"));
                Dictionary<string, object> pkg;
                try
                {
                    // For a backup, the connection is resolved from the options only when the
                    // dialog did not supply one.
                    if (fromJson) pkg = ReadJson(sourceFile);
                    else if (fromBak) { if (src == null) src = Connection(opts); pkg = ReadBackup(src, sourceFile); }
                    else pkg = Read(src ?? Connection(opts));
                }
                finally { if (bekleme != null) bekleme.Close(); }
                // /tumunuaktar skips the selection dialog, so every table read stays in the
                // package with its original rows.
                if (!opts.ContainsKey("sessiz") && !opts.ContainsKey("tumunuaktar") && !ChooseImport(pkg)) { Console.WriteLine("Aktarım iptal edildi."); return 0; }
                // /musterisiz overrides the dialog's checkbox. /musteriler forces customers on.
                // Otherwise the flag set by the dialog, or by Read, which always writes true, is
                // kept.
                if (opts.ContainsKey("musterisiz")) pkg["includeCustomers"] = false;
                else if (opts.ContainsKey("musteriler") || !pkg.ContainsKey("includeCustomers")) pkg["includeCustomers"] = true;
                // FilterCustomers can run twice when the dialog already filtered. The second pass
                // finds no customer entities left, so it changes nothing.
                if (!Convert.ToBoolean(pkg["includeCustomers"], CultureInfo.InvariantCulture)) FilterCustomers(pkg);
                // The limits are raised because a full package with history can exceed
                // JavaScriptSerializer's default maximum length and nesting depth.
                var packageJson = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 }.Serialize(pkg);
                string outFile;
                // /dosya writes the package to disk and returns before any network call. /dosya
                // with no value falls back to the default file name below.
                if (opts.TryGetValue("dosya", out outFile)) // gönderim yerine disk çıktısı (paketleme/yedekleme)
                {
                    if (outFile.Length == 0) outFile = "samba-ayarlar.json";
                    // UTF-8 is written without a byte order mark.
                    File.WriteAllText(outFile, packageJson, new UTF8Encoding(false));
                    // The size is the string length in characters divided by 1024 with integer
                    // division, so a 1500-character package shows as 1 KB.
                    Console.WriteLine("\nDosyaya yazıldı: " + Path.GetFullPath(outFile) + " (" + (packageJson.Length / 1024) + " KB)");
                    Console.WriteLine("MimeroPOS → Yönetim → İçe / Dışa Aktar ekranından yükleyin.");
                    return 0;
                }
                Send(opts, packageJson);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("\nHATA: " + ex.Message);
                // DefaultDesktopOnly shows the box even when no form of this process is open or in
                // front.
                if (!opts.ContainsKey("sessiz")) MessageBox.Show("Aktarım yapılamadı:\n\n" + ex.Message, "MimeroPOS · Aktarım", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                return 1;
            }
        }

        /// <summary>
        /// Shows the group selection dialog and rewrites pkg in place. Returns false on cancel,
        /// leaving pkg untouched.
        /// </summary>
        static bool ChooseImport(Dictionary<string, object> pkg)
        {
            var tables = pkg["tables"] as Dictionary<string, object>;
            // A JSON file can pass ReadJson with any "tables" object, so the cast is checked again
            // here.
            if (tables == null) throw new InvalidDataException("SambaPOS aktarım paketi okunamadı.");
            // The order of this list matters: groups[1] below must stay the entity group.
            var groups = new List<ImportGroup>{ new ImportGroup{Label="Menü ve ürünler",Tables=new[]{"MenuItems","MenuItemPortions","MenuItemPrices","MenuItemPriceDefinitions","ScreenMenus","ScreenMenuCategories","ScreenMenuItems","MenuAssignments"}} };
            groups.Add(new ImportGroup{Label="Müşteri / masa / paketçi varlıkları",Tables=new[]{"EntityTypes","EntityCustomFields","Entities","EntityScreens","EntityScreenItems","EntityScreenMaps","EntityTypeAssignments","EntityStateValues"}});
            groups.Add(new ImportGroup{Label="Sipariş ve adisyon etiketleri",Tables=new[]{"OrderTagGroups","OrderTags","OrderTagMaps","TicketTagGroups","TicketTags","TicketTagMaps"}});
            groups.Add(new ImportGroup{Label="Departman ve adisyon tipleri",Tables=new[]{"Departments","TicketTypes","Terminals","Numerators","States"}});
            groups.Add(new ImportGroup{Label="Kullanıcılar ve roller",Tables=new[]{"Users","UserRoles","Permissions"}});
            groups.Add(new ImportGroup{Label="Ödeme ve hesaplama tipleri",Tables=new[]{"PaymentTypes","PaymentTypeMaps","ChangePaymentTypes","ChangePaymentTypeMaps","CalculationTypes","CalculationSelectors","CalculationSelectorCalculationTypes","CalculationSelectorMaps","TaxTemplates","TaxTemplateMaps"}});
            groups.Add(new ImportGroup{Label="Kurallar ve otomasyon",Tables=new[]{"AppRules","AppRuleMaps","AppActions","ActionContainers","AutomationCommands","AutomationCommandMaps","Scripts","Triggers","TaskTypes","TaskTypeCustomFields","TaskCustomFields"}});
            groups.Add(new ImportGroup{Label="Yazıcılar ve raporlar",Tables=new[]{"Printers","PrinterTemplates","PrintJobs","PrinterMaps","CustomReports","DataExports","Widgets"}});
            groups.Add(new ImportGroup{Label="Hesaplar, stok ve diğer ayarlar",Tables=new[]{"ProgramSettingValues","AccountTypes","Accounts","AccountTransactionTypes","AccountTransactionDocumentTypes","AccountTransactionDocumentTypeMaps","AccountTransactionDocumentTypeAccountTransactionTypes","AccountScreens","AccountScreenValues","ForeignCurrencies","Warehouses","WarehouseTypes","InventoryItems","InventoryItemUnits","Recipes","RecipeItems","InventoryTransactionTypes","InventoryTransactionDocumentTypes","ProductTimers","ProductTimerMaps"}});
            // History tables are never in the Tables list. They reach the package only if Read's
            // database scan picked them up.
            groups.Add(new ImportGroup{Label="Adisyonlar ve satış geçmişi",Tables=HistoryTables.ToArray()});
            var knownTables = new HashSet<string>(groups.SelectMany(g => g.Tables), StringComparer.OrdinalIgnoreCase);
            // Any package table not covered by a group gets its own group, so nothing read is
            // silently excluded from the dialog.
            var rest = tables.Keys.Where(t => !knownTables.Contains(t)).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToArray();
            if (rest.Length > 0) groups.Add(new ImportGroup{Label="Diğer yapılandırma tabloları (ham aktarım)",Tables=rest});
            // When there is no EntityScreens table, Rows returns an empty list and the screen list
            // stays empty.
            var allRows = Rows(tables, "EntityScreens");
            var screenList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Height = 150 };
            // Every screen starts checked. A screen with a missing or non-numeric Id is listed
            // under Id 0.
            foreach (var row in allRows) screenList.Items.Add(new ScreenChoice(ToLong(row, "Id"), ToStringValue(row, "Name")), true);
            var cbCustomers = new CheckBox{Text="Müşteri listesini aktar (numara, isim ve adres MimeroPOS düzenine çevrilir)",Checked=true,AutoSize=true,Padding=new Padding(18,0,0,0)};
            var quick = new FlowLayoutPanel { AutoSize=true, FlowDirection=FlowDirection.LeftToRight, WrapContents=false };
            var all = new Button { Text="Tümünü seç", AutoSize=true };
            var none = new Button { Text="Tümünü kaldır", AutoSize=true };
            all.Click += (s,e)=>{ for(int i=0;i<screenList.Items.Count;i++) screenList.SetItemChecked(i,true); };
            none.Click += (s,e)=>{ for(int i=0;i<screenList.Items.Count;i++) screenList.SetItemChecked(i,false); };
            quick.Controls.Add(all); quick.Controls.Add(none);
            var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(14)};
            layout.Controls.Add(new Label{Text="SambaPOS'tan hangi veriler alınsın? İşaretli olmayan gruplar MimeroPOS'taki mevcut verileri değiştirmez. Müşteriler numarası, ismi ve adresiyle aktarılır; SambaPOS'ta nasıl kaydedildiği (numara adda, ayrı alanda…) fark etmez.",AutoSize=true,MaximumSize=new Size(550,0),Font=new Font("Segoe UI",10,FontStyle.Bold),Padding=new Padding(0,0,0,8)});
            foreach(var g in groups){g.Box=new CheckBox{Text=g.Label,Checked=true,AutoSize=true,Padding=new Padding(0,3,0,3)};layout.Controls.Add(g.Box);}
            layout.Controls.Add(cbCustomers);
            layout.Controls.Add(new Label{Text="Varlık ekranları · gösterilecek ekranları seçin",AutoSize=true,Font=new Font("Segoe UI",9,FontStyle.Bold),Padding=new Padding(0,8,0,0)});
            layout.Controls.Add(quick); layout.Controls.Add(screenList);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=56,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)};
            var ok=new Button{Text="Seçilenleri aktar",Width=140,Height=34,DialogResult=DialogResult.OK};
            var cancel=new Button{Text="Vazgeç",Width=90,Height=34,DialogResult=DialogResult.Cancel};
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            using(var f=new Form{Text="MimeroPOS · SambaPOS aktarım seçimi",StartPosition=FormStartPosition.CenterScreen,Size=new Size(620,720),MinimumSize=new Size(520,540),MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=true,Font=new Font("Segoe UI",9)}){
                f.Controls.Add(layout);f.Controls.Add(buttons);f.AcceptButton=ok;f.CancelButton=cancel;
                if(f.ShowDialog()!=DialogResult.OK) return false;
                // selectedTables can name tables that are absent from the package, because groups
                // list fixed names whether or not they were read.
                pkg["selectedTables"]=groups.Where(g=>g.Box.Checked).SelectMany(g=>g.Tables).Distinct().Cast<object>().ToList();
                pkg["includeCustomers"]=cbCustomers.Checked;
                // Unchecked tables are kept as empty lists rather than removed, so the key remains
                // present in the package. The label says unchecked groups leave existing data
                // unchanged, and the effect of an empty list depends on the receiving side.
                foreach(var g in groups) if(!g.Box.Checked) foreach(var t in g.Tables) tables[t]=new List<object>();
                if(!cbCustomers.Checked) FilterCustomers(pkg);
                // Depends on groups[1] being the entity group. Reordering the groups above changes
                // which box controls this filter.
                if(groups[1].Box.Checked){ // Ekranlar seçilmişse buna bağlı ilişki tablolarını da seçimle sınırla
                    // Ids are taken from the ScreenChoice objects, so duplicate screen names do
                    // not matter.
                    var selected=new HashSet<long>(Enumerable.Range(0,screenList.Items.Count).Where(i=>screenList.GetItemChecked(i)).Select(i=>((ScreenChoice)screenList.Items[i]).Id));
                    tables["EntityScreens"]=Rows(tables,"EntityScreens").Where(r=>selected.Contains(ToLong(r,"Id"))).Cast<object>().ToList();
                    // Items and maps are kept only when their EntityScreenId belongs to a checked
                    // screen. Unchecking every screen empties all three tables.
                    foreach(var table in new[]{"EntityScreenItems","EntityScreenMaps"}) if(tables.ContainsKey(table)) tables[table]=Rows(tables,table).Where(r=>selected.Contains(ToLong(r,"EntityScreenId"))).Cast<object>().ToList();
                }
                return true;
            }
        }
        /// <summary>
        /// Returns an empty list, never null, when the table is missing or is not a list.
        /// Non-dictionary entries are skipped.
        /// </summary>
        static List<Dictionary<string,object>> Rows(Dictionary<string,object> tables,string name){ object v; return tables.TryGetValue(name,out v)&&v is System.Collections.IEnumerable?((System.Collections.IEnumerable)v).OfType<Dictionary<string,object>>().ToList():new List<Dictionary<string,object>>(); }
        /// <summary>
        /// A missing, null or unparseable value becomes 0. Callers treat 0 as "no id".
        /// </summary>
        static long ToLong(Dictionary<string,object> row,string key){ object v; long n; return row.TryGetValue(key,out v)&&long.TryParse(Convert.ToString(v),out n)?n:0; }
        static string ToStringValue(Dictionary<string,object> row,string key){ object v; return row.TryGetValue(key,out v)?Convert.ToString(v):""; }
        /// <summary>
        /// An entity type counts as a customer type when its Name or EntityName contains one of
        /// these words in any case, for example "Müşteriler" or "Customer Accounts".
        /// </summary>
        static bool IsCustomerType(Dictionary<string,object> row){ string text=ToStringValue(row,"Name")+" "+ToStringValue(row,"EntityName"); return Regex.IsMatch(text,"musteri|müşteri|customer",RegexOptions.IgnoreCase); }
        static void FilterCustomers(Dictionary<string,object> pkg){
            var tables=pkg.ContainsKey("tables")?pkg["tables"] as Dictionary<string,object>:null; if(tables==null) return;
            // Removes every entity of a customer type, along with their state values and their
            // screen items.
            var customerTypes=new HashSet<long>(Rows(tables,"EntityTypes").Where(IsCustomerType).Select(r=>ToLong(r,"Id")));
            var entities=Rows(tables,"Entities").Where(r=>!customerTypes.Contains(ToLong(r,"EntityTypeId"))).ToList(); var entityIds=new HashSet<long>(entities.Select(r=>ToLong(r,"Id")));
            if(tables.ContainsKey("Entities")) tables["Entities"]=entities.Cast<object>().ToList();
            if(tables.ContainsKey("EntityStateValues")) tables["EntityStateValues"]=Rows(tables,"EntityStateValues").Where(r=>entityIds.Contains(ToLong(r,"EntityId"))).Cast<object>().ToList();
            // Screen items with no entity (EntityId 0 or missing) are kept, so buttons not tied to
            // a customer survive.
            if(tables.ContainsKey("EntityScreenItems")) tables["EntityScreenItems"]=Rows(tables,"EntityScreenItems").Where(r=>ToLong(r,"EntityId")<=0 || entityIds.Contains(ToLong(r,"EntityId"))).Cast<object>().ToList();
        }
        /// <summary>
        /// Order of precedence: /sunucu with Windows authentication, then the first database found
        /// in the local settings files, then console prompts.
        /// </summary>
        static string Connection(Dictionary<string,string> opts)
        {
            string server;
            if (opts.TryGetValue("sunucu", out server) && !string.IsNullOrWhiteSpace(server))
            {
                string catalog;
                // Without /veritabani, the catalog is asked for interactively, defaulting to
                // master.
                if (!opts.TryGetValue("veritabani", out catalog) || string.IsNullOrWhiteSpace(catalog)) catalog = Ask("SQL Server veritabanı", "master");
                return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = catalog, IntegratedSecurity = true, ConnectTimeout = 30 }.ConnectionString;
            }
            var list = YerelVeritabanlari();
            // With /alfapos, AlfaPOS entries are moved to the front. The Concat repeats them later
            // in the list, but only list[0] is used.
            if (opts.ContainsKey("alfapos")) list = list.Where(y => y.Item1.StartsWith("AlfaPOS")).Concat(list).ToList();
            if (list.Count > 0)
            {
                Console.WriteLine("Veritabanı: " + list[0].Item1);
                return list[0].Item2;
            }
            Console.Write("SambaPOS ayar dosyası bulunamadı. SQL Server adı (ör. .\\SQLEXPRESS): ");
            // An empty server name ends the run with a message naming the command-line form.
            string serverName = (Console.ReadLine() ?? "").Trim(); if (serverName.Length == 0) throw new Exception("Bu bilgisayarda SambaPOS / AlfaPOS veritabanı bulunamadı (/sunucu:.\\SQLEXPRESS /veritabani:SambaPOS5 ile verin).");
            Console.Write("Veritabanı adı (ör. SambaPOS5): "); string catalogName = (Console.ReadLine() ?? "").Trim();
            return "Data Source=" + serverName + ";Initial Catalog=" + catalogName + ";Integrated Security=True";
        }
        // Bu bilgisayardaki hazır dükkân veritabanları: AlfaPOS/SambaPOS'un kendi ayar dosyalarından — ikisi de varsa seçtirilir.
        static List<Tuple<string, string>> YerelVeritabanlari()
        {
            var list = new List<Tuple<string, string>>();
            // Each product's own settings file holds its connection string inside a
            // <ConnectionString> element.
            foreach (var d in new[] { Tuple.Create("SambaPOS", @"C:\ProgramData\SambaPOS\SambaPOS5\SambaSettings.txt"), Tuple.Create("AlfaPOS", @"C:\ProgramData\AlfaPOS\AlfaPOS5\AlfaSettings.txt") })
            {
                try
                {
                    if (!File.Exists(d.Item2)) continue;
                    var m = Regex.Match(File.ReadAllText(d.Item2), "<ConnectionString>([^<]+)</ConnectionString>");
                    if (!m.Success) continue;
                    // The value is stored HTML-encoded in that file and must be decoded before
                    // parsing.
                    string cs = WebUtility.HtmlDecode(m.Groups[1].Value);
                    // A string the builder cannot parse is skipped by the catch below, and the
                    // other file is still tried.
                    var b = new SqlConnectionStringBuilder(cs);
                    // The display text carries the server and catalog. Item2 carries the raw
                    // connection string that is actually used.
                    list.Add(Tuple.Create(d.Item1 + " (bu bilgisayar) — " + b.DataSource + " / " + b.InitialCatalog, cs));
                }
                catch { }
            }
            return list;
        }
        // En üstteki kaynaklar SambaPOS/AlfaPOS aktif veritabanlarıdır; yedek ve .json yalnız ek seçeneklerdir.
        static Kaynak KaynakSec()
        {
            // Local databases are listed first, and the first one is preselected through Checked =
            // secenekler.Count == 0.
            var yerel = YerelVeritabanlari();
            var secenekler = new List<Tuple<RadioButton, Func<Kaynak>>>();
            var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16, 12, 16, 8) };
            akis.Controls.Add(new Label { Text = "Veriler nereden alınsın?", AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), Padding = new Padding(0, 0, 0, 6) });
            foreach (var y in yerel)
            {
                // cs is copied into a loop-local variable so that each lambda captures its own
                // connection string.
                var cs = y.Item2;
                var rb = new RadioButton { Text = y.Item1, AutoSize = true, Checked = secenekler.Count == 0, Padding = new Padding(0, 2, 0, 2) };
                secenekler.Add(Tuple.Create(rb, new Func<Kaynak>(() => new Kaynak { Tur = "canli", Baglanti = cs })));
                akis.Controls.Add(rb);
            }
            if (yerel.Count == 0) akis.Controls.Add(new Label { Text = "Bu bilgisayarda SambaPOS / AlfaPOS ayarı bulunamadı. Yedek ya da aktarım dosyası seçin.", AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = Color.DarkRed });
            Func<string, string, string, Tuple<RadioButton, TextBox>> ekle = (metin, aciklama, filtre) =>
            {
                var rb = new RadioButton { Text = metin, AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
                akis.Controls.Add(rb);
                akis.Controls.Add(new Label { Text = aciklama, AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = Color.DimGray, Padding = new Padding(18, 0, 0, 2) });
                var dosyaSatiri = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Padding = new Padding(16, 0, 0, 0) };
                var yol = new TextBox { Width = 360, ReadOnly = true, Enabled = false };
                var sec = new Button { Text = "Dosya seç…", AutoSize = true, Enabled = false };
                sec.Click += (s, e) => { using (var dlg = new OpenFileDialog { Filter = filtre, CheckFileExists = true }) if (dlg.ShowDialog() == DialogResult.OK) yol.Text = dlg.FileName; };
                // Selecting a file option with no path yet opens the file dialog right away.
                rb.CheckedChanged += (s, e) => { yol.Enabled = sec.Enabled = rb.Checked; if (rb.Checked && yol.Text.Length == 0) sec.PerformClick(); };
                dosyaSatiri.Controls.Add(yol); dosyaSatiri.Controls.Add(sec);
                akis.Controls.Add(dosyaSatiri);
                return Tuple.Create(rb, yol);
            };
            var yedek = ekle("SambaPOS yedeğinden (.bak) — isteğe bağlı", "Yedek bu bilgisayarın SQL Server'ında geçici bir veritabanına açılır, okunur ve silinir. Mevcut SambaPOS'a dokunulmaz.", "SQL Server yedeği (*.bak)|*.bak");
            // A backup is restored onto the first local database's server. With no local settings
            // the connection is null, and Devam refuses.
            secenekler.Add(Tuple.Create(yedek.Item1, new Func<Kaynak>(() => new Kaynak { Tur = "yedek", Dosya = yedek.Item2.Text, Baglanti = yerel.Count > 0 ? yerel[0].Item2 : null })));
            var json = ekle("Daha önce kaydedilmiş aktarım dosyasından (.json)", "Bu araçla başka bir bilgisayarda kaydedilmiş dosya.", "Aktarım dosyası (*.json)|*.json");
            secenekler.Add(Tuple.Create(json.Item1, new Func<Kaynak>(() => new Kaynak { Tur = "json", Dosya = json.Item2.Text })));
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            // Devam has no DialogResult, so the form only closes after the checks in its Click
            // handler pass.
            var tamam = new Button { Text = "Devam", Width = 110, Height = 34 };
            var vazgec = new Button { Text = "Vazgeç", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            alt.Controls.Add(tamam); alt.Controls.Add(vazgec);
            Kaynak sonuc = null;
            using (var form = new Form { Text = "MimeroPOS · Aktarım kaynağı", StartPosition = FormStartPosition.CenterScreen, Size = new Size(580, 430), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true, TopMost = true, Font = new Font("Segoe UI", 9.5f) })
            {
                tamam.Click += (s, e) =>
                {
                    var secili = secenekler.FirstOrDefault(x => x.Item1.Checked);
                    if (secili == null) { MessageBox.Show(form, "Bir kaynak seçin.", "MimeroPOS"); return; }
                    var kaynak = secili.Item2();
                    // Both file sources need an existing path. A live source needs no file.
                    if (kaynak.Tur != "canli" && (String.IsNullOrEmpty(kaynak.Dosya) || !File.Exists(kaynak.Dosya))) { MessageBox.Show(form, "Dosyayı seçin.", "MimeroPOS"); return; }
                    if (kaynak.Tur == "yedek" && kaynak.Baglanti == null) { MessageBox.Show(form, "Yedeği açmak için bu bilgisayarda SambaPOS'un SQL Server'ı gerekli. Yedeği SambaPOS kurulu bilgisayarda aktarın.", "MimeroPOS"); return; }
                    sonuc = kaynak;
                    form.DialogResult = DialogResult.OK;
                };
                form.Controls.Add(akis); form.Controls.Add(alt); form.AcceptButton = tamam; form.CancelButton = vazgec;
                if (form.ShowDialog() != DialogResult.OK) return null;
                return sonuc;
            }
        }
        /// <summary>
        /// Returns the package exactly as saved, including its own includeCustomers and
        /// selectedTables values.
        /// </summary>
        static Dictionary<string, object> ReadJson(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Aktarım JSON dosyası bulunamadı.", path);
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            // The file is read as UTF-8, matching the BOM-less file that /dosya writes.
            var package = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            if (package == null || !package.ContainsKey("tables") || !(package["tables"] is Dictionary<string, object>)) throw new InvalidDataException("JSON dosyasında geçerli bir SambaPOS aktarım paketi bulunamadı.");
            return package;
        }
        /// <summary>
        /// Restores the backup into a uniquely named temporary database, reads it, and always drops
        /// that database and deletes the temporary files.
        /// </summary>
        static Dictionary<string, object> ReadBackup(string sourceConnection, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("SambaPOS yedek dosyası bulunamadı.", path);
            if (!string.Equals(Path.GetExtension(path), ".bak", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Yalnızca SQL Server yedeği (.bak) ya da aktarım dosyası (.json) desteklenir.");
            var builder = new SqlConnectionStringBuilder(sourceConnection);
            // Connects to master because the temporary database does not exist yet.
            builder.InitialCatalog = "master"; builder.Encrypt = false; builder.TrustServerCertificate = true;
            // A GUID suffix keeps parallel runs and leftover databases from clashing.
            string catalog = "MimeroPOSImport_" + Guid.NewGuid().ToString("N");
            string databaseFile = null;
            var files = new string[0];
            try
            {
                using (var connection = new SqlConnection(builder.ConnectionString))
                {
                    connection.Open();
                    int serverMajor;
                    string dataDirectory;
                    // PARSENAME part 4 of a version like "15.0.2000.5" is the major number 15. The
                    // first file of master (database_id 1) gives a folder the SQL Server service
                    // can write to.
                    using (var command = new SqlCommand("SELECT CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), 4) AS int), physical_name FROM sys.master_files WHERE database_id=1 AND file_id=1", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("SQL Server sürümü veya geçici dosya konumu belirlenemedi.");
                        serverMajor = reader.GetInt32(0); dataDirectory = Path.GetDirectoryName(reader.GetString(1));
                    }
                    databaseFile = Path.Combine(dataDirectory, catalog + ".bak");
                    // The copy goes into the server's data folder because the server process, not
                    // this user, reads the file. overwrite=false fails instead of replacing an
                    // existing file.
                    File.Copy(path, databaseFile, false); // Kaynak yedeği değiştirmeden geçici kopyayı geri yükle
                    int backupMajor = 0, selectedPosition = 0; DateTime latest = DateTime.MinValue;
                    using (var command = new SqlCommand("RESTORE HEADERONLY FROM DISK=@p", connection))
                    {
                        command.Parameters.AddWithValue("@p", databaseFile);
                        // A .bak can hold several backup sets. The newest full backup, by
                        // BackupFinishDate, is chosen.
                        using (var reader = command.ExecuteReader()) while (reader.Read())
                        {
                            // Type 1 is a full database backup; differential and log backups
                            // cannot be restored on their own.
                            if (Convert.ToInt32(reader["BackupType"]) != 1) continue; // yalnızca tam veritabanı yedeği; fark/günlük yedeği üzerine geri yüklenmez
                            var finish = Convert.ToDateTime(reader["BackupFinishDate"], CultureInfo.InvariantCulture);
                            if (finish <= latest) continue;
                            latest = finish; backupMajor = Convert.ToInt32(reader["SoftwareVersionMajor"]); selectedPosition = Convert.ToInt32(reader["Position"]);
                        }
                    }
                    // Position 0 means no full backup set was found in the file.
                    if (selectedPosition == 0) throw new InvalidDataException("SQL yedeğinde geri yüklenebilir tam veritabanı yedeği bulunamadı.");
                    // SQL Server cannot restore a backup made by a newer major version.
                    if (backupMajor > serverMajor) throw new InvalidDataException("Bu SambaPOS yedeği SQL Server " + backupMajor + " biçiminde; bu bilgisayardaki SQL Server " + serverMajor + " daha eski. Yedeği SQL Server " + backupMajor + " veya daha yeni bir sunucuda aktarın. Kaynak yedeğe ve mevcut SambaPOS veritabanına dokunulmadı.");
                    var files2 = new List<KeyValuePair<string,string>>();
                    using (var command = new SqlCommand("RESTORE FILELISTONLY FROM DISK=@p WITH FILE=" + selectedPosition.ToString(CultureInfo.InvariantCulture), connection))
                    {
                        command.Parameters.AddWithValue("@p", databaseFile);
                        using (var reader = command.ExecuteReader()) while (reader.Read())
                        {
                            string logical = Convert.ToString(reader["LogicalName"]), type = Convert.ToString(reader["Type"]);
                            // D is a data file and L is a log file. Other file types, such as
                            // full-text, are not moved.
                            if (type == "D" || type == "L") files2.Add(new KeyValuePair<string,string>(logical, type));
                        }
                    }
                    if (files2.Count == 0) throw new InvalidDataException("SQL yedeğinde veritabanı dosyası bulunamadı.");
                    var moves = new List<string>();
                    for (int i = 0; i < files2.Count; i++)
                    {
                        // The first data file is named .mdf, later data files .ndf, and logs .ldf.
                        // The index i is shared across all files, so names never collide, for
                        // example _0.mdf, _1.ldf.
                        string extension = files2[i].Value == "L" ? ".ldf" : (i == 0 ? ".mdf" : ".ndf");
                        string destination = Path.Combine(dataDirectory, catalog + "_" + i.ToString(CultureInfo.InvariantCulture) + extension);
                        // Paths are recorded before the restore runs, so the finally block can
                        // delete files left behind by a failed restore.
                        files = files.Concat(new[] { destination }).ToArray();
                        moves.Add("MOVE N'" + files2[i].Key.Replace("'","''") + "' TO N'" + destination.Replace("'","''") + "'");
                    }
                    // Every logical file is moved into the data folder, so the restore does not
                    // try to reuse the original database's file paths.
                    using (var command = new SqlCommand("RESTORE DATABASE [" + catalog + "] FROM DISK=@p WITH FILE=" + selectedPosition.ToString(CultureInfo.InvariantCulture) + ", " + string.Join(", ", moves) + ", RECOVERY", connection))
                    {
                        // A large restore may take up to 300 seconds before the command times out.
                        command.CommandTimeout = 300; command.Parameters.AddWithValue("@p", databaseFile); command.ExecuteNonQuery();
                    }
                }
                // Read runs against the temporary database inside the try block, so the drop in
                // finally happens after reading finishes.
                builder.InitialCatalog = catalog; return Read(builder.ConnectionString);
            }
            finally
            {
                // Cleanup runs only once the copy step was reached.
                if (databaseFile != null || files.Length > 0)
                {
                    builder.InitialCatalog = "master";
                    using (var connection = new SqlConnection(builder.ConnectionString))
                    { connection.Open(); using (var command = new SqlCommand("IF DB_ID(N'" + catalog + "') IS NOT NULL BEGIN ALTER DATABASE [" + catalog + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [" + catalog + "]; END", connection)) command.ExecuteNonQuery(); }
                }
                // The database is dropped first, so its files are no longer held by the server
                // when deletion is attempted here.
                foreach (var file in files.Concat(databaseFile == null ? new string[0] : new[] { databaseFile })) if (File.Exists(file)) File.Delete(file);
            }
        }

        /// <summary>
        /// Reads every selected table into a list of row dictionaries and wraps the result in the
        /// package envelope.
        /// </summary>
        static Dictionary<string, object> Read(string cs)
        {
            var pkg = new Dictionary<string, object>();
            using (var con = new SqlConnection(cs))
            {
                con.Open();
                var exists = new List<string>();
                using (var cmd = new SqlCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_SCHEMA='dbo' ORDER BY TABLE_NAME", con))
                using (var r = cmd.ExecuteReader()) while (r.Read()) exists.Add(r.GetString(0));
                // Extra tables found in the database are added unless they are internal,
                // sync-tracking, or have names that look like credentials. The final filter keeps
                // only tables that really exist, so fixed names from Tables never cause a query
                // against a missing table.
                var list = Tables.Concat(exists.Where(t =>
                    !SensitiveTables.Contains(t) && !t.StartsWith("__", StringComparison.Ordinal)
                    && !Regex.IsMatch(t, "_tracking$|^scope_|^schema_info$", RegexOptions.IgnoreCase)
                    && !Regex.IsMatch(t, "password|secret|credential|license|token", RegexOptions.IgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(t => exists.Contains(t, StringComparer.OrdinalIgnoreCase) && !SensitiveTables.Contains(t)).ToList();
                int total = 0;
                foreach (var t in list)
                {
                    var rows = new List<object>();
                    string[] skip;
                    SkipCols.TryGetValue(t, out skip);
                    // Table names are bracket-quoted with "]" doubled, so any name from
                    // INFORMATION_SCHEMA runs as a single identifier.
                    var sql = "SELECT * FROM [" + t.Replace("]", "]]") + "]";
                    // Only Tasks is filtered, and only when it has a Completed column. A NULL
                    // Completed counts as not completed.
                    if (t.Equals("Tasks", StringComparison.OrdinalIgnoreCase) && ColumnExists(con, "Tasks", "Completed")) sql += " WHERE ISNULL(Completed,0)=0"; // yalnız tamamlanmamış görevler
                    using (var cmd = new SqlCommand(sql, con))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            var row = new Dictionary<string, object>();
                            for (int i = 0; i < r.FieldCount; i++)
                            {
                                var column = r.GetName(i);
                                // Column-level check, applied to every table, including tables
                                // that reach the package through the database scan.
                                if (IsSensitiveColumn(column)) continue; // parola/lisans/belirteç SambaPOS dışına asla aktarılmaz
                                if (skip != null && Array.IndexOf(skip, column) >= 0) continue;
                                object v = r.IsDBNull(i) ? null : r.GetValue(i);
                                // Dates become local, timezone-less strings with seconds
                                // precision, for example "2020-01-02T03:04:05". Fractional seconds
                                // are dropped.
                                if (v is DateTime) v = ((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss");
                                // decimal is turned into double, so money values travel as JSON
                                // numbers. Very precise decimals can lose digits in this
                                // conversion.
                                if (v is decimal) v = (double)(decimal)v;
                                // Binary data becomes Base64 and GUIDs become strings, because
                                // JavaScriptSerializer gives neither a stable portable form.
                                if (v is byte[]) v = Convert.ToBase64String((byte[])v); if (v is Guid) v = v.ToString();
                                row[column] = v;
                            }
                            rows.Add(row);
                        }
                    // Table keys keep the case they have in Tables or in the database.
                    pkg[t] = rows; total += rows.Count;
                    Console.WriteLine("  " + t.PadRight(42) + rows.Count);
                }
                Console.WriteLine("Toplam " + total + " tablo satırı okundu. Parola, lisans anahtarı ve oturum belirteci alanları dışarıda bırakıldı.");
            }
            // includeCustomers starts as true here, and the dialog or command-line options may
            // change it later.
            return new Dictionary<string,object>{
                {"format","ensaripos-samba-v1"},{"source","SambaPOS 5"},{"exportedAt",DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")},
                {"machine",Environment.MachineName},{"includeCustomers",true},{"selectedTables",pkg.Keys.Cast<object>().ToList()},{"tables",pkg},{"sourceKey",SourceKey(pkg)}
            };
        }
        static bool ColumnExists(SqlConnection c,string table,string column){using(var cmd=new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t AND COLUMN_NAME=@c",c)){cmd.Parameters.AddWithValue("@t",table);cmd.Parameters.AddWithValue("@c",column);return Convert.ToInt32(cmd.ExecuteScalar(),CultureInfo.InvariantCulture)>0;}}
        /// <summary>
        /// Returns 64 lowercase hex characters of the SHA-256 hash of the serialized tables. Any
        /// change to any value changes the key.
        /// </summary>
        static string SourceKey(object tables){var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=int.MaxValue,RecursionLimit=100}.Serialize(tables));using(var sha=SHA256.Create())return String.Concat(sha.ComputeHash(bytes).Select(b=>b.ToString("x2",CultureInfo.InvariantCulture)));}
        /// <summary>
        /// The pattern also catches names like "UserApiKey" or "DbConnection_String" that are not
        /// in the exact list.
        /// </summary>
        static bool IsSensitiveColumn(string name) { return SensitiveColumns.Contains(name) || Regex.IsMatch(name, "password|secret|token|api.?key|credential|license.?key|private.?key|connection.?string", RegexOptions.IgnoreCase); }

        static string Ask(string q, string def)
        {
            Console.Write(q + (def.Length > 0 ? " [" + def + "]" : "") + ": ");
            // A blank answer, or end of input (null), returns the default.
            string s = Console.ReadLine(); return string.IsNullOrWhiteSpace(s) ? def : s.Trim();
        }
        static string AskHidden(string q)
        {
            Console.Write(q + ": "); var sb = new StringBuilder();
            // Only the masking asterisks are echoed. Backspace removes the last character from
            // both the buffer and the screen.
            while (true) { var k = Console.ReadKey(true); if (k.Key == ConsoleKey.Enter) break; if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) { sb.Length--; Console.Write("\b \b"); } } else { sb.Append(k.KeyChar); Console.Write("*"); } }
            Console.WriteLine(); return sb.ToString();
        }
        /// <summary>
        /// Logs in, then posts the whole package in replace mode and shows the returned summary.
        /// </summary>
        static void Send(Dictionary<string, string> opts, string json)
        {
            Console.WriteLine();
            bool gui = !opts.ContainsKey("sessiz");
            string url; opts.TryGetValue("adres", out url);
            string tenant; if (!opts.TryGetValue("isletme", out tenant)) tenant = "";
            // The PIN comes from the environment or from a prompt and is only kept in memory.
            string pin = Environment.GetEnvironmentVariable("EPOS_PIN"); // yalnızca bu işlem ömürlü değişkeni; PIN dosyaya veya dükkân verisine yazılmaz
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string token = null, tenantName = ""; string hata = null;
            // Loops until login gives a token. In GUI mode the sixth failure is rethrown, and in
            // silent mode the first one is.
            for (int deneme = 0; token == null; deneme++)
            {
                // Kısayoldan çift tıklayınca adres/PIN aktarılmaz; form otomatik denenmez, ilk giriş doğrudan
                // adres ve PIN alanıyla başlar. Önceki hata aynı alanlarda gösterilir.
                if ((gui && (url == null || String.IsNullOrEmpty(pin))) || hata != null)
                {
                    // Cancelling the form ends Send without an exception, so Main still returns 0.
                    var girisBilgisi = GirisSor(url ?? "http://127.0.0.1:8798", hata); if (girisBilgisi == null) { Console.WriteLine("Aktarım iptal edildi."); return; }
                    url = girisBilgisi.Item1; pin = girisBilgisi.Item2;
                }
                else
                {
                    if (url == null) url = Ask("MimeroPOS adresi", "http://127.0.0.1:8798");
                    if (string.IsNullOrEmpty(pin)) pin = AskHidden("Yönetici PIN");
                }
                url = url.Trim().TrimEnd('/'); if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "http://" + url;
                try { var r = ser.Deserialize<Dictionary<string, object>>(Post(url + "/api/login", ser.Serialize(new Dictionary<string, object> { { "tenant", tenant }, { "pin", pin } }), null)); token = Convert.ToString(r["token"]); tenantName = Convert.ToString(r["tenantName"]); }
                catch (Exception ex) { if (!gui || deneme >= 5) throw; hata = ex.Message.Contains("ulaşılamadı") ? ex.Message + "\nMimeroPOS Gelişmiş Web bu adreste çalışıyor mu? (Sunucu bilgisayarında http://127.0.0.1:8798)" : ex.Message; }
            }
            Console.WriteLine("Giriş tamam: " + tenantName + ". Seçilen veriler gönderiliyor (" + (json.Length / 1024) + " KB)…");
            var bekleme = gui ? Bekle("Veriler MimeroPOS Gelişmiş Web'e aktarılıyor (" + tenantName + ")…\nMüşteri sayısına göre bir dakika kadar sürebilir.") : null;
            Dictionary<string, object> cevap;
            // The already-serialized package is inserted into the request body as-is instead of
            // being serialized a second time.
            try { cevap = ser.Deserialize<Dictionary<string, object>>(Post(url + "/api/admin/import", "{\"mode\":\"replace\",\"package\":" + json + "}", token)); }
            finally { if (bekleme != null) bekleme.Close(); }
            Console.WriteLine("\nAKTARILDI:");
            var ozet = cevap.ContainsKey("summary") ? cevap["summary"] as Dictionary<string, object> : null;
            var lines = new List<string>();
            // Plain numbers and strings print as they are, and nested values print as JSON.
            if (ozet != null) foreach (var kv in ozet) { var v = kv.Value is string || kv.Value is int || kv.Value is long || kv.Value is decimal ? Convert.ToString(kv.Value, CultureInfo.InvariantCulture) : ser.Serialize(kv.Value); lines.Add(kv.Key + ": " + v); Console.WriteLine("  " + kv.Key.PadRight(28) + v); }
            if (gui)
            {
                // The message box prefers the summary lines about main entity kinds, with at most
                // 24 lines. When none match, the first 24 lines are shown.
                var secili = lines.Where(x => Regex.IsMatch(x, "^(Müşteri|Aynı numaralı|Ürün|Menü kategorisi|Yazıcı|Mutfak yönlendirmesi|Hesap yazıcısı|Kullanıcı|Masa|Varlık|Departman|Ödeme|Geçmiş|Adisyon)", RegexOptions.IgnoreCase)).Take(24).ToList();
                MessageBox.Show("Aktarım tamam: " + tenantName + "\n\n" + string.Join("\n", secili.Count > 0 ? secili : lines.Take(24)) + "\n\nGiriş: kurulumdaki yönetici PIN'i (1234) ve SambaPOS'taki kullanıcı PIN'leri.", "MimeroPOS · Aktarım", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        // Veri kaynağı 1: canlı SQL · 2: SambaPOS yedeği (.bak) · 3: daha önce kaydedilmiş .json
        sealed class Kaynak { public string Tur, Baglanti, Dosya; }
        // Adres/PIN boşsa ya da giriş başarısızsa adres ve PIN ayrı alanlarda sorulur.
        static Tuple<string, string> GirisSor(string adres, string hata)
        {
            using (var f = new Form { Text = "MimeroPOS · Gelişmiş Web'e bağlan", StartPosition = FormStartPosition.CenterScreen, Size = new Size(470, hata == null ? 290 : 350), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, TopMost = true, ShowInTaskbar = true, Font = new Font("Segoe UI", 9.5f) })
            {
                var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 12, 16, 4) };
                if (hata != null) akis.Controls.Add(new Label { Text = hata, AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Color.DarkRed, Padding = new Padding(0, 0, 0, 8) });
                akis.Controls.Add(new Label { Text = "MimeroPOS Gelişmiş Web adresi", AutoSize = true });
                var adresKutusu = new TextBox { Text = adres, Width = 410 }; akis.Controls.Add(adresKutusu);
                akis.Controls.Add(new Label { Text = "Yönetici PIN", AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
                var pinKutusu = new TextBox { Width = 160, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 12) }; akis.Controls.Add(pinKutusu);
                akis.Controls.Add(new Label { Text = "Kurulumdan sonraki ilk girişte yönetici PIN'i 1234'tür. Bu bilgisayar sunucuysa adres değişmez.", AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Color.DimGray, Padding = new Padding(0, 6, 0, 0) });
                var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                var tamam = new Button { Text = "Aktar", Width = 110, Height = 32, DialogResult = DialogResult.OK };
                var vazgec = new Button { Text = "Vazgeç", Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
                alt.Controls.Add(tamam); alt.Controls.Add(vazgec);
                f.Controls.Add(akis); f.Controls.Add(alt); f.AcceptButton = tamam; f.CancelButton = vazgec;
                f.Shown += (s, e) => { f.Activate(); pinKutusu.Focus(); };
                // Cancelling, or leaving the address blank, returns null, which Send treats as
                // cancellation.
                if (f.ShowDialog() != DialogResult.OK || adresKutusu.Text.Trim().Length == 0) return null;
                return Tuple.Create(adresKutusu.Text.Trim(), pinKutusu.Text.Trim());
            }
        }

        /// <summary>
        /// Non-modal waiting window. The caller must close it, which is why every use sits in a
        /// try/finally.
        /// </summary>
        static Form Bekle(string metin)
        {
            var f = new Form { Text = "MimeroPOS · Aktarım", StartPosition = FormStartPosition.CenterScreen, Size = new Size(460, 150), FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, TopMost = true, ShowInTaskbar = true, Font = new Font("Segoe UI", 10) };
            f.Controls.Add(new Label { Text = metin, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(12) });
            // DoEvents lets the window paint before the caller blocks the UI thread with long
            // work.
            f.Show(); Application.DoEvents(); return f;
        }

        static string Post(string url, string body, string token)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            // 300000 ms is five minutes, both to connect and between reads or writes, for large
            // uploads.
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 300000; req.ReadWriteTimeout = 300000;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            var b = Encoding.UTF8.GetBytes(body); req.ContentLength = b.Length;
            try { using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length); using (var resp = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd(); }
            catch (WebException ex)
            {
                // No response means the server was never reached. The wording "ulaşılamadı" is
                // what Send looks for.
                var resp = ex.Response as HttpWebResponse; if (resp == null) throw new Exception("MimeroPOS'a ulaşılamadı: " + ex.Message);
                // An error response with a JSON "error" field shows that message, unescaped. Any
                // other body shows only the HTTP status code.
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) { var txt = sr.ReadToEnd(); var m = Regex.Match(txt, "\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""); throw new Exception(m.Success ? Regex.Unescape(m.Groups[1].Value) : "HTTP " + (int)resp.StatusCode); }
            }
        }

        sealed class ImportGroup { public string Label; public string[] Tables; public CheckBox Box; }
        /// <summary>
        /// ToString provides the text the CheckedListBox displays.
        /// </summary>
        sealed class ScreenChoice { public long Id; public string Name; public ScreenChoice(long id,string name){Id=id;Name=name;} public override string ToString(){return Name;} }
    }
}
