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
            Write(db, "u_indepotplan", planId, "u_indepot", newId, EnumFormType.生产入库, "chg_date, sure_date, users, usertxt", self);
        }

        /// <summary>Arrival notice newId from the production order makeId.</summary>
        public void IndentplanRefMake(DbBase db, string newId, string makeId, CloudContext self)
        {
            Write(db, "u_make", makeId, "u_indepotplan", newId, EnumFormType.FWldEst, "check_id, sfver, sfuser, sfuser_name", self);
        }

        /// <summary>Return slip newId from the return notice planId.</summary>
        public void OutdepotRefOutdepotPlan(DbBase db, string newId, string planId, CloudContext self)
        {
            Write(db, "u_outdepotplan", planId, "u_outdepot", newId, EnumFormType.退厂单, "make, mdate, with_guid, with_name", self);
        }

        /// <summary>A new production order from the product plan planId; returns its id.</summary>
        public string MakeRefPlan(DbBase db, string planId, CloudContext self)
        {
            var newId = self.NewId;
            Write(db, "u_plan", planId, "u_make", newId, EnumFormType.ft_make, "add_date, sure_date, sure_user, sure_username", self);
            return newId;
        }

        /// <summary>
        /// Bill newId in table to, with a new bill number of formType, from bill id in table from (cz_id, cz_code); the four
        /// columns of stamp take now, now, the user id and the user name. Its lines follow when filter_ref_sub is set.
        /// </summary>
        static void Write(DbBase db, string from, string id, string to, string newId, EnumFormType formType, string stamp, CloudContext self)
        {
            var code = new DASystemFormBill().GetID(db, formType, self.UserId, newId);
            db.Execute($@"INSERT INTO {to}(id, code, cz_id, cz_code, bill, selltype, salestype, d_type, merchant_id, depot_id, supplier_id, set_date, get_date, comment, {stamp})
SELECT @newid, @code, a.id, a.code, a.bill, a.selltype, a.salestype, a.d_type, a.merchant_id, a.depot_id, a.supplier_id, a.set_date, a.get_date, a.comment, @now, @now, @user_id, @user_name
FROM {from} a WHERE a.id = @id", new { newid = newId, code, id, now = self.GetDate, user_id = self.UserId, user_name = self.UserName });
            if (self.Params.CheckParameter("filter_ref_sub"))
            {
                CopyLines(db, from, id, to, newId, self);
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
