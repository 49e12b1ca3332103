/*
 * Holds the mutable state shared while rules run: the ticket, the selected orders, collected UI
 * entries, log and print lines, and request flags.
 */
using System.Collections.Generic;

namespace WebPos
{
    public class RuleCtx
    {
        public TenantDb Db;
        public Session S;
        public Ticket T;
        public List<TOrder> Selected = new List<TOrder>();
        public List<object> Ui = new List<object>();
        public List<string> Log = new List<string>();
        public List<string> Prints = new List<string>();
        public int Depth;
        public bool CloseRequested;
        public bool PaymentRequested;
        public bool TasksChanged;
        public void UiAdd(string type, params object[] kv)
        {
            var d = Alfa.J.Obj(kv);
            // This is set after the caller's pairs are applied, so the type argument decides this
            // key.
            d["type"] = type;
            Ui.Add(d);
        }
    }
}
