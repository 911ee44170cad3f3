// Stand-in for the platform: writes a bill from the bill it refers to (cz_id, cz_code), with its lines when filter_ref_sub is set.
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.refbill
{
    public class BLFromRefPubilc
    {
        /// <summary>Goods receipt newId from the arrival notice planId.</summary>
        public void IndepotRefIndepotPlan(DbBase db, string newId, string planId, CloudContext self)
        {
            var code = new DASystemFormBill().GetID(db, EnumFormType.生产入库, self.UserId, newId);
            db.Execute(@"INSERT INTO u_indepot(id, code, cz_id, cz_code, bill, selltype, salestype, d_type, merchant_id, depot_id, supplier_id, set_date, get_date, comment, chg_date, sure_date, users, usertxt)
SELECT @newid, @code, a.id, a.code, a.bill, a.selltype, a.salestype, a.d_type, a.merchant_id, a.depot_id, a.supplier_id, a.set_date, a.get_date, a.comment, @now, @now, @user_id, @user_name
FROM u_indepotplan a WHERE a.id = @id", new { newid = newId, code, id = planId, now = self.GetDate, user_id = self.UserId, user_name = self.UserName });
            if (self.Params.CheckParameter("filter_ref_sub"))
            {
                CopyLines(db, "u_indepotplan", planId, "u_indepot", newId, self);
            }
        }

        /// <summary>Arrival notice newId from the production order makeId.</summary>
        public void IndentplanRefMake(DbBase db, string newId, string makeId, CloudContext self)
        {
            var code = new DASystemFormBill().GetID(db, EnumFormType.FWldEst, self.UserId, newId);
            db.Execute(@"INSERT INTO u_indepotplan(id, code, cz_id, cz_code, bill, selltype, salestype, d_type, merchant_id, depot_id, supplier_id, set_date, get_date, comment, check_id, sfver, sfuser, sfuser_name)
SELECT @newid, @code, a.id, a.code, a.bill, a.selltype, a.salestype, a.d_type, a.merchant_id, a.depot_id, a.supplier_id, a.set_date, a.get_date, a.comment, @now, @now, @user_id, @user_name
FROM u_make a WHERE a.id = @id", new { newid = newId, code, id = makeId, now = self.GetDate, user_id = self.UserId, user_name = self.UserName });
            if (self.Params.CheckParameter("filter_ref_sub"))
            {
                CopyLines(db, "u_make", makeId, "u_indepotplan", newId, self);
            }
        }

        /// <summary>The style and size lines of bill id in table from, as new lines of bill newId in table to; then its totals.</summary>
        static void CopyLines(DbBase db, string from, string id, string to, string newId, CloudContext self)
        {
            foreach (var style in db.Query($"SELECT id FROM {from}style WHERE code = @id", new { id }))
            {
                var styleId = self.NewId;
                var param = new { id = style.GetString("id"), newid = styleId, code = newId };
                db.Execute($@"INSERT INTO {to}style(id, code, boxid, style_id, x_price, discount, s_price, nums, j_price, j_cost, comment)
SELECT @newid, @code, boxid, style_id, x_price, discount, s_price, nums, j_price, j_cost, comment FROM {from}style WHERE id = @id;
INSERT INTO {to}sub(id, code, style_code, clothing_id, nums, j_cost, j_price, x_price, discount, s_price, comment)
SELECT dbo.func_newid(), @code, @newid, clothing_id, nums, j_cost, j_price, x_price, discount, s_price, comment FROM {from}sub WHERE style_code = @id", param);
            }
            DAFormTables.RefreshSummary(db, to, newId);
        }
    }
}
