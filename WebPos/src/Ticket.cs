/*
 * Plain mutable models of a ticket and its order lines, payments, calculations, linked entities,
 * tags and states. The only logic is order pricing and name-keyed state lookup. TOrder derives its
 * total from its own price, quantity and tags; nothing here computes the ticket-level PlainSum,
 * Sum, Paid or Remaining. Both classes keep states as a list in which SetState leaves at most one
 * entry per name, so State can read the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebPos {
    // Adisyon modeli: tickets / orders / payments / calculations / ticket_entities satırları.
    // Durum ve etiketler JSON olarak saklanır ({"s","v","sv"}; sipariş etiketlerinde "Tag").
    public class StateV { public string S = ""; public string V = ""; public string SV = ""; }
    /// <summary>
    /// Qty defaults to 1, so a tag's Price is added once per unit of the order unless a tag
    /// quantity is set.
    /// </summary>
    public class TagV { public string TagName = ""; public string Tag = ""; public double Price; public double Qty = 1; }
    public class TEnt { public long TypeId; public string TypeName = ""; public long EntityId; public string Name = ""; public string Custom = ""; }
    public class TPay { public long Id; public long TypeId; public string Name = ""; public double Amount; public double Tendered; public string Date = ""; public string User = ""; }
    public class TCalc { public long Id; public long TypeId; public string Name = ""; public int Method; public double Amount; public bool Decrease; public bool UsePlainSum; public int Sort; public double CalcAmount; }

    public class TOrder {
        public long Id, MenuItemId;
        public string Name = "", Portion = "", PriceTag = "", GroupCode = "", Note = "", User = "", Date = "";
        public double Price, Qty = 1;
        public bool CalculatePrice = true, DecreaseInventory = true, Locked;
        public int OrderNumber;
        public List<TagV> Tags = new List<TagV>();
        public List<StateV> States = new List<StateV>();
        // Price = porsiyon birim fiyatı; UnitPrice = etiket fiyatları dahil; ikram/iptal satırı 0 tutar.
        public double UnitPrice { get { return Price + Tags.Sum(x => x.Price * x.Qty); } }
        /// <summary>
        /// Total is UnitPrice × Qty rounded to two decimals with halves away from zero, and 0
        /// whenever CalculatePrice is false. Example: Price 12.5 with one tag of Price 2 and Qty
        /// 1.5 gives UnitPrice 15.5, and with Qty 3 the total is 46.5.
        /// </summary>
        public double Total { get { return CalculatePrice ? Math.Round(UnitPrice * Qty, 2, MidpointRounding.AwayFromZero) : 0; } }
        public string State(string name) { var s = States.FirstOrDefault(x => x.S == name); return s == null ? "" : s.V; }
        public void SetState(string name, string value, string stateValue = "") {
            // Every entry with this name is removed first, which keeps names unique. A null or
            // empty value therefore just clears the state, and a null stateValue is stored as an
            // empty string.
            States.RemoveAll(x => x.S == name);
            if (!string.IsNullOrEmpty(value)) States.Add(new StateV { S = name, V = value, SV = stateValue ?? "" });
        }
    }

    public class Ticket {
        public long Id, Number, TypeId, DepartmentId, WpId;
        public int Version;
        public string Date = "", LastOrderDate = "", LastPaymentDate = "", LastModifiedUser = "", CreatedBy = "", ClosedAt = "", Note = "";
        public bool IsClosed, IsLocked;
        public double PlainSum, Sum, Paid, Remaining;          // Adisyon.Recalc doldurur
        public List<TOrder> Orders = new List<TOrder>();
        public List<TPay> Payments = new List<TPay>();
        public List<TCalc> Calcs = new List<TCalc>();
        public List<TEnt> Entities = new List<TEnt>();
        public List<StateV> Tags = new List<StateV>();
        public List<StateV> States = new List<StateV>();
        public string State(string name) { var s = States.FirstOrDefault(x => x.S == name); return s == null ? "" : s.V; }
        /// <summary>
        /// Follows the same replace-then-add rule as TOrder.SetState, but the SV part is always
        /// left empty.
        /// </summary>
        public void SetState(string name, string value) {
            States.RemoveAll(x => x.S == name);
            if (!string.IsNullOrEmpty(value)) States.Add(new StateV { S = name, V = value });
        }
    }
}
