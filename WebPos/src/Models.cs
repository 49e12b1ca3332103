/*
 * Models a ticket and its orders, calculations, payments, entities, tags and states. An order's
 * money values build on each other: UnitPrice adds tag prices to the base price, Value multiplies
 * by quantity, and Total can zero the line. Order and ticket states are lists of name/value pairs
 * that SetState keeps to one entry per name, and State reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebPos {
    public class TagV { public string TagName = "", Tag = ""; public double Price; public bool AddToPrice; public double Qty = 1; }
    public class StateV { public string S = "", V = "", SV = ""; }

    public class TOrder {
        public long Id, MenuItemId;
        public string Tmp = "", Name = "", Portion = "Normal", PriceTag = "";
        public string GroupCode = "";
        public string Note = "", User = "", Date = "";
        public double Qty = 1, Price;          // Price = base unit price (tag sum adds on top)
        public bool Locked;
        public bool CalculatePrice = true;            // false = line total counts as 0
        public bool DecreaseInventory = true;
        public List<TagV> Tags = new List<TagV>();
        public List<StateV> States = new List<StateV>();
        public int OrderNumber;

        /// <summary>
        /// Each tag adds its price times its own quantity; for example, base 10 with tags 2×1 and
        /// 1.5×2 gives 15, and Qty 3 then gives Value 45.
        /// </summary>
        public double UnitPrice { get { return Price + Tags.Sum(x => x.Price * x.Qty); } }
        public double Value { get { return UnitPrice * Qty; } }
        /// <summary>
        /// With CalculatePrice false the line still reports a Value but contributes 0 here.
        /// </summary>
        public double Total { get { return CalculatePrice ? Value : 0; } }
        /// <summary>
        /// An absent state name reads as an empty string, the same as a state that was cleared.
        /// </summary>
        public string State(string s) { var x = States.FirstOrDefault(y => y.S == s); return x == null ? "" : x.V; }
        public void SetState(string s, string v, string sv) {
            // Removing every entry with this name first keeps at most one entry per state name. A
            // null or empty v therefore just clears the state, and a null sv is stored as "".
            States.RemoveAll(y => y.S == s);
            if (!string.IsNullOrEmpty(v)) States.Add(new StateV { S = s, V = v, SV = sv ?? "" });
        }
    }

    public class TCalc { public long TypeId; public string Name = ""; public int Method; public double Amount, CalcAmount; public bool Decrease; public bool UsePlain; public int Sort; }
    public class TPay { public long Id, TypeId; public string Name = "", Date = "", User = ""; public double Amount, Tendered; }
    public class TEnt { public long TypeId, EntityId; public string TypeName = "", Name = "", Custom = "{}"; }

    public class Ticket {
        public long Id, Number, TypeId, DepartmentId, WpId;
        public string Date = "", LastOrderDate = "";
        public string LastPaymentDate = "", LastUser = "";
        public string CreatedBy = "", ClosedAt = "", Note = "";
        public bool IsClosed, IsLocked;
        public int Version;
        public double PlainSum;
        public double Sum, Paid, Remaining;
        public List<StateV> Tags = new List<StateV>();
        public List<StateV> States = new List<StateV>();
        public List<TEnt> Entities = new List<TEnt>();
        public List<TOrder> Orders = new List<TOrder>();
        public List<TCalc> Calcs = new List<TCalc>();
        public List<TPay> Payments = new List<TPay>();
        public string State(string s) { var x = States.FirstOrDefault(y => y.S == s); return x == null ? "" : x.V; }
        /// <summary>
        /// Works like TOrder.SetState, except that no sub-value is taken, so SV stays empty.
        /// </summary>
        public void SetState(string s, string v) { States.RemoveAll(y => y.S == s); if (!string.IsNullOrEmpty(v)) States.Add(new StateV { S = s, V = v }); }
    }
}
