using System;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产制造单: u_make, u_makestyle, u_makesub; the links to the bills made from an order are in s_formref
    /// </summary>
    public class DAMake : DABill
    {
        public DAMake()
            : base("u_make")
        {
        }

        /// <summary>The order, or null.</summary>
        public DbObject getMake(DbBase db, string id)
        {
            return check_status(db, id);
        }

        /// <summary>The production orders (form type formType) that a bill can be made from: approved and posted.</summary>
        public DbPageTable QueryMakeData(DbBase db, DbPageTable page, DbObject param, int formType)
        {
            return query(db, page, param, " AND a.chk_sure = 1 AND a.sure = 1");
        }

        /// <summary>The production order as GetMake of the bills made from it.</summary>
        public DbObject GetMake(DbBase db, string id)
        {
            return getMake(db, id);
        }

        /// <summary>The link from bill billId of fromType to bills of toType, or null.</summary>
        public DbObject FormRefBill(DbBase db, string billId, int fromType, int toType)
        {
            var item = db.QueryItem("SELECT * FROM s_formref WHERE bill_id = @billId AND from_type = @fromType AND to_type = @toType", new { billId, fromType, toType });
            return item.IsEmpty() ? null : item;
        }

        /// <summary>One more bill made from bill billId of fromType.</summary>
        public void UptFromRef(DbBase db, string billId, int fromType)
        {
            db.Execute("UPDATE s_formref SET nums = nums + 1 WHERE bill_id = @billId AND from_type = @fromType", new { billId, fromType });
        }

        /// <summary>The order's size lines with their style.</summary>
        public DbArray GetMakeSub(DbBase db, string id, string depotId, DbObject param)
        {
            return db.Query(@"SELECT b.*, a.style_id FROM u_makesub b JOIN u_makestyle a ON a.id = b.style_code
WHERE b.code = @id ORDER BY a.boxid", new { id });
        }

        /// <summary>The order's style lines with their arrival date (get_date).</summary>
        public DbArray edit_date(DbBase db, string id, DbObject param)
        {
            return db.Query(@"SELECT a.id, a.boxid, a.style_id, b.styleid, b.s_name AS style_name, a.nums, a.get_date
FROM u_makestyle a LEFT JOIN b_style b ON b.id = a.style_id
WHERE a.code = @id ORDER BY a.boxid", new { id });
        }

        /// <summary>The arrival date of every style line of the order when isall is true, else of the line boxid; in a transaction that the caller commits.</summary>
        public void updateedit_date(DbBase db, string id, string date, string isall, string boxid, DbObject param)
        {
            db.BeginTransaction();
            var all = "true".Equals(isall, StringComparison.OrdinalIgnoreCase);
            db.Execute("UPDATE u_makestyle SET get_date = @date WHERE code = @id" + (all ? "" : " AND boxid = @boxid"), new { id, date, boxid });
        }
    }
}
