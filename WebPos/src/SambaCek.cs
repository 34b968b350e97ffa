/*
 * Pulls customers, menu items and tables from a point-of-sale SQL Server database into the current
 * tenant, either on demand or from a background loop. Per-tenant settings hold the source choice,
 * the manual connection fields, which categories to pull and the interval; Durum reads them for
 * the UI and Ayar writes them. Cek resolves a connection string through Baglanti, reads raw rows
 * with Oku, fingerprints them, and passes them to Aktarma, skipping that step when an automatic
 * run finds the fingerprint unchanged. One static lock allows a single pull at a time across all
 * tenants. Baslat starts one thread that checks every active tenant once a minute and calls Cek
 * when its interval has passed.
 */
using System;using System.Collections.Generic;using System.Data.SqlClient;using System.Globalization;using System.IO;using System.Linq;using System.Net;using System.Security.Cryptography;using System.Text;using System.Text.RegularExpressions;using System.Threading;using Alfa;
// SambaCek — SambaPOS'tan (Microsoft SQL Server) canlı veri çekme.
//   İstek: elle (▶ Şimdi çek) ya da otomatik; en çok ${dk} dakikada bir.
//   Müşteri ve ürünler Aktarma.ImportSamba ile, masalar Aktarma.SambaMasalari ile aktarılır.
namespace WebPos{
public static class SambaCek{
 /// <summary>
 /// Baslat returns early when this is set, so repeated calls do not start a second loop.
 /// </summary>
 static Thread _th;
 /// <summary>
 /// Null and DBNull become an empty string; any other value is formatted with the invariant
 /// culture.
 /// </summary>
 static string S(object o){return o==null||o is DBNull?"":Convert.ToString(o,CultureInfo.InvariantCulture);}
 // SambaPOS/AlfaPOS'un bu bilgisayara kurulu hali: %ProgramData%'daki ayar dosyasındaki bağlantı dizgisi.
 static List<Tuple<string,string,string>> Yerel(){var L=new List<Tuple<string,string,string>>();var pd=Environment.GetEnvironmentVariable("PROGRAMDATA")??"C:\\ProgramData";
   // Each entry is (source id, display name, settings path); the ids match the "samba" and "alfa"
   // values that Ayar accepts.
   foreach(var k in new[]{Tuple.Create("samba","SambaPOS",Path.Combine(pd,"SambaPOS\\SambaPOS5\\SambaSettings.txt")),
                          Tuple.Create("alfa","AlfaPOS",Path.Combine(pd,"AlfaPOS\\AlfaPOS5\\AlfaSettings.txt"))})try{
    // The first ConnectionString element is used, HTML-decoded so escaped characters such as &amp;
    // become literal.
    if(!File.Exists(k.Item3))continue;var mt=Regex.Match(File.ReadAllText(k.Item3),"<ConnectionString>([^<]+)</ConnectionString>");
    if(mt.Success)L.Add(Tuple.Create(k.Item1,k.Item2,WebUtility.HtmlDecode(mt.Groups[1].Value)));
   }catch{}
  return L;}
 // Parola dosyaya düz yazılmaz; bu makineye bağlı koruyoruz.
 static string Koru(string s){return s.Length==0?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s),null,DataProtectionScope.LocalMachine));}
 /// <summary>
 /// Empty input gives an empty string, and so does any decoding or unprotect failure, such as data
 /// protected on another machine; the manual connection then goes out with an empty password.
 /// </summary>
 static string Coz(string s){try{return s.Length==0?"":Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s),null,DataProtectionScope.LocalMachine));}catch{return "";}}
 // Hangi kaynaktan okuyacağız: elle girilen bağlantı ya da yerel bir SambaPOS/AlfaPOS kurulumu.
 static string Baglanti(TenantDb T){var k=T.Setting("samba_cek_kaynak","");
  if(k=="elle"){var sv=T.Setting("samba_cek_sunucu","").Trim();var vt=T.Setting("samba_cek_vt","").Trim();var ku=T.Setting("samba_cek_kullanici","").Trim();
   // A null result makes Cek report that no database was found.
   if(sv.Length==0||vt.Length==0)return null;
   var b=new SqlConnectionStringBuilder{DataSource=sv,InitialCatalog=vt,ConnectTimeout=15};
   // With a user name, SQL authentication is used with the decrypted password; without one,
   // Windows authentication runs under the process account.
   if(ku.Length>0){b.UserID=ku;b.Password=Coz(T.Setting("samba_cek_parola",""));}else b.IntegratedSecurity=true;
   return b.ConnectionString;}
  // For any source other than "elle", the matching local install is used, otherwise the first one
  // found; e.g. source "alfa" with only the first settings file present gives that file's
  // connection string.
  var L=Yerel();var s=L.FirstOrDefault(x=>x.Item1==k)??L.FirstOrDefault();return s==null?null:s.Item3;}
 /// <summary>
 /// Each of these tables is read in full when products are pulled; a missing one is simply skipped.
 /// </summary>
 static readonly string[] MenuTablolari={"MenuItems","MenuItemPortions","MenuItemPrices","MenuItemPriceDefinitions","ScreenMenus","ScreenMenuCategories","ScreenMenuItems"};
 /// <summary>
 /// Static and shared by all tenants, so only one pull runs in the whole process.
 /// </summary>
 static readonly object _kilit=new object();
 // Arayüz için: hangi kaynaklar var, son çekme ne zaman oldu, ne aktardı.
 public static Dictionary<string,object> Durum(TenantDb T){
  var kaynaklar=Yerel().Select(y=>{var b=new SqlConnectionStringBuilder(y.Item3);return J.Obj("id",y.Item1,"ad",y.Item2+" (bu bilgisayar) — "+b.DataSource+" / "+b.InitialCatalog);}).ToList<object>();
  var oz=T.Setting("samba_cek_ozet","");
  return J.Obj("kaynaklar",kaynaklar,"kaynak",T.Setting("samba_cek_kaynak",""),
   "sunucu",T.Setting("samba_cek_sunucu",""),"vt",T.Setting("samba_cek_vt",""),"kullanici",T.Setting("samba_cek_kullanici",""),
   "parolaVar",T.Setting("samba_cek_parola","").Length>0,
   "musteri",T.Setting("samba_cek_musteri","1")=="1","urun",T.Setting("samba_cek_urun","1")=="1","masa",T.Setting("samba_cek_masa","1")=="1",
   "dk",T.Setting("samba_cek_dk","0"),
   "son",T.Setting("samba_cek_son",""),"hata",T.Setting("samba_cek_hata",""),
   "ozet",oz.Length>0?J.Parse(oz):null);}
 public static void Ayar(TenantDb T,Dictionary<string,object> b){
  // Any unknown value is stored as empty, which Baglanti treats as the first local install.
  var k=J.S(b,"kaynak");if(k!=""&&k!="samba"&&k!="alfa"&&k!="elle")k="";
  T.SetSetting("samba_cek_kaynak",k);
  // Manual fields are written only for "elle"; other sources leave the earlier values in place.
  // Each field is trimmed and clipped to 120 characters.
  if(k=="elle"){T.SetSetting("samba_cek_sunucu",J.Clip(J.S(b,"sunucu").Trim(),120));T.SetSetting("samba_cek_vt",J.Clip(J.S(b,"vt").Trim(),120));T.SetSetting("samba_cek_kullanici",J.Clip(J.S(b,"kullanici").Trim(),120));
   if(b.ContainsKey("parola")&&J.S(b,"parola").Length>0)T.SetSetting("samba_cek_parola",Koru(J.S(b,"parola")));}// boşsa var olan parolaya dokunulmaz
  T.SetSetting("samba_cek_musteri",J.IsTrue(b,"musteri")?"1":"0");T.SetSetting("samba_cek_urun",J.IsTrue(b,"urun")?"1":"0");T.SetSetting("samba_cek_masa",J.IsTrue(b,"masa")?"1":"0");
  // Interval rules: non-numeric or negative gives 0 (off), and 1 to 4 is raised to 5; e.g. "3"
  // gives 5, "10" stays 10, "-2" gives 0.
  int d;if(!int.TryParse(J.S(b,"dk"),out d)||d<0)d=0;if(d>0&&d<5)d=5;T.SetSetting("samba_cek_dk",d.ToString(CultureInfo.InvariantCulture));}

 static List<object> Oku(SqlConnection c,string sql){
  var satirlar=new List<object>();
  // Each row becomes a dictionary keyed by column name; slow queries get up to 120 seconds.
  using(var cmd=new SqlCommand(sql,c){CommandTimeout=120})using(var r=cmd.ExecuteReader())while(r.Read()){
   var d=new Dictionary<string,object>();
   for(var i=0;i<r.FieldCount;i++){var v=r.IsDBNull(i)?(object)null:r.GetValue(i);
    // Serileştirmeden önce tarih ISO metne, decimal double'a, Guid metne çevrilir; ikili alanlar atlanır.
    if(v is DateTime)v=((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss");
    else if(v is decimal)v=(double)(decimal)v;
    else if(v is Guid)v=v.ToString();
    else if(v is byte[])v=null;
    // If two columns share a name, the later value replaces the earlier one.
    d[r.GetName(i)]=v;}
   satirlar.Add(d);}
  return satirlar;}
 /// <summary>
 /// OBJECT_ID with type 'U' returns NULL when no such user table exists; a closing bracket in the
 /// name is doubled so it stays inside the quoted identifier.
 /// </summary>
 static bool Var(SqlConnection c,string t){using(var cmd=new SqlCommand("SELECT OBJECT_ID(N'dbo.["+t.Replace("]","]]")+"]', N'U')",c))return !(cmd.ExecuteScalar() is DBNull);}

 /// <param name="elle">Arayüzden basıldıysa değişiklik yoksa da aktarılır; otomatikse aynı veri atlanır.</param>
 public static Dictionary<string,object> Cek(Session s,bool elle){
  var T=s.T;
  bool musteriCek=T.Setting("samba_cek_musteri","1")=="1",urunCek=T.Setting("samba_cek_urun","1")=="1",masaCek=T.Setting("samba_cek_masa","1")=="1";
  // Checked before any connection is opened.
  if(!musteriCek&&!urunCek&&!masaCek)throw new PosError(400,"Müşteriler, ürünler ya da masalardan en az birini seçin.");
  List<object> masaTurleri=new List<object>(),masalar=new List<object>(),yerEkranlari=new List<object>(),yerOgeleri=new List<object>();
  var baglanti=Baglanti(T);
  if(baglanti==null)throw new PosError(400,"SambaPOS veritabanı bulunamadı. SambaPOS başka bilgisayardaysa bağlantıyı elle girin (sunucu, veritabanı, kullanıcı, parola).");
  // A zero timeout means a concurrent call fails at once with 409 instead of waiting.
  if(!Monitor.TryEnter(_kilit,0))throw new PosError(409,"Bir çekme işlemi zaten sürüyor.");
  try{
   var tablolar=new Dictionary<string,object>();var okunanTablolar=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   try{
    using(var c=new SqlConnection(baglanti)){c.Open();
     // Both tables must exist before the database is accepted.
     if(!Var(c,"MenuItems")||!Var(c,"Entities"))throw new PosError(400,"Bağlanılan veritabanı SambaPOS'a benzemiyor (MenuItems / Entities yok).");
     if(urunCek)foreach(var t in MenuTablolari)if(Var(c,t)){tablolar[t]=Oku(c,"SELECT * FROM dbo.["+t+"]");okunanTablolar.Add(t);}
     if(musteriCek){var musteriTurleri=Oku(c,"SELECT * FROM dbo.EntityTypes").Cast<Dictionary<string,object>>().Where(Aktarma.IsCustomerType).ToList();
      // Ids are converted to Int64, so the IN list holds only numbers.
      var inl=string.Join(",",musteriTurleri.Select(x=>Convert.ToInt64(x["Id"],CultureInfo.InvariantCulture)));
      // When there are no customer types, no customer tables are read or marked as read.
      if(inl.Length>0){
       tablolar["EntityTypes"]=musteriTurleri.Cast<object>().ToList();
       tablolar["EntityCustomFields"]=Var(c,"EntityCustomFields")?Oku(c,"SELECT * FROM dbo.EntityCustomFields WHERE EntityTypeId IN ("+inl+")"):new List<object>();
       tablolar["Entities"]=Oku(c,"SELECT * FROM dbo.Entities WHERE EntityTypeId IN ("+inl+")");
       okunanTablolar.Add("EntityTypes");okunanTablolar.Add("EntityCustomFields");okunanTablolar.Add("Entities");}}
     if(masaCek){
      // Table types are non-customer types whose Name or EntityName contains masa, table, oda or
      // room in any case; e.g. a type named "Tables" qualifies.
      masaTurleri=Oku(c,"SELECT * FROM dbo.EntityTypes").Cast<Dictionary<string,object>>().Where(x=>!Aktarma.IsCustomerType(x)&&Regex.IsMatch(Convert.ToString(x["Name"])+" "+Convert.ToString(x["EntityName"]),"masa|table|oda|room",RegexOptions.IgnoreCase)).Cast<object>().ToList();
      var mIn=string.Join(",",masaTurleri.Cast<Dictionary<string,object>>().Select(x=>Convert.ToInt64(x["Id"],CultureInfo.InvariantCulture)));
      if(mIn.Length>0){
       masalar=Oku(c,"SELECT * FROM dbo.Entities WHERE EntityTypeId IN ("+mIn+")");
       // Only screens with DisplayMode 0 for those types are read, and screen items are then
       // limited to those screens.
       if(Var(c,"EntityScreens"))yerEkranlari=Oku(c,"SELECT * FROM dbo.EntityScreens WHERE DisplayMode=0 AND EntityTypeId IN ("+mIn+")");
       var ekIn=string.Join(",",yerEkranlari.Cast<Dictionary<string,object>>().Select(x=>Convert.ToInt64(x["Id"],CultureInfo.InvariantCulture)));
       if(ekIn.Length>0&&Var(c,"EntityScreenItems"))yerOgeleri=Oku(c,"SELECT * FROM dbo.EntityScreenItems WHERE EntityScreenId IN ("+ekIn+")");}}}
   }catch(SqlException e){throw new PosError(400,"SambaPOS veritabanına bağlanılamadı: "+e.Message);}
   // The three flags are part of the hash, so changing the selection forces an import even when
   // the data is the same.
   string iz;using(var sha=SHA256.Create()){var h=sha.ComputeHash(Encoding.UTF8.GetBytes(J.Str(tablolar)+J.Str(masalar)+J.Str(yerEkranlari)+J.Str(yerOgeleri)+"|"+(musteriCek?1:0)+(urunCek?1:0)+(masaCek?1:0)));
    iz=string.Concat(h.Select(x=>x.ToString("x2")));}
   // An unchanged automatic run clears the error but leaves samba_cek_son alone; Baslat updates
   // it.
   if(!elle&&iz==T.Setting("samba_cek_iz","")){T.SetSetting("samba_cek_hata","");return J.Obj("ok",true,"degisiklik",false);}
   var aktarimOzeti=okunanTablolar.Count>0?Aktarma.ImportSamba(s,tablolar,okunanTablolar,true,false,"",null,false):new Dictionary<string,object>();
   var ozet=new Dictionary<string,object>();
   // Only summary entries whose keys start with these prefixes are kept.
   foreach(var kv in aktarimOzeti)if(Regex.IsMatch(kv.Key,"^(Müşteri|Aynı numaralı|Ürün|Menü kategorisi)"))ozet[kv.Key]=kv.Value;
   if(masaCek&&masaTurleri.Count>0)foreach(var kv in Aktarma.SambaMasalari(T,masaTurleri,masalar,yerEkranlari,yerOgeleri))ozet[kv.Key]=kv.Value;
   if(urunCek)ozet["Porsiyon"]=J.LL(J.Get(tablolar,"MenuItemPortions")).Count;
   // The fingerprint is stored only after the import succeeds, so a failed run is tried again next
   // time.
   T.SetSetting("samba_cek_iz",iz);T.SetSetting("samba_cek_son",Schema.Now());T.SetSetting("samba_cek_ozet",J.Str(ozet));T.SetSetting("samba_cek_hata","");
   Kural.Invalidate(T.Code);Hub.Publish(T.Code,"config",J.Obj("table","*"));// listeler açık istemcilerde kendiliğinden yenilensin
   Log.Write("[sambacek] "+T.Code+(elle?" (elle)":" (otomatik)")+": "+J.Str(ozet));
   return J.Obj("ok",true,"degisiklik",true,"ozet",ozet);
  }catch(Exception e){if(!(e is PosError) || ((PosError)e).Status!=409) try{T.SetSetting("samba_cek_hata",Schema.Now()+" "+e.Message);}catch{}throw;}
  finally{if(Monitor.IsEntered(_kilit))Monitor.Exit(_kilit);}
 }
 /// <summary>Her etkin kiracı için ayarlanan dakika aralığıyla otomatik çekme; aralık 0 ise o kiracıda çalışmaz.</summary>
 public static void Baslat(){if(_th!=null)return;_th=new Thread(()=>{Thread.Sleep(30000);while(true){
  // Inactive tenants, and tenants with an interval of 0 or an unparsable one, are skipped.
  try{foreach(var t in Tenants.List().Where(x=>Convert.ToInt64(x["active"])==1)){try{var T=Tenants.Open(Convert.ToString(t["code"]));int dk;if(!int.TryParse(T.Setting("samba_cek_dk","0"),out dk)||dk<=0)continue;
    // An unparsable last time means the tenant runs now; e.g. with dk=15 and the last pull 10
    // minutes ago, it is skipped.
    DateTime son;if(DateTime.TryParse(T.Setting("samba_cek_son",""),CultureInfo.InvariantCulture,DateTimeStyles.None,out son)&&(DateTime.Now-son).TotalMinutes<dk)continue;
    // The pull acts as the lowest-id active admin; a tenant with none is skipped.
    var ad=T.Get("SELECT u.id,u.name,u.role_id FROM users u JOIN roles r ON r.id=u.role_id WHERE r.is_admin=1 AND u.active=1 ORDER BY u.id LIMIT 1");if(ad==null)continue;
    var s=new Session{T=T,UserId=Convert.ToInt64(ad["id"]),UserName=S(ad["name"])+" (otomatik)",RoleId=Convert.ToInt64(ad["role_id"]),Admin=true,Exp=DateTime.UtcNow.AddHours(1)};
    var r=Cek(s,false);if(!J.IsTrue(r,"degisiklik"))T.SetSetting("samba_cek_son",Schema.Now());// değişiklik varsa Cek kendi yazdı
   }catch(Exception e){Log.Write("[sambacek] otomatik: "+e.Message);}}
  }catch{}
  // Rounds run 60 seconds apart, so a pull can start up to about a minute after its interval ends;
  // as a background thread, it does not keep the process alive.
  Thread.Sleep(60000);}}){IsBackground=true,Name="sambacek"};_th.Start();}
}}
