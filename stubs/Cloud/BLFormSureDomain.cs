// Stand-in for the platform: the bill-state and depot-lock checks, box codes and the approve / post steps of a bill.
using System;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.form
{
    /// <summary>The box codes (u_tmbox) of bills.</summary>
    public class BLFormTmBoxPublic
    {
        public void Del(DbBase db, string billId)
        {
            db.Execute("DELETE FROM u_tmbox WHERE code = @id", new { id = billId });
        }

        /// <summary>ids: the bill ids joined by "','" with their quotes doubled.</summary>
        public void BatchDel(DbBase db, string ids)
        {
            foreach (var id in ids.Split(new[] { "','" }, StringSplitOptions.None))
            {
                Del(db, id.Replace("''", "'"));
            }
        }
    }

    public class BLFormCheckPublic
    {
        readonly CloudParams param;

        public BLFormCheckPublic(CloudParams param)
        {
            this.param = param;
        }

        /// <summary>Throws when the bill is approved or posted.</summary>
        public void CheckBillStates(DbBase db, string billId)
        {
            var table = DAFormTables.Find(db, billId);
            if (table != null && db.ExistsSql($"SELECT 1 FROM {table} WHERE id = @id AND (chk_sure = 1 OR sure = 1)", new { id = billId }))
            {
                throw new ResultException("单据已审核或已登账，不允许此操作！");
            }
        }
    }
}

namespace Cloud.Domain.BusinessLogic
{
    public class BLFormCheckDomain
    {
        /// <summary>True when the depot's books are locked on that date (b_depotlock.lock_date on or after it).</summary>
        public bool CheckDepotLock(DbBase db, string depotId, DateTime date)
        {
            return db.ExistsSql("SELECT 1 FROM b_depotlock WHERE depot_id = @depot_id AND lock_date >= @date", new { depot_id = depotId, date });
        }
    }

    public class BLFormSureDomain
    {
        readonly CloudParams param;
        readonly DbBase db;

        public BLFormSureDomain(CloudParams param, DbBase db)
        {
            this.param = param;
            this.db = db;
        }

        public void ChkSureIndepotPlan(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Sure("u_indepotplan", type == EnumFormSureType.ChkSure || type == EnumFormSureType.CancelChkSure, type == EnumFormSureType.ChkSure || type == EnumFormSureType.Sure, id, date, comment);
        }

        public void ChkSureMake(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Sure("u_make", Approves(type), Sets(type), id, date, comment);
        }

        public void ChkSureProducePlan(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Sure("u_plan", Approves(type), Sets(type), id, date, comment);
        }

        public void ChkSureProducePlanSked(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Sure("u_plansked", Approves(type), Sets(type), id, date, comment);
        }

        /// <summary>Confirms the shipment: sent (send_sure), and its lines leave the stock of the sending depot.</summary>
        public void ChkSureSell(EnumFormSureType type, string id, DateTime date, string comment)
        {
            db.Execute("UPDATE u_sell SET send_sure = 1, send_date = @date WHERE id = @id", new { date, id });
            DAFormTables.AddStock(db, "u_sell", id, -1, "setdepot_id");
        }

        public void ChkSureOutdepotPlan(EnumFormSureType type, string id, DateTime date, string comment)
        {
            Sure("u_outdepotplan", Approves(type), Sets(type), id, date, comment);
        }

        // The production bills name their steps so: Sure / FormSure / CHECK / stChkSure approve, Makeing / FormAccount / SURE /
        // stSure post, UnSure / FormCancelSure / UNCHK / st_ReChkSure and UnMake / FormCancelAccount / UNSAVE / st_ReSure undo them.
        static bool Approves(EnumFormSureType type)
        {
            return type == EnumFormSureType.Sure || type == EnumFormSureType.FormSure || type == EnumFormSureType.CHECK || type == EnumFormSureType.stChkSure
                || type == EnumFormSureType.UnSure || type == EnumFormSureType.FormCancelSure || type == EnumFormSureType.UNCHK || type == EnumFormSureType.st_ReChkSure;
        }

        static bool Sets(EnumFormSureType type)
        {
            return type == EnumFormSureType.Sure || type == EnumFormSureType.FormSure || type == EnumFormSureType.CHECK || type == EnumFormSureType.stChkSure
                || type == EnumFormSureType.Makeing || type == EnumFormSureType.FormAccount || type == EnumFormSureType.SURE || type == EnumFormSureType.stSure;
        }

        /// <summary>Approve (chk_sure) or post (sure) with value 1, or undo them, with date, user and comment.</summary>
        void Sure(string table, bool approve, bool set, string id, DateTime date, string comment)
        {
            DAFormTables.SetState(db, table, id, approve, set ? 1 : 0, date, param.Context.UserName, comment);
        }
    }
}
