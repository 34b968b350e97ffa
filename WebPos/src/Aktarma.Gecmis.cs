/*
 * Copies a sales history, given as backup tables of row dictionaries keyed by table name, into the
 * tenant database. Work periods are inserted first, then tickets, and each new id is kept in maps
 * and in samba_imported_* rows. Orders, calculations, payments and ticket entity links are
 * inserted afterwards and find their new ticket id through ticketMap, so these steps must run
 * after the ticket loop. A batch row and a summary object of counts close the import.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Resources;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
namespace WebPos {
    public static partial class Aktarma {
        /// <summary>
        /// entityTypeMap and entityMap are only read here, to move entity links onto already
        /// imported types and entities. An order, calculation or payment whose TicketId has no
        /// ticket row throws PosError 400 and stops the rest of the import, while an unmatched
        /// entity link is only counted.
        /// </summary>
        private static Dictionary<string,object> ImportHistory(TenantDb T,Dictionary<string,object> tb,string sourceKey,string backupId,bool includeCustomers,bool closeOpenTickets,Dictionary<long,long> entityTypeMap,Dictionary<long,long> entityMap) {
            List<Dictionary<string,object>> tickets = Rows(tb,"Tickets"),orders = Rows(tb,"Orders"),payments = Rows(tb,"Payments"),calcs = Rows(tb,"Calculations"),tEntities = Rows(tb,"TicketEntities"),periods = Rows(tb,"WorkPeriods");
            // ToDictionary on Users throws if two rows share an Id, while MenuItems are grouped
            // first so a repeated Id keeps the GroupCode of its first row.
            Dictionary<long,string> users = Rows(tb,"Users").ToDictionary(r => L(r["Id"]), r => S(r["Name"])),menu = Rows(tb,"MenuItems").GroupBy(r => L(r["Id"])).ToDictionary(g => g.Key,g => S(g.First()["GroupCode"]));
            // Links of these entity types get an entity id only when includeCustomers is set.
            HashSet<long> customerEntityTypes = Rows(tb,"EntityTypes").Where(IsCustomerType).Select(r=>L(r["Id"])).ToHashSet();
            Dictionary<long,long> periodMap = new Dictionary<long,long>(),ticketMap = new Dictionary<long,long>(),ticketPeriodMap = new Dictionary<long,long>();
            // Periods go in ascending source Id, so the new ids keep the source order.
            foreach(var old in periods.OrderBy(r=>L(r["Id"]))){
                string start=FieldString(old,"StartDate"),end=FieldString(old,"EndDate");
                // An open period is closed at the latest ticket date on or after its start. With
                // no such ticket, DefaultIfEmpty yields the start itself, re-formatted in the
                // invariant pattern. If the start cannot be parsed and no ticket date parses,
                // newest stays MinValue and end falls back to the raw start string.
                if(end.Length==0){
                    DateTime? startDate=ParseDate(start);
                    DateTime newest=tickets.Select(r=>ParseDate(Field(r,"Date"))).Where(d=>d.HasValue&&(!startDate.HasValue||d.Value>=startDate.Value)).Select(d=>d.Value).DefaultIfEmpty(startDate ?? DateTime.MinValue).Max();
                    end=newest==DateTime.MinValue?start:newest.ToString("yyyy-MM-ddTHH:mm:ss",CultureInfo.InvariantCulture);
                }
                long id=T.Insert("INSERT INTO work_periods(start_at,start_by,end_at,end_by,start_desc,end_desc) VALUES(?,?,?,?,?,?)",
                    start,FieldString(old,"StartByName"),end,FieldString(old,"EndByName"),FieldString(old,"StartDescription"),FieldString(old,"EndDescription"));
                long source=L(old["Id"]);periodMap[source]=id;T.Run("INSERT INTO samba_imported_periods(source_key,source_id,target_id) VALUES(?,?,?)",sourceKey,source,id);
            }

            var paymentsByTicket=payments.GroupBy(r=>L(r["TicketId"])).ToDictionary(g=>g.Key,g=>g.ToList());
            foreach(var old in tickets.OrderBy(r=>L(r["Id"]))){
                long oldId=L(old["Id"]);DateTime? ticketDate=ParseDate(Field(old,"Date"));
                // A ticket belongs to a period when its date is between start and end, both ends
                // included. An unparseable EndDate counts as open-ended, and this check reads the
                // source EndDate, not the end filled in above. If periods overlap, the one with
                // the latest start wins. A ticket without a parseable date gets no period.
                var period=periods.Where(r=>{var s=ParseDate(Field(r,"StartDate"));var e=ParseDate(Field(r,"EndDate"));return ticketDate.HasValue&&s.HasValue&&ticketDate.Value>=s.Value&&(!e.HasValue||ticketDate.Value<=e.Value);}).OrderByDescending(r=>ParseDate(Field(r,"StartDate"))).FirstOrDefault();
                // 0 marks a ticket with no work period, both here and in its payments' wp_id.
                long periodTarget=period==null?0:periodMap.TryGetValue(L(period["Id"]),out long p)?p:0;
                List<Dictionary<string,object>> ticketPayments=paymentsByTicket.ContainsKey(oldId)?paymentsByTicket[oldId]:new List<Dictionary<string,object>>();
                // The paid column is rebuilt from the payment rows, while total and remaining are
                // copied from the source unchanged. For example, payments of 30 and 20 give paid
                // 50, whatever the source stored.
                double paymentTotal=ticketPayments.Sum(r=>D(Field(r,"Amount"))),total=D(Field(old,"TotalAmount")),remaining=D(Field(old,"RemainingAmount"));
                // active is what gets written to is_closed, so with closeOpenTickets every open
                // ticket is stored as closed.
                bool closed=B(Field(old,"IsClosed")),active=closed || closeOpenTickets;
                // A closed ticket closes at its last payment. An open ticket that is being closed
                // uses its last order date, or its own date if that is empty. Otherwise closed_at
                // stays empty.
                string closeDate = closed ? FieldString(old,"LastPaymentDate")
                    : !closeOpenTickets ? ""
                    : FieldString(old,"LastOrderDate").Length>0 ? FieldString(old,"LastOrderDate") : FieldString(old,"Date");

                long target=T.Insert(@"INSERT INTO tickets(number,ticket_type_id,department_id,wp_id,date,last_order_date,last_payment_date,last_modified_user,
                    is_closed,is_locked,plain_sum,total,paid,remaining,note,tags,states,version,created_by,closed_at)
                    VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                    L(Field(old,"TicketNumber")),L(Field(old,"TicketTypeId")),L(Field(old,"DepartmentId")),periodTarget,FieldString(old,"Date"),FieldString(old,"LastOrderDate"),FieldString(old,"LastPaymentDate"),
                    FieldString(old,"LastModifiedUserName"),active?1:0,B(Field(old,"IsLocked"))?1:0,D(Field(old,"TotalAmountPreTax")),total,paymentTotal,remaining,FieldString(old,"Note"),ImportedStates(Field(old,"TicketTags"),true),ImportedStates(Field(old,"TicketStates"),false),
                    L(Field(old,"TicketVersion")),FieldString(old,"CreatedUserName"),closeDate);
                // ticketPeriodMap gives payments the same work period as their ticket.
                ticketMap[oldId]=target;ticketPeriodMap[oldId]=periodTarget;
                T.Run("INSERT INTO samba_imported_tickets(source_key,source_id,target_id) VALUES(?,?,?)",sourceKey,oldId,target);
            }
            int imported=0;
            foreach(var old in orders.OrderBy(r=>L(r["Id"]))){
                if(!ticketMap.TryGetValue(L(old["TicketId"]),out long t)) throw new PosError(400,"Satış geçmişinde bulunmayan adisyona bağlı sipariş var.");
                // An order whose menu item is unknown gets an empty group code.
                long menuId=L(Field(old,"MenuItemId"));string group=menu.TryGetValue(menuId,out string g)?g:"";
                T.Insert(@"INSERT INTO orders(ticket_id,menu_item_id,name,portion,price,qty,price_tag,calculate_price,decrease_inventory,locked,
                    order_number,group_code,tags,states,note,user,date) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                    t,menuId,FieldString(old,"MenuItemName"),FieldString(old,"PortionName"),D(Field(old,"Price")),D(Field(old,"Quantity")),FieldString(old,"PriceTag"),B(Field(old,"CalculatePrice"))?1:0,B(Field(old,"DecreaseInventory"))?1:0,B(Field(old,"Locked"))?1:0,L(Field(old,"OrderNumber")),group,ImportedOrderTags(old),ImportedStates(Field(old,"OrderStates"),false),FieldString(old,"Tag"),FieldString(old,"CreatingUserName"),FieldString(old,"CreatedDateTime"));
                imported++;
            }
            int importedCalcs=0;
            // Calculations are inserted in their Order value, which is also stored as sort.
            foreach(var old in calcs.OrderBy(r=>L(r["Order"]))){
                if(!ticketMap.TryGetValue(L(old["TicketId"]),out long t)) throw new PosError(400,"Satış geçmişinde bulunmayan adisyona bağlı hesaplama var.");
                T.Run("INSERT INTO calculations(ticket_id,calc_type_id,name,method,amount,calc_amount,decrease,use_plain_sum,sort) VALUES(?,?,?,?,?,?,?,?,?)",
                    t,L(Field(old,"CalculationTypeId")),FieldString(old,"CalculationType","Name"),L(Field(old,"CalculationType")),D(Field(old,"Amount")),D(Field(old,"CalculationAmount")),B(Field(old,"DecreaseAmount"))?1:0,B(Field(old,"UsePlainSum"))?1:0,L(Field(old,"Order")));
                importedCalcs++;
            }
            int importedPayments=0;
            foreach(var old in payments.OrderBy(r=>L(r["Id"]))){
                if(!ticketMap.TryGetValue(L(old["TicketId"]),out long t)) throw new PosError(400,"Satış geçmişinde bulunmayan adisyona bağlı ödeme var.");
                // The name from the Users table is preferred, and the payment's own UserName is
                // used when the UserId is unknown.
                long userId=L(Field(old,"UserId"));string userName=users.TryGetValue(userId,out string u)?u:FieldString(old,"UserName");
                T.Insert("INSERT INTO payments(ticket_id,payment_type_id,name,amount,tendered,date,user,wp_id) VALUES(?,?,?,?,?,?,?,?)",
                    t,L(Field(old,"PaymentTypeId")),FieldString(old,"Name"),D(Field(old,"Amount")),D(Field(old,"TenderedAmount")),FieldString(old,"Date"),userName,ticketPeriodMap[L(old["TicketId"])]);
                importedPayments++;
            }
            int importedEntities=0,unmatchedEntities=0;
            // Unlike the other loops, links are processed in source order.
            foreach(var old in tEntities){
                if(!ticketMap.TryGetValue(L(Field(old,"Ticket_Id")),out long t)){unmatchedEntities++;continue;}
                long oldType=L(Field(old,"EntityTypeId"));
                // A type missing from entityTypeMap keeps its old id. entityTarget stays 0 when
                // the type is an excluded customer type or the entity is not in entityMap.
                long type=entityTypeMap.TryGetValue(oldType,out long mapped)?mapped:oldType;long oldEntity=L(Field(old,"EntityId")),entityTarget=0;
                if(includeCustomers || !customerEntityTypes.Contains(oldType))entityMap.TryGetValue(oldEntity,out entityTarget);
                object custom=Field(old,"EntityCustomData");string customData="{}";
                // Custom data that parses is written back re-serialized. Empty or unparseable data
                // is stored as "{}", and the parse error is swallowed.
                if(custom!=null && S(custom).Length>0){
                    try{customData=Alfa.J.Str(Alfa.J.Parse(S(custom)));}catch { }
                }
                T.Run("INSERT INTO ticket_entities(ticket_id,type_id,entity_id,name,custom) VALUES(?,?,?,?,?)",
                    t,type,entityTarget,FieldString(old,"EntityName"),customData);
                importedEntities++;
            }
            // The batch row records counts for tickets, orders and payments only.
            T.Run("INSERT INTO samba_import_batches(source_key,backup_id,source,imported_at,ticket_count,order_count,payment_count) VALUES(?,?,?,?,?,?,?)",sourceKey,backupId,"SambaPOS 5",Schema.Now(),tickets.Count,imported,importedPayments);
            // Open tickets are reported as archived only when closeOpenTickets turned them into
            // closed tickets, and otherwise the count is 0.
            return Alfa.J.Obj("Geçmiş adisyon",tickets.Count,"Arşivlenen açık adisyon",closeOpenTickets ? tickets.Count(r=>!B(Field(r,"IsClosed"))) : 0,"Geçmiş sipariş",imported,"Geçmiş ödeme",importedPayments,"Geçmiş hesaplama",importedCalcs,"Geçmiş varlık bağlantısı",importedEntities,"Eşleşmeyen eski varlık bağlantısı",unmatchedEntities,"Geçmiş çalışma dönemi",periodMap.Count);
        }
    }
}
