using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 退厂通知单参照生产制造单: the caller names the notice's columns in its own words
    /// </summary>
    public class DAOutDepotPlanRef : DAMake
    {
        public DbPageTable QueryMakeData(DbBase db, DbPageTable page, DbObject param)
        {
            return QueryMakeData(db, page, param, (int)EnumFormType.POrderMake);
        }

        /// <summary>The notice: bill_backref_id is its bill number, setbill_id / code the order's id / number, bill_date / makedate / userfid / useralias its dates and user.</summary>
        public void AddOutdepotPlan(DbBase db, object fields)
        {
            db.Execute(@"INSERT INTO u_outdepotplan(id, code, cz_id, cz_code, states, merchant_id, depot_id, supplier_id, set_date, get_date, sure_date, comment, selltype, salestype, make_date, sure_user, sure_user_name)
VALUES (@id, @bill_backref_id, @setbill_id, @code, @bill_status, @merchant_id, @depot_id, @supplier_id, @set_date, @get_date, @bill_date, @comment, @selltype, @style_prop, @makedate, @userfid, @useralias)", fields);
        }

        /// <summary>The link of order frombillid: frombilltype and tobillid are its two form types, checkstatus the count.</summary>
        public void AddFromRef(DbBase db, object fields)
        {
            db.Execute(@"INSERT INTO s_formref(id, ref_type, bill_id, from_type, to_type, nums)
VALUES (@id, @fidcheck, @frombillid, @frombilltype, @tobillid, @checkstatus)", fields);
        }

        /// <summary>A size line: pid is the notice's id, style_id its style line's id.</summary>
        public void AddOutDepotPlanSub(DbBase db, object fields)
        {
            db.Execute(@"INSERT INTO u_outdepotplansub(id, code, style_code, clothing_id, nums, j_cost, j_price, x_price, discount, s_price, comment)
VALUES (@id, @pid, @style_id, @clothing_id, @nums, @j_cost, @j_price, @x_price, @discount, @s_price, @comment)", fields);
        }

        public DbArray GetOutDepotPlanStyle(DbBase db, string id)
        {
            return StyleRows(db, "u_outdepotplan", id);
        }

        /// <summary>A style line: pid is the notice's id.</summary>
        public void AddOutDepotPlanStyle(DbBase db, object fields)
        {
            db.Execute(@"INSERT INTO u_outdepotplanstyle(id, code, boxid, style_id, nums, j_cost, j_price, x_price, discount, s_price, comment)
VALUES (@id, @pid, @boxid, @style_id, @nums, @j_cost, @j_price, @x_price, @discount, @s_price, @comment)", fields);
        }

        public DbObject GetOutDepotPlanSummany(DbBase db, string id)
        {
            return Totals(db, "u_outdepotplan", id);
        }

        public void UpdateSummany(DbBase db, object fields, string id)
        {
            Update(db, "u_outdepotplan", fields, "id", id);
        }

        /// <summary>The new notice.</summary>
        public DbObject GetOutDepotPlanItem(DbBase db, string id)
        {
            return new DAOutDepotPlan().getItem(db, id);
        }
    }
}
