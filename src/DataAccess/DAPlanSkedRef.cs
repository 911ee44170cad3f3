using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产裁床单参照生产制造单; the links between a bill and the bills made from it are in s_formref
    /// </summary>
    public class DAPlanSkedRef : DAMake
    {
        /// <summary>The production order (not null-checked by the caller).</summary>
        public DbObject GetMake(DbBase db, string id)
        {
            return getMake(db, id);
        }

        public void AddPlanSked(DbBase db, object fields)
        {
            Insert(db, "u_plansked", fields);
        }

        /// <summary>The link from bill billId of fromType to bills of toType, or null.</summary>
        public DbObject FormRefBill(DbBase db, string billId, int fromType, int toType)
        {
            var item = db.QueryItem("SELECT * FROM s_formref WHERE bill_id = @billId AND from_type = @fromType AND to_type = @toType", new { billId, fromType, toType });
            return item.IsEmpty() ? null : item;
        }

        public void AddFromRef(DbBase db, object fields)
        {
            Insert(db, "s_formref", fields);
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

        public void AddPlanSkedSub(DbBase db, object fields)
        {
            Insert(db, "u_planskedsub", fields);
        }

        /// <summary>One row per style line (style_code) of the order's size lines: the style from the SKU, boxid its row number, nums summed.</summary>
        public DbArray GetPlanSkedStyle(DbBase db, string id)
        {
            return db.Query(@"SELECT b.style_code AS id, CAST(ROW_NUMBER() OVER (ORDER BY MIN(b.id)) AS varchar(10)) AS boxid, MAX(c.style_id) AS style_id,
SUM(b.nums) AS nums, MAX(b.j_cost) AS j_cost, MAX(b.j_price) AS j_price, MAX(b.x_price) AS x_price, MAX(b.discount) AS discount, MAX(b.s_price) AS s_price, MAX(b.comment) AS comment
FROM u_planskedsub b JOIN b_clothing c ON c.id = b.clothing_id
WHERE b.code = @id GROUP BY b.style_code", new { id });
        }

        public void AddPlanSkedStyle(DbBase db, object fields)
        {
            Insert(db, "u_planskedstyle", fields);
        }

        /// <summary>The order's totals from its size lines.</summary>
        public DbObject GetPlanSkedSummany(DbBase db, string id)
        {
            return db.QueryItem(@"SELECT COALESCE(SUM(nums), 0) AS znums, COALESCE(SUM(nums * s_price), 0) AS spsums, COALESCE(SUM(nums * j_cost), 0) AS jcsums,
COALESCE(SUM(nums * x_price), 0) AS xpsums, COALESCE(SUM(nums * j_price), 0) AS jpsums FROM u_planskedsub WHERE code = @id", new { id });
        }

        public void UpdateSummany(DbBase db, object fields, string id)
        {
            Update(db, "u_plansked", fields, "id", id);
        }

        /// <summary>The new cutting order.</summary>
        public DataTable GetPlanSkedItem(DbBase db, string id)
        {
            return db.QueryTable("SELECT * FROM u_plansked WHERE id = @id", new { id });
        }
    }
}
