/*
 * Imports a parsed backup (tb, a map from source table name to row list) into the local database
 * through T, replacing each selected area of local configuration. It refuses to run while tickets
 * are open. In nativeUi mode it first empties every configuration, entity and history table, skips
 * the raw-row copy and builds local screens instead of the source screens. Each selected area is
 * emptied first, and its target tables are then filled, mostly with the source ids kept. The
 * EntityTypes step fills entityTypeMap and entityMap, which the Departments step, the native
 * screen builder and ImportHistory read afterwards, so that step must run before them. Counts and
 * notes for the summary go into sum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using Alfa;

namespace WebPos
{
    public static partial class Aktarma
    {
        private sealed partial class SambaAktarimi
        {
            public int AktarimiYap()
            {
                // The check runs before anything is deleted, so a refused import leaves the
                // database untouched; the message carries the count of tickets with is_closed=0.
                var acikAdisyon = T.Get("SELECT COUNT(*) AS n FROM tickets WHERE is_closed=0"); if (L(acikAdisyon["n"]) > 0) throw new PosError(409, "Açık adisyonlar var (" + L(acikAdisyon["n"]) + "). İçe aktarmadan önce kapatın.");
                // In nativeUi mode each table in this list is emptied regardless of which source
                // tables were selected. This includes the import-tracking tables, so history is
                // then imported as if for the first time.
                if (nativeUi) foreach (string silinecekTablo in new[] { "ticket_entities", "payments", "calculations", "orders", "tickets", "tasks", "entity_states", "screen_entities", "entity_screens", "entities", "entity_types", "tag_maps", "tags", "tag_groups", "ticket_tag_groups", "calc_selectors", "calc_types", "payment_types", "states", "departments", "ticket_types", "sm_items", "sm_categories", "screen_menus", "portions", "portion_prices", "menu_items", "work_periods", "samba_cfg", "samba_imported_tickets", "samba_imported_periods", "samba_import_batches" }) T.Run("DELETE FROM " + silinecekTablo);
                int hamSatirSayisi = 0;
                // Raw copying happens only outside nativeUi and only when ham is set; otherwise an
                // empty dictionary is walked and hamSatirSayisi stays 0.
                foreach (var tab in (nativeUi || !ham) ? new Dictionary<string, object>() : tb)
                {
                    if (!TableSelected(selected, tab.Key)) continue;
                    // Earlier raw rows of this table are dropped first, so the stored set matches
                    // the backup instead of accumulating across imports.
                    T.Run("DELETE FROM samba_cfg WHERE tbl=?", tab.Key);
                    int ord = 0;
                    foreach (var d in J.LL(tab.Value).Select(x => J.DD(x)))
                    {
                        // Rows with an Id keep it; rows without one are numbered from ord in
                        // backup order, e.g. three Id-less rows become 1, 2 and 3.
                        long id = J.Has(d, "Id") ? L(d["Id"]) : ++ord;
                        T.Upsert("samba_cfg", new[] { "tbl", "id" }, new[] { "tbl", "id", "data" }, tab.Key, id, J.Str(d));
                        hamSatirSayisi++; }
                }
                sum["Ham ayar satırı"] = hamSatirSayisi;
                if (!nativeUi && TableSelected(selected, "ProgramSettingValues")) { int ps = ProgramAyarlari(T, tb, true); if (ps > 0) sum["Program ayarı"] = ps; }
                if (nativeUi) sum["Yerel ekran modu"] = "MimeroPOS yerel ekranları; SambaPOS kuralları ve panoları kullanılmadı";
                // All deletes for the selected areas run before any insert, so child tables
                // (portions, prices, screen items) are cleared together with their parents.
                if (TableSelected(selected, "MenuItems"))
                {
                    foreach (string tbl in new[] { "menu_items", "portions", "portion_prices", "screen_menus", "sm_categories", "sm_items" }) T.Run("DELETE FROM " + tbl);
                }
                if (TableSelected(selected, "OrderTagGroups"))
                {
                    foreach (string tbl in new[] { "tag_groups", "tags", "tag_maps", "ticket_tag_groups" }) T.Run("DELETE FROM " + tbl);
                }
                if (TableSelected(selected, "Departments"))
                {
                    foreach (string tbl in new[] { "ticket_types", "departments", "states" }) T.Run("DELETE FROM " + tbl);
                }
                if (TableSelected(selected, "PaymentTypes")) T.Run("DELETE FROM payment_types");
                if (TableSelected(selected, "CalculationTypes"))
                {
                    foreach (string tbl in new[] { "calc_types", "calc_selectors" }) T.Run("DELETE FROM " + tbl);
                }
                if (TableSelected(selected, "Users"))
                { T.Run("DELETE FROM users"); T.Run("DELETE FROM roles"); }
                if (TableSelected(selected, "MenuItems"))
                {
                    // Source ids are copied unchanged, so portions, screen items and tag maps from
                    // the same backup can reference them without remapping; every item is inserted
                    // as active.
                    foreach (var m in Rows(tb,"MenuItems")) T.Run("INSERT INTO menu_items(id,name,group_code,barcode,tag,active) VALUES(?,?,?,?,?,1)",L(m["Id"]),S(m["Name"]),S(m["GroupCode"]),S(m["Barcode"]),S(m["Tag"]));
                    // portions: multiplier 0 → 1 ; fiyat ve fiyat etiketleri MenuItemPrices'ten
                    var prices=Rows(tb,"MenuItemPrices"); int sort=0;
                    // The base price is the row without a PriceTag, else the first price row,
                    // else 0. A multiplier of 0 is stored as 1, so a portion never zeroes its line
                    // amount. Only price rows with a non-empty PriceTag go to portion_prices.
                    foreach (var p in Rows(tb,"MenuItemPortions")) { long pid=L(p["Id"]); var pr=prices.Where(new PortionMatch{owner=this,pid=pid}.Matches).ToList(); var basic=pr.FirstOrDefault(HasNoPriceTag)??pr.FirstOrDefault(); T.Run("INSERT INTO portions(id,menu_item_id,name,price,multiplier,sort) VALUES(?,?,?,?,?,?)",pid,L(p["MenuItemId"]),S(p["Name"]),basic==null?0.0:D(basic["Price"]),D(p["Multiplier"])==0?1:D(p["Multiplier"]),sort++);
                        // Tagged prices are upserted on (portion_id, price_tag), so two rows with
                        // the same tag for one portion leave the later price.
                        foreach (var pp in pr.Where(HasPriceTag)) T.Upsert("portion_prices",new[]{"portion_id","price_tag"},new[]{"portion_id","price_tag","price"},pid,S(pp["PriceTag"]),D(pp["Price"])); }
                    foreach (var sm in Rows(tb,"ScreenMenus")) T.Run("INSERT INTO screen_menus(id,name) VALUES(?,?)",L(sm["Id"]),S(sm["Name"]));
                    // Header is used as the caption only when it is non-empty and contains no '<';
                    // otherwise Name is used, e.g. a header holding markup falls back to the plain
                    // name. MostUsedItemsCategory becomes the fast flag.
                    foreach (var kat in Rows(tb,"ScreenMenuCategories")) T.Run("INSERT INTO sm_categories(id,menu_id,name,color,sort,columns,fast) VALUES(?,?,?,?,?,?,?)",L(kat["Id"]),L(kat["ScreenMenuId"]),Baslik(S(kat["Header"]).Length>0&&!S(kat["Header"]).Contains("<")?S(kat["Header"]):S(kat["Name"])),Color(kat["MainButtonColor"]),L(kat["SortOrder"]),L(kat["ColumnCount"]),B(kat["MostUsedItemsCategory"])?1:0);
                    // The same header rule as categories applies; the OrderTags text is stored
                    // unchanged as default_tags.
                    foreach (var i in Rows(tb,"ScreenMenuItems")) T.Run("INSERT INTO sm_items(id,category_id,menu_item_id,name,color,sort,auto_select,default_tags) VALUES(?,?,?,?,?,?,?,?)",L(i["Id"]),L(i["ScreenMenuCategoryId"]),L(i["MenuItemId"]),Baslik(S(i["Header"]).Length>0&&!S(i["Header"]).Contains("<")?S(i["Header"]):S(i["Name"])),Color(i["ButtonColor"]),L(i["SortOrder"]),B(i["AutoSelect"])?1:0,S(i["OrderTags"]));
                    // These are source row counts, not counts of rows actually inserted.
                    sum["Ürün"]=Rows(tb,"MenuItems").Count; sum["Menü kategorisi"]=Rows(tb,"ScreenMenuCategories").Count;
                }
                if (TableSelected(selected, "OrderTagGroups"))
                {
                    // Source booleans are stored as 1/0 and ids are copied, so OrderTags and
                    // OrderTagMaps below link to these groups directly.
                    foreach (var g in Rows(tb,"OrderTagGroups")) T.Run("INSERT INTO tag_groups(id,name,color,min_sel,max_sel,free_tagging,add_price_to_order,sort,hidden) VALUES(?,?,?,?,?,?,?,?,?)",L(g["Id"]),S(g["Name"]),Color(g["ButtonColor"]),L(g["MinSelectedItems"]),L(g["MaxSelectedItems"]),B(g["FreeTagging"])?1:0,B(g["AddTagPriceToOrderPrice"])?1:0,L(g["SortOrder"]),B(g["Hidden"])?1:0);
                    foreach (var t in Rows(tb,"OrderTags")) T.Run("INSERT INTO tags(id,group_id,name,price,max_qty,sort) VALUES(?,?,?,?,?,?)",L(t["Id"]),L(t["OrderTagGroupId"]),S(t["Name"]),D(t["Price"]),L(t["MaxQuantity"]),L(t["SortOrder"]));
                    // Maps have no id of their own and keep the source ticket type id as is.
                    foreach (var m in Rows(tb,"OrderTagMaps")) T.Run("INSERT INTO tag_maps(group_id,menu_item_id,group_code,ticket_type_id) VALUES(?,?,?,?)",L(m["OrderTagGroupId"]),L(m["MenuItemId"]),S(m["MenuItemGroupCode"]),L(m["TicketTypeId"]));
                    var tts=Rows(tb,"TicketTags");
                    // DataType 0 gives kind "list" and any other value gives "number". The tags
                    // column joins the group's TicketTags names by SortOrder, e.g. A (sort 2) and
                    // B (sort 1) give "B,A".
                    foreach (var g in Rows(tb,"TicketTagGroups")) T.Run("INSERT INTO ticket_tag_groups(id,name,kind,tags,sort) VALUES(?,?,?,?,?)",L(g["Id"]),S(g["Name"]),L(g["DataType"])==0?"list":"number",string.Join(",",tts.Where(x=>L(x["TicketTagGroupId"])==L(g["Id"])).OrderBy(x=>L(x["SortOrder"])).Select(x=>S(x["Name"]))),L(g["SortOrder"]));
                    sum["Sipariş etiketi grubu"]=Rows(tb,"OrderTagGroups").Count;
                }
                if (TableSelected(selected, "EntityTypes"))
                {
                    var fields = Rows(tb, "EntityCustomFields");
                    // buAktarim holds the local entity ids written during this run. It is passed
                    // to the field builder and tells a customer merged twice in this import apart
                    // from a row that existed before.
                    var buAktarim = new HashSet<long>();
                    // Custom fields become {name,type} objects, the shape the app reads (EntityFieldBuilder).
                    var alanYapici = new EntityFieldBuilder { owner = this, fields = fields, buAktarim = buAktarim };
                    List<object> Alanlar(Dictionary<string, object> et) { return alanYapici.BuildFields(et); }
                    // Existing types are read once and matched in memory; new types are appended
                    // to this list as they are inserted.
                    var eldekiTipler = T.All("SELECT id,name,entity_name FROM entity_types");
                    foreach (var et in Rows(tb, "EntityTypes"))
                    {
                        bool musteri = IsCustomerType(et);
                        // Entity types are matched on name plus entity_name (any case), so existing ids
                        // survive. New ones are added to eldekiTipler so a duplicate later in the
                        // backup reuses them.
                        var mevcut = eldekiTipler.FirstOrDefault(new CustomFieldMatch { builder = alanYapici, owner = this, r = et }.Matches);
                        long sid;
                        if (mevcut != null) sid = L(mevcut["id"]);
                        else
                        {
                            sid = T.Insert("INSERT INTO entity_types(name,entity_name,fields,sort) VALUES(?,?,?,?)", S(et["Name"]), S(et["EntityName"]), J.Str(Alanlar(et)), L(et["SortOrder"]));
                            eldekiTipler.Add(new Dictionary<string, object> { {"id",sid}, {"name",S(et["Name"])}, {"entity_name",S(et["EntityName"])} });
                        }
                        // entityTypeMap links the source type id to the local id for every type,
                        // matched or new; entities, screens and ticket types resolve through it.
                        entityTypeMap[L(et["Id"])]=sid;
                        // A matched type gets fresh fields and sort order, except a customer type
                        // when includeCustomers is false, which keeps its local field list. New
                        // types already got their fields on insert.
                        if (mevcut != null && (includeCustomers || !musteri)) T.Run("UPDATE entity_types SET fields=?,sort=? WHERE id=?", J.Str(Alanlar(et)), L(et["SortOrder"]), sid);
                    }

                    // Source ids of the customer types, used below to send their entities through
                    // the phone-based matching.
                    var musteriTipleri = new HashSet<long>(Rows(tb, "EntityTypes").Where(IsCustomerType).Select(x => L(x["Id"])));
                    // Per local type, a phone-to-entity-id index, loaded on first use by
                    // TelefonDizini and extended as customers are written.
                    var telefonDizini = new Dictionary<long, Dictionary<string, long>>();
                    int numaralı = 0, numarasız = 0, birlesen = 0;
                    // Entities are processed in source Id order, so the earliest record with a
                    // given phone becomes the merge target.
                    foreach (var ent in Rows(tb, "Entities").OrderBy(x => L(x["Id"])))
                    {
                        long eskiTip = L(ent["EntityTypeId"]);
                        long yeniTip;
                        // An entity whose type has no mapping stops the whole import with a 400
                        // error.
                        if (!entityTypeMap.TryGetValue(eskiTip, out yeniTip)) throw new PosError(400, "Varlık türü eşlemesi bulunamadı: " + eskiTip);
                        var ozel = new Dictionary<string, object>();
                        foreach (var kv in OzelAlanlar(ent["CustomData"])) ozel[kv.Key] = kv.Value;
                        long sid;
                        if (musteriTipleri.Contains(eskiTip))
                        {
                            // Coz splits the raw name and custom data into a display name, a phone
                            // list and the remaining custom fields.
                            var cozulen=MusteriAyristir.Coz(S(ent["Name"]),ozel);
                            Dictionary<string,long> dizin;
                            if(!telefonDizini.TryGetValue(yeniTip,out dizin))telefonDizini[yeniTip]=dizin=TelefonDizini(T,yeniTip);
                            sid=0;
                            // A failed TryGetValue writes 0 to sid, so after the loop sid is
                            // non-zero only when some phone was already indexed.
                            foreach(string tel in cozulen.Telefonlar)if(dizin.TryGetValue(tel,out sid))break;
                            if(sid==0){
                                // Without phones, the parsed name is matched; with phones, the raw
                                // name is matched only when AdNumara accepts it, otherwise no name
                                // lookup happens. Ids written in this run are excluded, so two
                                // numberless records with the same name stay separate.
                                string numarasızAd=cozulen.Telefonlar.Count==0?cozulen.Ad:MusteriAyristir.AdNumara(S(ent["Name"]))?S(ent["Name"]):null;
                                if(numarasızAd!=null)sid=T.All("SELECT id FROM entities WHERE type_id=? AND name=? ORDER BY id",yeniTip,numarasızAd).Select(r=>L(r["id"])).FirstOrDefault(v=>!buAktarim.Contains(v));
                            }
                            if(sid==0)sid=T.Insert("INSERT INTO entities(type_id,name,custom,notes,created_at,active) VALUES(?,?,?,?,?,1)",yeniTip,cozulen.Ad,J.Str(cozulen.Ozel),S(ent["Notes"]),Schema.Now());
                            else if(buAktarim.Contains(sid)){
                                birlesen++;
                                var kayıt=T.Get("SELECT name,custom,notes FROM entities WHERE id=?",sid);
                                var eski=J.DD(J.Parse(S(kayıt["custom"]).Length>0?S(kayıt["custom"]):"{}"))??new Dictionary<string,object>();
                                var eskiTel=MusteriAyristir.KayitNumaralari(S(kayıt["name"]),eski);
                                // New fields overwrite old ones only when non-blank or when the
                                // key is new, e.g. stored email "a@x" survives an empty email in
                                // the later record.
                                foreach(var kv in cozulen.Ozel)if(Convert.ToString(kv.Value).Trim().Length>0||!eski.ContainsKey(kv.Key))eski[kv.Key]=kv.Value;
                                // The phones from the stored name and custom data are combined
                                // with the new ones.
                                MusteriAyristir.TelefonlariEkle(eski,eskiTel.Concat(cozulen.Telefonlar));
                                // The stored name is kept unless the parser found a real name in
                                // the new record.
                                string birlesenAd=cozulen.AdBulundu?cozulen.Ad:S(kayıt["name"]);
                                T.Run("UPDATE entities SET name=?,custom=?,notes=? WHERE id=?",birlesenAd,J.Str(eski),S(ent["Notes"]).Length>0?S(ent["Notes"]):S(kayıt["notes"]),sid);
                            }
                            else T.Run("UPDATE entities SET name=?,custom=?,notes=? WHERE id=?",cozulen.Ad,J.Str(cozulen.Ozel),S(ent["Notes"]),sid);
                            // Only unseen numbers are indexed, so a phone keeps pointing at its
                            // first owner.
                            foreach(string tel in cozulen.Telefonlar)if(!dizin.ContainsKey(tel))dizin[tel]=sid;
                            buAktarim.Add(sid);
                            // Customers are counted by whether any phone was parsed.
                            if(cozulen.Telefonlar.Count>0)numaralı++;else numarasız++;
                        }
                        else
                        {
                            // Non-customer entities match on exact type and name; a match has its
                            // custom data and notes replaced, not merged.
                            var mevcut=T.Get("SELECT id FROM entities WHERE type_id=? AND name=?",yeniTip,S(ent["Name"]));
                            if(mevcut==null)sid=T.Insert("INSERT INTO entities(type_id,name,custom,notes,created_at,active) VALUES(?,?,?,?,?,1)",yeniTip,S(ent["Name"]),J.Str(ozel),S(ent["Notes"]),Schema.Now());
                            else{sid=L(mevcut["id"]);T.Run("UPDATE entities SET custom=?,notes=? WHERE id=?",J.Str(ozel),S(ent["Notes"]),sid);}
                        }
                        // entityMap links source to local entity ids for the state import below
                        // and for ImportHistory.
                        entityMap[L(ent["Id"])] = sid;
                    }
                    // The customer counters appear only when at least one customer record was
                    // processed.
                    if(numaralı+numarasız>0){sum["Müşteri (numaralı)"]=numaralı;sum["Müşteri (numarasız: Trendyol vb.)"]=numarasız;if(birlesen>0)sum["Aynı numaralı mükerrer kayıt (birleştirildi)"]=birlesen;}

                    bool samba = T.Setting("samba_ui", "0") == "1";
                    // Screen items name entities: an entity missing from entityMap gives 0 and is left off.
                    if (!nativeUi) foreach (var kv in SambaEkranlariniYaz(T, tb, entityTypeMap, MapEntity, samba)) entityScreenMap[kv.Key] = kv.Value;

                    foreach (var sv in Rows(tb, "EntityStateValues"))
                    {
                        // State rows for entities that were not mapped are skipped.
                        long varlikId; if(!entityMap.TryGetValue(L(sv["EntityId"]), out varlikId))continue;
                        // EntityStates is a JSON array of objects whose S is the state name and V
                        // the value, upserted per entity and state name.
                        foreach(var o in J.LL(J.Parse(S(sv["EntityStates"])))){var d=J.DD(o);T.Upsert("entity_states",new[]{"entity_id","state_name"},new[]{"entity_id","state_name","state"},varlikId,J.S(d,"S"),J.S(d,"V"));}
                    }
                    if(!nativeUi&&entityScreenMap.Count>0){
                        string aktarilanEkranlar=string.Join(",",entityScreenMap.Values);
                        // This runs only when at least one imported screen is a grid screen. Other
                        // open grid screens without a samba_id are then closed with kapali=1, not
                        // deleted, and counted.
                        if(T.Get("SELECT id FROM entity_screens WHERE mode='grid' AND id IN ("+aktarilanEkranlar+")")!=null){
                            var eski=T.All("SELECT id FROM entity_screens WHERE mode='grid' AND IFNULL(samba_id,0)=0 AND IFNULL(kapali,0)=0 AND id NOT IN ("+aktarilanEkranlar+")");
                            foreach(var e in eski)T.Run("UPDATE entity_screens SET kapali=1 WHERE id=?",L(e["id"]));
                            if(eski.Count>0)sum["Kurulum örneği masa ekranı (kapatıldı, silinmedi)"]=eski.Count;
                        }
                        // When the samba_ui setting is "1", OncekiEkranlariGizle hides earlier
                        // screens outside the imported set and returns how many it hid.
                        if(samba){int gizlenen=OncekiEkranlariGizle(T,new HashSet<long>(entityScreenMap.Values));if(gizlenen>0)sum["Önceki ekran (gizlendi, silinmedi)"]=gizlenen;}
                    }
                    sum["Varlık"] = Rows(tb,"Entities").Count;
                    // In nativeUi mode this is a note; the Departments step replaces it with the
                    // real screen count after building the screens.
                    sum["Varlık ekranı"] = nativeUi ? "MimeroPOS yerel ekranları import sonunda kurulur" : (object)entityScreenMap.Count;
                }
                if (TableSelected(selected, "Departments"))
                {
                    var ets = Rows(tb, "EntityTypeAssignments");
                    // The entity_types column takes this ticket type's assignments in SortOrder,
                    // maps them through MapEntityType, keeps those passing IsPositive and joins
                    // them with commas.
                    foreach (var t in Rows(tb,"TicketTypes"))
                        T.Run("INSERT INTO ticket_types(id,name,screen_menu_id,entity_types,sort) VALUES(?,?,?,?,?)",L(t["Id"]),S(t["Name"]),L(t["ScreenMenuId"]),string.Join(",",ets.Where(new TicketTypeMatch{owner=this,r=t}.Matches).OrderBy(SortOrderOf).Select(MapEntityType).Where(IsPositive)),L(t["SortOrder"]));
                    foreach (var d in Rows(tb,"Departments"))
                        T.Run("INSERT INTO departments(id,name,ticket_type_id,sort,price_tag,screen_menu_id) VALUES(?,?,?,?,?,?)",L(d["Id"]),S(d["Name"]),L(d["TicketTypeId"]),L(d["SortOrder"]),S(d["PriceTag"]),L(d["ScreenMenuId"]));
                    sum["Departman"]=Rows(tb,"Departments").Count;
                    foreach (var s in Rows(tb,"States")) T.Run("INSERT INTO states(id,group_name,name,state_type,color) VALUES(?,?,?,?,?)",L(s["Id"]),S(s["GroupName"]),S(s["Name"]),L(s["StateType"]),Color(s["Color"]));
                    if (nativeUi)
                    {
                        // Native screens are built here, after departments and states exist, from
                        // entityTypeMap; the reported count covers the whole entity_screens table.
                        Aktarma.CreateNativeScreens(T, tb, entityTypeMap);
                        sum["Varlık ekranı"] = L(T.Get("SELECT COUNT(*) AS n FROM entity_screens")["n"]);
                    }
                }
                if (TableSelected(selected, "PaymentTypes"))
                {
                    foreach (var p in Rows(tb,"PaymentTypes"))
                    {   string ad = S(p["Name"]).ToLower(new CultureInfo("tr-TR"));
                        T.Run("INSERT INTO payment_types(id,name,color,sort,active,is_cash,account_entity) VALUES(?,?,?,?,1,?,?)",L(p["Id"]),S(p["Name"]),Color(p["ButtonColor"]),L(p["SortOrder"]),(ad.Contains("nakit")||ad.Contains("cash"))?1:0,(ad.Contains("hesab")||ad.Contains("veresiye")||ad.Contains("cari")||ad.Contains("müşteri hesab"))?1:0); } sum["Ödeme tipi"]=Rows(tb,"PaymentTypes").Count;
                }
                if (TableSelected(selected, "CalculationTypes"))
                {
                    foreach (var ct in Rows(tb,"CalculationTypes"))
                        T.Run("INSERT INTO calc_types(id,name,method,amount,max_amount,decrease,use_plain_sum,toggle,sort,perm) VALUES(?,?,?,?,?,?,?,?,?,?)",L(ct["Id"]),S(ct["Name"]),L(ct["CalculationMethod"]),D(ct["Amount"]),D(ct["MaxAmount"]),B(ct["DecreaseAmount"])?1:0,B(ct["UsePlainSum"])?1:0,B(ct["ToggleCalculation"])?1:0,L(ct["SortOrder"]),B(ct["DecreaseAmount"])?"discount":"");
                    var cct = Rows(tb,"CalculationSelectorCalculationTypes");
                    foreach (var cs in Rows(tb,"CalculationSelectors"))
                        T.Run("INSERT INTO calc_selectors(id,name,header,calc_types,sort) VALUES(?,?,?,?,?)",L(cs["Id"]),S(cs["Name"]),S(cs["ButtonHeader"]).Length>0?S(cs["ButtonHeader"]):S(cs["Name"]),string.Join(",",cct.Where(new CalculationSelectorMatch{owner=this,r=cs}.Matches).Select(CalculationTypeIdOf)),L(cs["SortOrder"]));
                    sum["Hesaplama tipi"]=Rows(tb,"CalculationTypes").Count;
                }
                if (TableSelected(selected, "Users"))
                {
                    T.Run("DELETE FROM users");
                    T.Run("DELETE FROM roles");
                    var perms=Rows(tb,"Permissions");
                    // Several source permissions share one local code, e.g. MakePayment and
                    // MakeFastPayment both become "pay"; Distinct later leaves it once.
                    var map=new Dictionary<string,string>{{"MakePayment","pay"},{"MakeFastPayment","pay"},{"MakeDiscount","discount"},{"RoundPayment","discount"},{"ChangeTable","move"},{"MergeTickets","merge"},{"MoveOrders","move"},{"OpenWorkPeriods","workperiod"},{"CloseActiveWorkPeriods","workperiod"},{"CanBrowseReports","reports"},{"DisplayOldTickets","reports"}};
                    // Granted (Value 0) source permission names are reduced to local perm codes;
                    // names not in the map are dropped.
                    foreach (var r in Rows(tb,"UserRoles")){long rid=L(r["Id"]);bool adm=B(r["IsAdmin"]);var assigned=perms.Where(new RolePermissionMatch{owner=this,rid=rid}.Matches).Select(NameOf).Where(map.ContainsKey).Select(new NameMap{owner=this,map=map}.Lookup).Distinct().ToList();
                        // A non-admin role with no mapped permissions gets pay, gift and move;
                        // every non-admin also gets gift; admins get Seed.AllPerms. E.g. a role
                        // granting only MakeDiscount ends up with "discount,gift".
                        if(!adm&&assigned.Count==0)assigned=new List<string>{"pay","gift","move"};
                        if(!adm)assigned.Add("gift");
                        T.Run("INSERT INTO roles(id,name,is_admin,perms) VALUES(?,?,?,?)",rid,S(r["Name"]),adm?1:0,adm?Seed.AllPerms:string.Join(",",assigned.Distinct()));}
                    int n=0;var alinanPinler=new HashSet<string>(StringComparer.Ordinal);
                    foreach(var u in Rows(tb,"Users")){string pin=S(u["PinCode"]);long rid=L(u["UserRole_Id"]);
                        // A user is imported only if the pin is non-empty, differs from the
                        // current user's pin in me, is not already taken in this run and the role
                        // exists; n counts only these.
                        if(pin.Length>0&&(me==null||pin!=S(me["pin"]))&&alinanPinler.Add(pin)&&T.Get("SELECT id FROM roles WHERE id=?",rid)!=null){T.Run("INSERT INTO users(id,name,pin,role_id,active) VALUES(?,?,?,?,1)",L(u["Id"]),S(u["Name"]),pin,rid);n++;} }
                    // The pins taken above are passed on so the admin check can see which ones are
                    // in use.
                    Aktarma.EnsureAdminUser(T, me, alinanPinler);
                    sum["Kullanıcı"] = n;
                }
                // Outside nativeUi, the row counts of these source tables go into the summary for
                // information only.
                if(nativeUi)sum["Eski otomasyon, yazıcı ve özel raporlar"]="Yeni MimeroPOS akışına taşınmadı";else foreach (string t in new[] { "AppRules", "AppActions", "AutomationCommands", "PrinterTemplates", "PrintJobs", "Printers", "Scripts", "CustomReports", "States" }) sum[t] = Rows(tb,t).Count;
                // The printer import runs only when the backup has printer rows; its result
                // entries are copied into the summary.
                if (TableSelected(selected, "Printers")) {if(Rows(tb,"Printers").Count>0)foreach(var kv in YazicilariAktar(T,tb))sum[kv.Key]=kv.Value;}
                if (TableSelected(selected, "Tickets"))
                {
                    // History import receives both maps, so tickets can refer to the local ids of
                    // the types and entities written above.
                    foreach(var kv in ImportHistory(T,tb,sourceKey,backupId,includeCustomers,nativeUi,entityTypeMap,entityMap))sum[kv.Key]=kv.Value;
                }
                // sıra no
                var sayac = Rows(tb,"Numerators").FirstOrDefault(x=>S(x["Name"])=="Adisyon Sayacı") ?? Rows(tb,"Numerators").FirstOrDefault(IsTicketType);
                // The ticket sequence is only raised, never lowered, e.g. local 500 and backup 420
                // leave it at 500.
                if (sayac != null && L(sayac["Number"]) > long.Parse(T.Setting("seq_ticket","0"),CultureInfo.InvariantCulture)) T.SetSetting("seq_ticket", L(sayac["Number"]).ToString(CultureInfo.InvariantCulture));
                T.SetSetting("imported_from", "SambaPOS " + Schema.Now());
                // The built-in sections are seeded only outside nativeUi.
                if (!nativeUi) Seed.YerlesikBolumler(T);
                // The result is always 0; failures leave through PosError exceptions instead.
                return 0; }
        }
    }
}
