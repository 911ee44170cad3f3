using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 商品入库单: u_indepot, u_indepotstyle, u_indepotsub; and the tail-goods flows of BLInDepot that write
    /// styles (b_style …), arrival notices (u_indepotplan …) and stock adjustments (u_inventory …).
    /// </summary>
    public class DAInDepot : DABill
    {
        public DAInDepot()
            : base("u_indepot")
        {
        }

        /// <summary>A page of receipts waiting for review: posted (sure = 1), not reviewed (chk_sure = 0).</summary>
        public DbPageTable query2(DbBase db, DbPageTable page, DbObject param)
        {
            return query(db, page, param, " AND a.sure = 1 AND a.chk_sure = 0");
        }

        public DbArray getIndepotSub(DbBase db, string id)
        {
            return ReviewLines(db, id);
        }

        /// <summary>One price-edit log row (u_indepot_finan_price).</summary>
        public void insertEdit(DbBase db, object fields)
        {
            Insert(db, "u_indepot_finan_price", fields);
        }

        /// <summary>The new prices of the log logId onto the style lines and size lines of the bill, then its totals.</summary>
        public void update_u_finan_price(DbBase db, string logId, string billId)
        {
            db.Execute(@"UPDATE u_indepotstyle SET x_price = l.f_x_price, discount = l.f_discount, s_price = l.f_s_price
FROM u_indepot_finan_price l WHERE l.log_id = @logId AND l.styleid = u_indepotstyle.id AND u_indepotstyle.code = @billId;
UPDATE u_indepotsub SET x_price = l.f_x_price, discount = l.f_discount, s_price = l.f_s_price
FROM u_indepot_finan_price l WHERE l.log_id = @logId AND l.styleid = u_indepotsub.style_code AND u_indepotsub.code = @billId", new { logId, billId });
            updatesummany(db, billId);
        }

        /// <summary>Rows for the size cross report: one per size line, with the seat of its style line.</summary>
        public new string insertCrossSubdata(DbBase db, string id)
        {
            return CrossSubdata(db, id, ", a.seatid");
        }

        /// <summary>
        /// Finds the style by supplier, brand, name, year, season and category, or creates it (new id, style code WH + 8 digits);
        /// creates the colour, the size and the SKU if missing; sets j_cost = price and the sell price. branch = 1 marks a style
        /// a branch created. Returns {style_id, clothing_id}, or null when the SKU is not there afterwards.
        /// </summary>
        public DbObject GenerateStyle(DbBase db, string supplier_id, string brand_id, string stylename, string year_id, string season_id, string xl_id,
            string color_id, string size_id, decimal price, string userName, string comment, decimal sell_price, string st_buyer, string st_dl, int branch)
        {
            var style_id = db.QueryItem(@"SELECT id FROM b_style
WHERE supplier_id = @supplier_id AND brand_id = @brand_id AND s_name = @stylename AND year_id = @year_id AND season_id = @season_id AND xl_id = @xl_id
ORDER BY id OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", new { supplier_id, brand_id, stylename, year_id, season_id, xl_id }).GetString("id");
            if (string.IsNullOrEmpty(style_id))
            {
                style_id = db.QueryItem("SELECT dbo.func_newid() AS id").GetString("id");
                var styleid = "WH" + style_id.Substring(Math.Max(style_id.Length - 8, 0));
                if (db.ExistsSql("SELECT 1 FROM b_style WHERE styleid = @styleid", new { styleid }))
                {
                    styleid = "WH" + style_id;
                }
                db.Execute(@"INSERT INTO b_style(id, styleid, s_name, supplier_id, brand_id, year_id, season_id, xl_id, j_cost, st_buyer, st_dl, is_branch, comment, cr_user, cr_date)
VALUES (@style_id, @styleid, @stylename, @supplier_id, @brand_id, @year_id, @season_id, @xl_id, @price, @st_buyer, @st_dl, @branch, @comment, @userName, GETDATE())",
                    new { style_id, styleid, stylename, supplier_id, brand_id, year_id, season_id, xl_id, price, st_buyer, st_dl, branch, comment, userName });
            }
            db.Execute(@"INSERT INTO b_color(id, colorid, c_name) SELECT CAST(@color_id AS varchar(50)), CAST(@color_id AS varchar(50)), CAST(@color_id AS varchar(50)) WHERE NOT EXISTS (SELECT 1 FROM b_color WHERE id = @color_id);
INSERT INTO b_size(id, sizeid, size_order) SELECT CAST(@size_id AS varchar(50)), CAST(@size_id AS varchar(50)), 0 WHERE NOT EXISTS (SELECT 1 FROM b_size WHERE id = @size_id);
INSERT INTO b_clothing(id, style_id, color_id, size_id) SELECT dbo.func_newid(), CAST(@style_id AS varchar(50)), CAST(@color_id AS varchar(50)), CAST(@size_id AS varchar(50))
WHERE NOT EXISTS (SELECT 1 FROM b_clothing WHERE style_id = @style_id AND color_id = @color_id AND size_id = @size_id)", new { style_id, color_id, size_id });
            UpdatePrice(db, style_id, price, sell_price, userName);
            var clothing_id = db.QueryItem(@"SELECT id FROM b_clothing WHERE style_id = @style_id AND color_id = @color_id AND size_id = @size_id
ORDER BY id OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", new { style_id, color_id, size_id }).GetString("id");
            if (string.IsNullOrEmpty(clothing_id))
            {
                return null;
            }
            var result = new DbObject();
            result.Set("style_id", style_id);
            result.Set("clothing_id", clothing_id);
            return result;
        }

        /// <summary>
        /// One SKU onto the arrival notice planId: its header first unless exists; the style's line (reused when the notice
        /// has one for the style) and a size line (nums added when the SKU has one); then the notice's totals.
        /// Prices as the notice lines take them: j_cost = s_price = price, j_price = x_price = sell_price, discount = price / sell_price.
        /// </summary>
        public void CompanyIndepot(bool exists, DbBase db, string planId, string planCode, string depot_id, string supplier_id, string userName,
            int nums, decimal price, string comment, string style_id, string clothing_id, decimal sell_price)
        {
            if (!exists)
            {
                db.Execute(@"INSERT INTO u_indepotplan(id, code, bill, merchant_id, depot_id, supplier_id, set_date, get_date, date, comment, sfver, sfuser_name, chk_sure, chk_chksure, sure, is_zero, usertxt)
VALUES (@planId, @planCode, 0, (SELECT merchant_id FROM b_depot WHERE id = @depot_id), @depot_id, @supplier_id, GETDATE(), GETDATE(), GETDATE(), @comment, GETDATE(), @userName, 0, 0, 0, 0, @userName)",
                    new { planId, planCode, depot_id, supplier_id, comment, userName });
            }
            var discount = sell_price == 0 ? 1 : Math.Round(price / sell_price, 4);
            var style_code = db.QueryItem(@"SELECT id FROM u_indepotplanstyle WHERE code = @planId AND style_id = @style_id
ORDER BY id OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", new { planId, style_id }).GetString("id");
            if (string.IsNullOrEmpty(style_code))
            {
                style_code = db.QueryItem("SELECT dbo.func_newid() AS id").GetString("id");
                var boxid = "L" + (db.QueryItem("SELECT COUNT(*) + 1 AS n FROM u_indepotplanstyle WHERE code = @planId", new { planId }).GetInt32("n")).ToString("00000");
                db.Execute(@"INSERT INTO u_indepotplanstyle(id, code, boxid, style_id, x_price, discount, s_price, nums, j_price, j_cost, comment)
VALUES (@style_code, @planId, @boxid, @style_id, @sell_price, @discount, @price, 0, @sell_price, @price, @comment)",
                    new { style_code, planId, boxid, style_id, sell_price, discount, price, comment });
            }
            var values = new { planId, style_code, clothing_id, nums, price, sell_price, discount, comment };
            if (db.ExistsSql("SELECT 1 FROM u_indepotplansub WHERE style_code = @style_code AND clothing_id = @clothing_id", values))
            {
                db.Execute("UPDATE u_indepotplansub SET nums = nums + @nums WHERE style_code = @style_code AND clothing_id = @clothing_id", values);
            }
            else
            {
                db.Execute(@"INSERT INTO u_indepotplansub(id, code, style_code, clothing_id, nums, j_cost, j_price, x_price, discount, s_price, comment)
VALUES (dbo.func_newid(), @planId, @style_code, @clothing_id, @nums, @price, @sell_price, @sell_price, @discount, @price, @comment)", values);
            }
            Summary(db, "u_indepotplan", planId);
        }

        /// <summary>
        /// One SKU onto the stock-adjustment bill billId (u_inventory, approved, not posted): its header on the first call;
        /// the style's line (reused within the bill) and a size line; then the bill's totals. merchant_id empty: the depot's.
        /// Prices: j_cost = j_price = price, x_price = s_price = sell_price.
        /// </summary>
        public void GenerateInventoryChange(DbBase db, string billId, string billCode, string merchant_id, string depot_id, string style_id, string clothing_id,
            int nums, decimal price, string userName, string comment, decimal sell_price)
        {
            if (!db.ExistsSql("SELECT 1 FROM u_inventory WHERE id = @billId", new { billId }))
            {
                if (string.IsNullOrEmpty(merchant_id))
                {
                    merchant_id = db.QueryItem("SELECT merchant_id FROM b_depot WHERE id = @depot_id", new { depot_id }).GetString("merchant_id");
                }
                db.Execute(@"INSERT INTO u_inventory(id, states, code, set_text, d_type, flag, depot_id, merchant_id, set_date, inv_date, chk_sure, chk_date, chk_name, sure, up_date, up_name, cr_name, cr_date, comment)
VALUES (@billId, 1, @billCode, @comment, 3, 0, @depot_id, @merchant_id, GETDATE(), GETDATE(), 1, GETDATE(), @userName, 0, GETDATE(), @userName, @userName, GETDATE(), @comment)",
                    new { billId, billCode, comment, depot_id, merchant_id, userName });
            }
            var style_code = db.QueryItem(@"SELECT id FROM u_inventorystyle WHERE code = @billId AND style_id = @style_id
ORDER BY id OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", new { billId, style_id }).GetString("id");
            if (string.IsNullOrEmpty(style_code))
            {
                style_code = db.QueryItem("SELECT dbo.func_newid() AS id").GetString("id");
                db.Execute(@"INSERT INTO u_inventorystyle(id, code, boxid, style_id, x_price, discount, s_price, nums, j_price, j_cost, comment)
VALUES (@style_code, @billId, 'L00001', @style_id, @sell_price, 1, @sell_price, 0, @price, @price, @comment)",
                    new { style_code, billId, style_id, sell_price, price, comment });
            }
            db.Execute(@"INSERT INTO u_inventorysub(id, code, style_code, clothing_id, nums, j_cost, j_price, x_price, discount, s_price, comment)
VALUES (dbo.func_newid(), @billId, @style_code, @clothing_id, @nums, @price, @price, @sell_price, 1, @sell_price, @comment)",
                new { billId, style_code, clothing_id, nums, price, sell_price, comment });
            Summary(db, "u_inventory", billId);
        }

        /// <summary>The style's cost price (b_style.j_cost) and sell price (b_style_sellprice.s_price, the row added if missing).</summary>
        public void UpdatePrice(DbBase db, string style_id, decimal costprice, decimal sellprice, string userName)
        {
            db.Execute(@"UPDATE b_style SET j_cost = @costprice WHERE id = @style_id;
UPDATE b_style_sellprice SET s_price = @sellprice, up_date = GETDATE(), up_user = @userName WHERE style_id = @style_id;
INSERT INTO b_style_sellprice(style_id, s_price, up_date, up_user) SELECT CAST(@style_id AS varchar(50)), @sellprice, GETDATE(), CAST(@userName AS varchar(50))
WHERE NOT EXISTS (SELECT 1 FROM b_style_sellprice WHERE style_id = @style_id)", new { style_id, costprice, sellprice, userName });
        }

        /// <summary>The arrival notices with lines of the style code styleid, newest first.</summary>
        public DbArray GetHisIndepotPlan(DbBase db, string styleid)
        {
            return db.Query(@"SELECT a.id, a.code, a.set_date, a.get_date, a.merchant_id, a.depot_id, a.supplier_id, a.comment, a.chk_sure, a.sure,
b.id AS style_code, b.style_id, s.styleid, s.s_name AS style_name, b.nums, b.j_price, b.x_price, b.discount, b.s_price
FROM u_indepotplan a JOIN u_indepotplanstyle b ON b.code = a.id JOIN b_style s ON s.id = b.style_id
WHERE s.styleid = @styleid ORDER BY a.set_date DESC, a.code DESC", new { styleid });
        }

        /// <summary>The SKUs of the style with colour and size.</summary>
        public DbArray GetStyleClothings(DbBase db, string style_id)
        {
            return db.Query(@"SELECT c.id AS clothing_id, c.style_id, c.color_id, d.colorid, d.c_name AS color_name, c.size_id, e.sizeid, e.size_order
FROM b_clothing c LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
WHERE c.style_id = @style_id ORDER BY d.colorid, e.size_order, e.sizeid", new { style_id });
        }

        /// <summary>The sizes of the style, in size order.</summary>
        public DbArray GetStyleSizes(DbBase db, string style_id)
        {
            return db.Query(@"SELECT e.id AS size_id, e.sizeid, e.size_order
FROM b_size e WHERE EXISTS (SELECT 1 FROM b_clothing c WHERE c.style_id = @style_id AND c.size_id = e.id)
ORDER BY e.size_order, e.sizeid", new { style_id });
        }

        /// <summary>The size lines of the arrival notice id for the style, with colour and size.</summary>
        public DbArray GetHisIndepotPlansub(DbBase db, string id, string style_id)
        {
            return db.Query(@"SELECT b.id, b.code, b.style_code, b.clothing_id, b.nums, b.j_cost, b.j_price, b.x_price, b.discount, b.s_price,
c.color_id, d.colorid, d.c_name AS color_name, c.size_id, e.sizeid, e.size_order
FROM u_indepotplansub b JOIN u_indepotplanstyle a ON a.id = b.style_code
LEFT JOIN b_clothing c ON c.id = b.clothing_id LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
WHERE b.code = @id AND a.style_id = @style_id ORDER BY d.colorid, e.size_order", new { id, style_id });
        }

        /// <summary>INSERT of the members of fields into u_indepotplan.</summary>
        public void InsertIndepotPlan(DbBase db, object fields)
        {
            Insert(db, "u_indepotplan", fields);
        }

        /// <summary>INSERT of the members of fields into u_indepotplanstyle.</summary>
        public void InsertIndepotPlanSty(DbBase db, object fields)
        {
            Insert(db, "u_indepotplanstyle", fields);
        }

        /// <summary>Runs the caller's INSERT statements of arrival-notice size lines.</summary>
        public void InsertIndepotPlanSub(DbBase db, string sql)
        {
            db.Execute(sql);
        }
    }
}
