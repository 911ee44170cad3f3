// Stand-in for the platform: the posting services of the goods receipt, the return to factory and the stock adjustment, the plan's header, and the bill totals.
using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>Goods receipt: review (chk_sure), post (sure, into the stock of its depot) and their undoing.</summary>
    public class DSIndepot : DSStockBill
    {
        public DSIndepot(CloudParams param)
            : base(param, "u_indepot", 1)
        {
        }
    }

    /// <summary>Return to factory: as the goods receipt, but posting takes its lines out of the stock of its depot.</summary>
    public class DSOutdepot : DSStockBill
    {
        public DSOutdepot(CloudParams param)
            : base(param, "u_outdepot", -1)
        {
        }
    }

    /// <summary>A bill whose posting moves stock: sign 1 adds its lines to the stock of its depot, -1 takes them out.</summary>
    public class DSStockBill
    {
        readonly CloudParams param;
        readonly string table;
        readonly int sign;

        protected DSStockBill(CloudParams param, string table, int sign)
        {
            this.param = param;
            this.table = table;
            this.sign = sign;
        }

        public void Chksure(DbBase db, string id, DateTime date, string comment)
        {
            Change(db, id, true, 1, date, comment, "单据已复核，不允许再次复核！");
        }

        public void Sure(DbBase db, string id, DateTime date, string comment)
        {
            Change(db, id, false, 1, date, comment, "单据已登账，不允许再次登账！");
            DAFormTables.AddStock(db, table, id, sign);
        }

        public void UnChksure(DbBase db, string id)
        {
            Change(db, id, true, 0, DateTime.Now, "", "单据没有复核，不允许反复核！");
        }

        public void Unsure(DbBase db, string id)
        {
            Change(db, id, false, 0, DateTime.Now, "", "单据没有登账，不允许反登账！");
            DAFormTables.AddStock(db, table, id, -sign);
        }

        /// <summary>Refuses a change to the state the bill already has.</summary>
        void Change(DbBase db, string id, bool approve, int value, DateTime date, string comment, string refused)
        {
            var bill = db.QueryItem($"SELECT chk_sure, sure FROM {table} WHERE id = @id", new { id });
            if (bill.IsEmpty())
            {
                throw new ResultException("单据不存在，不允许此操作！");
            }
            if (bill.GetInt32(approve ? "chk_sure" : "sure") == value)
            {
                throw new ResultException(refused);
            }
            DAFormTables.SetState(db, table, id, approve, value, date, param.Context.UserName, comment);
        }
    }

    /// <summary>Stock adjustment (u_inventory): posting puts its lines into the stock of its depot.</summary>
    public class DSInventory
    {
        readonly CloudParams param;

        public DSInventory(CloudParams param)
        {
            this.param = param;
        }

        public void Sure(DbBase db, string id, DateTime date, string comment)
        {
            if (db.ExistsSql("SELECT 1 FROM u_inventory WHERE id = @id AND sure = 1", new { id }))
            {
                throw new ResultException("单据已登账，不允许再次登账！");
            }
            DAFormTables.SetState(db, "u_inventory", id, false, 1, date, param.Context.UserName, comment);
            DAFormTables.AddStock(db, "u_inventory", id, 1);
        }
    }
}

namespace Cloud.DataService.BusinessLogic
{
    /// <summary>The product plan's header (u_plan).</summary>
    public class DSPlan
    {
        readonly CloudParams param;

        public DSPlan(CloudParams param)
        {
            this.param = param;
        }

        /// <summary>Inserts the plan with the fields of model as its columns.</summary>
        public void Add(DbBase db, DbObject model)
        {
            db.Execute($"INSERT INTO u_plan({string.Join(", ", model.Keys)}) VALUES ({string.Join(", ", model.Keys.Select(k => "@" + k))})", model);
        }

        public void Edit(DbBase db, object set, object where)
        {
            param.Context.TableUpdate(db, "u_plan", set, where);
        }
    }
}

namespace Cloud.Public.BusinessLogic.domain
{
    /// <summary>A bill's totals from its lines; the bill is found by its id.</summary>
    public class BLRefreshSummary
    {
        public void RefreshIndepot(DbBase db, string id)
        {
            Refresh(db, id);
        }

        public void RefreshSell(DbBase db, string id)
        {
            Refresh(db, id);
        }

        public void RefreshOutdepot(DbBase db, string id)
        {
            Refresh(db, id);
        }

        public void RefreshIndepotplan(DbBase db, string id)
        {
            Refresh(db, id);
        }

        public void RefreshMake(DbBase db, string id)
        {
            Refresh(db, id);
        }

        /// <summary>The plan's sums is its amount at settlement price.</summary>
        public void RefreshPlan(DbBase db, string id)
        {
            Refresh(db, id);
            db.Execute("UPDATE u_plan SET sums = spsums WHERE id = @id", new { id });
        }

        public void RefreshPlansked(DbBase db, string id)
        {
            Refresh(db, id);
        }

        static void Refresh(DbBase db, string id)
        {
            var table = DAFormTables.Find(db, id);
            if (table != null)
            {
                DAFormTables.RefreshSummary(db, table, id);
            }
        }
    }
}
