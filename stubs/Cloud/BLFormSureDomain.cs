// Stand-in for the platform: the bill-state check and the approve / post steps of a bill, on the tables of DAFormTables.
using System;
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.form
{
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
            Sure("u_indepotplan", type, id, date, comment);
        }

        /// <summary>Approve (chk_sure) or post (sure), or undo them, with date, user and comment.</summary>
        void Sure(string table, EnumFormSureType type, string id, DateTime date, string comment)
        {
            var approve = type == EnumFormSureType.ChkSure || type == EnumFormSureType.CancelChkSure;
            var value = type == EnumFormSureType.ChkSure || type == EnumFormSureType.Sure ? 1 : 0;
            var set = approve
                ? "chk_sure = @value, chk_date = @date, chk_user = @user, chk_comment = @comment"
                : "sure = @value, sure_date = @date, sure_user = @user, sure_comment = @comment";
            db.Execute($"UPDATE {table} SET {set} WHERE id = @id", new { value, date, user = param.Context.UserName, comment, id });
        }
    }
}
