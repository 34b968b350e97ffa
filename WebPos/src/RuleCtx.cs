/*
 * Holds one rule run's shared state: the tenant database, session and ticket, flags the rules set
 * for the caller, and lists that collect selected orders, UI messages, log lines and prints.
 */
using System.Collections.Generic;
using Alfa;

namespace WebPos {
    // Kural yürütme için ortak bağlam.
    public class RuleCtx {
        public TenantDb Db;
        public Session S;
        public Ticket T;
        public int Depth;
        public bool MutfakYok;
        public bool CloseRequested;
        public bool PaymentRequested;
        public bool TasksChanged;
        public bool Loaded;
        /// <summary>
        /// The type argument is written last, so it replaces any "type" key among the pairs.
        /// </summary>
        public void UiAdd(string type, params object[] kv) { var o = J.Obj(kv); o["type"] = type; Ui.Add(o); }
        public List<TOrder> Selected = new List<TOrder>();
        public List<object> Ui = new List<object>();
        public List<string> Log = new List<string>();
        public List<string> Prints = new List<string>();
    }
}
