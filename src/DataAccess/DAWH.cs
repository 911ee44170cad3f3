using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 尾货流程: tail-goods receipts (u_indepot), boxes (u_stylebox …), shipments (u_sell …), stock (b_stock), the branch's
    /// pricing (follow-price bills u_retailpricefollow …, colour-split bills u_pricebreak …, the price per depot
    /// s_followpricestyc, the branch's colour prices b_price and their history b_price_his) and its stock adjustments
    /// (u_inventory …). The user's picked styles and depots are in the power database (s_selectstyle, s_selectdepot).
    /// </summary>
    public class DAWH
    {
        /// <summary>The receipts of the supplier into the depot set between beg and end.</summary>
        public DbArray GetIndepotBill(DbBase db, string supplier_id, string depot_id, DateTime beg, DateTime end)
        {
            return db.Query(@"SELECT a.* FROM u_indepot a
WHERE a.supplier_id = @supplier_id AND a.depot_id = @depot_id AND a.set_date >= @beg AND a.set_date <= @end ORDER BY a.set_date, a.code",
                new { supplier_id, depot_id, beg, end });
        }

        public DbArray GetIndepotBillInfoById(DbBase db, string id)
        {
            return db.Query("SELECT a.* FROM u_indepot a WHERE a.id = @id", new { id });
        }

        /// <summary>The size lines of the receipts ids (joined by commas), summed per SKU, with the stock of setdepot_id.</summary>
        public DbArray GetIndepotSubsByIds(DbBase db, string ids, string setdepot_id)
        {
            return db.Query(@"SELECT c.style_id, s.styleid, s.s_name AS style_name, b.clothing_id, c.color_id, d.colorid, d.c_name AS color_name,
c.size_id, e.sizeid, SUM(b.nums) AS nums, MAX(COALESCE(k.nums, 0)) AS stock
FROM u_indepotsub b JOIN b_clothing c ON c.id = b.clothing_id JOIN b_style s ON s.id = c.style_id
LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
LEFT JOIN b_stock k ON k.clothing_id = b.clothing_id AND k.depot_id = @setdepot_id
WHERE CONCAT(',', CAST(@ids AS varchar(4000)), ',') LIKE CONCAT('%,', b.code, ',%')
GROUP BY c.style_id, s.styleid, s.s_name, b.clothing_id, c.color_id, d.colorid, d.c_name, c.size_id, e.sizeid, e.size_order
ORDER BY s.styleid, d.colorid, e.size_order", new { ids, setdepot_id });
        }

        /// <summary>The SKUs of the user's picked styles with their stock at depot_id.</summary>
        public DbArray GetskusBySelectedStyle(DbPower pdb, string dbName, string powerDbName, string userId, string depot_id)
        {
            return pdb.Query($@"SELECT c.id AS clothing_id, c.style_id, s.styleid, s.s_name AS style_name, c.color_id, d.colorid, d.c_name AS color_name,
c.size_id, e.sizeid, COALESCE(k.nums, 0) AS nums
FROM {powerDbName}.dbo.s_selectstyle u JOIN {dbName}.dbo.b_style s ON s.id = u.style_id JOIN {dbName}.dbo.b_clothing c ON c.style_id = s.id
LEFT JOIN {dbName}.dbo.b_color d ON d.id = c.color_id LEFT JOIN {dbName}.dbo.b_size e ON e.id = c.size_id
LEFT JOIN {dbName}.dbo.b_stock k ON k.clothing_id = c.id AND k.depot_id = @depot_id
WHERE u.user_id = @userId ORDER BY s.styleid, d.colorid, e.size_order", new { userId, depot_id });
        }

        /// <summary>The user's picked depots of type d_type.</summary>
        public DbArray GetSelectdps(DbPower pdb, string dbName, string powerDbName, string userId, int d_type)
        {
            return pdb.Query($@"SELECT d.id AS depot_id, d.depotid, d.d_name AS depotname, d.merchant_id, d.d_type
FROM {powerDbName}.dbo.s_selectdepot u JOIN {dbName}.dbo.b_depot d ON d.id = u.depot_id
WHERE u.user_id = @userId AND d.d_type = @d_type ORDER BY d.depotid", new { userId, d_type });
        }

        /// <summary>The user's picked styles with their stock nums at depot_id.</summary>
        public DbArray GetSelectStyles(DbPower pdb, string dbName, string powerDbName, string userId, string depot_id)
        {
            return StockStyles(pdb, $"{dbName}.dbo.", $"s.id IN (SELECT u.style_id FROM {powerDbName}.dbo.s_selectstyle u WHERE u.user_id = @userId)", new { userId, depot_id }, false);
        }

        /// <summary>The user's picked styles.</summary>
        public DbArray GetSelectStyles(DbPower pdb, string dbName, string powerDbName, string userId)
        {
            return pdb.Query($@"SELECT s.id AS style_id, s.styleid, s.s_name AS style_name, s.j_price
FROM {powerDbName}.dbo.s_selectstyle u JOIN {dbName}.dbo.b_style s ON s.id = u.style_id WHERE u.user_id = @userId ORDER BY s.styleid", new { userId });
        }

        public DbArray GetSelectStyles8(DbPower pdb, string dbName, string powerDbName, string userId, string depot_id)
        {
            return GetSelectStyles(pdb, dbName, powerDbName, userId, depot_id);
        }

        /// <summary>The branch companies' depots (d_type 1).</summary>
        public DbArray GetAllFGS(DbBase db)
        {
            return db.Query("SELECT d.id AS depot_id, d.depotid, d.d_name AS depotname, d.merchant_id FROM b_depot d WHERE d.d_type = 1 ORDER BY d.depotid");
        }

        /// <summary>The next box number of the day prefix (yyMMdd): the prefix and 4 digits.</summary>
        public string getBoxid(DbBase db, string prefix)
        {
            var last = db.QueryItem("SELECT MAX(boxid) AS boxid FROM u_stylebox WHERE boxid LIKE @prefix", new { prefix = prefix + "%" }).GetString("boxid");
            return prefix + ((last == null ? 0 : int.Parse(last.Substring(prefix.Length))) + 1).ToString("D4");
        }

        public void addstylebox(DbBase db, object fields)
        {
            DABill.Insert(db, "u_stylebox", fields);
        }

        /// <summary>A line of box code: its style, SKU and nums.</summary>
        public void addstyleboxsub(DbBase db, DbObject sub)
        {
            db.Execute("INSERT INTO u_styleboxsub(id, code, style_id, clothing_id, nums) VALUES (dbo.func_newid(), @code, @style_id, @clothing_id, @nums)",
                new { code = sub.GetString("code"), style_id = sub.GetString("style_id"), clothing_id = sub.GetString("clothing_id"), nums = sub.GetInt32("nums") });
        }

        public void addsell(DbBase db, object fields)
        {
            DABill.Insert(db, "u_sell", fields);
        }

        public void addsellstyle(DbBase db, object fields)
        {
            DABill.Insert(db, "u_sellstyle", fields);
        }

        public void addsellsub(DbBase db, string id, string code, string style_code, string clothing_id, int nums, string style_id)
        {
            DABill.Insert(db, "u_sellsub", new { id, code, style_code, clothing_id, nums, style_id });
        }

        /// <summary>The SKUs of the style with their stock at the depot.</summary>
        public DbArray GetSKUStockByStyle(DbBase db, string style_id, string depot_id)
        {
            return db.Query(@"SELECT c.id AS clothing_id, c.color_id, d.colorid, d.c_name AS color_name, c.size_id, e.sizeid, COALESCE(k.nums, 0) AS nums
FROM b_clothing c LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
LEFT JOIN b_stock k ON k.clothing_id = c.id AND k.depot_id = @depot_id
WHERE c.style_id = @style_id ORDER BY d.colorid, e.size_order", new { style_id, depot_id });
        }

        /// <summary>The colour of the colour code, or null.</summary>
        public DbObject GetColorInfo(DbBase db, string colorid)
        {
            var item = db.QueryItem("SELECT * FROM b_color WHERE colorid = @colorid", new { colorid });
            return item.IsEmpty() ? null : item;
        }

        /// <summary>The branch's prices of every colour of the style, from its newest follow-price bills.</summary>
        public void refreshStyleColorRetailPrice(DbBase db, string style_id, string merchant_id)
        {
            Price(db, merchant_id, style_id, null);
        }

        /// <summary>The branch's colour prices, as the price of every depot of the branch.</summary>
        public void insertDepotIntoRetailFollowPrice(DbBase db, string merchant_id)
        {
            Apply(db, merchant_id, null);
        }

        /// <summary>The styles with stock at the depot that the branch has priced at price.</summary>
        public DbArray GetHisPriceSty(DbBase db, string depot_id, string merchant_id, decimal price)
        {
            return StockStyles(db, "", "EXISTS (SELECT 1 FROM b_price_his h WHERE h.merchant_id = @merchant_id AND h.style_id = s.id AND h.s_price = @price)", new { depot_id, merchant_id, price }, false);
        }

        /// <summary>The styles in stock at the depot priced there by the full-price pricing (its bill's set_text 收货定价-正价定价).</summary>
        public DbArray GetZJSty(DbBase db, string depot_id)
        {
            return StockStyles(db, "", "EXISTS (SELECT 1 FROM s_followpricestyc f JOIN u_retailpricefollow r ON r.id = f.code WHERE f.d_type = 1 AND f.depot_id = @depot_id AND f.style_id = s.id AND r.set_text = @set_text)", new { depot_id, set_text = "收货定价-正价定价" }, true);
        }

        /// <summary>The styles in stock at the depot that have no price there (s_followpricestyc, d_type 1).</summary>
        public DbArray GetHasStockNoDJSty(DbBase db, string depot_id, string merchant_id)
        {
            return StockStyles(db, "", "NOT EXISTS (SELECT 1 FROM s_followpricestyc f WHERE f.d_type = 1 AND f.depot_id = @depot_id AND f.style_id = s.id)", new { depot_id }, true);
        }

        /// <summary>The size lines of the shipment.</summary>
        public DbArray GetSellSub(DbBase db, string id)
        {
            return db.Query(@"SELECT b.*, s.styleid, s.s_name AS style_name, c.color_id, d.colorid, d.c_name AS color_name, c.size_id, e.sizeid
FROM u_sellsub b LEFT JOIN b_clothing c ON c.id = b.clothing_id LEFT JOIN b_style s ON s.id = c.style_id
LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
WHERE b.code = @id ORDER BY s.styleid, d.colorid, e.size_order", new { id });
        }

        /// <summary>The style lines of the shipment with the style's price at the depot (depot_price).</summary>
        public DbArray GetSellStyle(DbBase db, string id, string depot_id)
        {
            return db.Query(@"SELECT a.*, s.styleid, s.s_name AS style_name, f.s_price AS depot_price
FROM u_sellstyle a LEFT JOIN b_style s ON s.id = a.style_id
LEFT JOIN (SELECT style_id, MAX(s_price) AS s_price FROM s_followpricestyc WHERE d_type = 1 AND depot_id = @depot_id GROUP BY style_id) f ON f.style_id = a.style_id
WHERE a.code = @id ORDER BY a.boxid", new { id, depot_id });
        }

        /// <summary>One row per colour of the style: its prices, its stock at the depot per size (the size code as key) and in all (nums).</summary>
        public DbArray GetStyleColorSizeDetail2(DbBase db, string depot_id, string style_id, string merchant_id)
        {
            var rows = new DbArray();
            foreach (var line in GetStyleColorSizeDetail1(db, depot_id, style_id, merchant_id))
            {
                var row = rows.FirstOrDefault(r => r.GetString("color_id") == line.GetString("color_id"));
                if (row == null)
                {
                    row = new DbObject();
                    foreach (var key in new[] { "color_id", "colorid", "color_name", "x_price", "s_price" })
                    {
                        row.Set(key, line.GetValue(key));
                    }
                    row.Set("nums", 0);
                    rows.Add(row);
                }
                row.Set(line.GetString("sizeid"), line.GetInt32("nums"));
                row.Set("nums", row.GetInt32("nums") + line.GetInt32("nums"));
            }
            return rows;
        }

        /// <summary>The style with its stock at the depot; null when there is no such style.</summary>
        public DbObject GetStyleStockInfo(DbBase db, string depot_id, string style_id)
        {
            return StockStyles(db, "", "s.id = @style_id", new { depot_id, style_id }, false).FirstOrDefault();
        }

        public DbArray GetStyleSizes(DbBase db, string style_id)
        {
            return new DAInDepot().GetStyleSizes(db, style_id);
        }

        /// <summary>One row per SKU of the style: colour, size, stock at the depot and the branch's price of the colour.</summary>
        public DbArray GetStyleColorSizeDetail1(DbBase db, string depot_id, string style_id, string merchant_id)
        {
            return db.Query(@"SELECT c.id AS clothing_id, c.color_id, d.colorid, d.c_name AS color_name, c.size_id, e.sizeid, COALESCE(k.nums, 0) AS nums, p.x_price, p.s_price
FROM b_clothing c LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
LEFT JOIN b_stock k ON k.clothing_id = c.id AND k.depot_id = @depot_id
LEFT JOIN b_price p ON p.merchant_id = @merchant_id AND p.style_id = c.style_id AND p.color_id = c.color_id
WHERE c.style_id = @style_id ORDER BY d.colorid, e.size_order", new { depot_id, style_id, merchant_id });
        }

        /// <summary>The id of the colour of the colour code (b_color.colorid), as the pricing lines name it.</summary>
        string ColorId(DbBase db, string colorid)
        {
            return GetColorInfo(db, colorid)?.GetString("id");
        }

        /// <summary>The branch's current price of the style's colour, into its history.</summary>
        public void insertDJHistory(DbBase db, string merchant_id, string style_id, string colorid)
        {
            db.Execute(@"INSERT INTO b_price_his(merchant_id, style_id, color_id, j_price, x_price, discount, s_price, code, his_date)
SELECT merchant_id, style_id, color_id, j_price, x_price, discount, s_price, code, GETDATE() FROM b_price
WHERE merchant_id = @merchant_id AND style_id = @style_id AND color_id = @colorid", new { merchant_id, style_id, colorid = ColorId(db, colorid) });
        }

        /// <summary>True when the style's colour has been split (priced by colour) before.</summary>
        public bool ExistsBreakColor(DbBase db, string style_id, string colorid)
        {
            return db.ExistsSql("SELECT 1 FROM u_pricebreaksub WHERE style_id = @style_id AND color_id = @colorid", new { style_id, colorid = ColorId(db, colorid) });
        }

        /// <summary>True when the style has the SKU of that size and colour.</summary>
        public bool ExistsClothing(DbBase db, string style_id, string size_id, string colorid)
        {
            return db.ExistsSql("SELECT 1 FROM b_clothing WHERE style_id = @style_id AND size_id = @size_id AND color_id = @colorid", new { style_id, size_id, colorid = ColorId(db, colorid) });
        }

        /// <summary>
        /// The price x_price of the style's colour (all sizes when size_id is empty) into the branch's follow-price bill guid
        /// (approved chk_sure, posted sure; with a depot line per depot of the branch) and into its colour-split bill guid_retail;
        /// each bill's header is written with its first line.
        /// </summary>
        public void BranchDJ(DbBase db, string chk_sure, string sure, string style_id, string size_id, string colorid, decimal x_price,
            string userId, string userName, string merchant_id, string guid, string guid_retail, string code, string code_retail)
        {
            db.Execute(@"INSERT INTO u_retailpricefollow(id, code, states, d_type, set_date, set_text, merchant_id, cr_name, cr_date, chk_sure, chk_user, chk_name, chk_date, sure, sure_user, sure_name, sure_date)
SELECT CAST(@guid AS varchar(50)), CAST(@code AS varchar(50)), 2, 0, GETDATE(), '分公司拆色定价', CAST(@merchant_id AS varchar(50)), CAST(@userName AS varchar(50)), GETDATE(),
CAST(@chk_sure AS int), CAST(@userId AS varchar(50)), CAST(@userName AS varchar(50)), GETDATE(), CAST(@sure AS int), CAST(@userId AS varchar(50)), CAST(@userName AS varchar(50)), GETDATE()
WHERE NOT EXISTS (SELECT 1 FROM u_retailpricefollow WHERE id = @guid);
INSERT INTO u_retailpricefollowdpt(id, code, depot_id)
SELECT dbo.func_newid(), CAST(@guid AS varchar(50)), a.id FROM b_depot a
WHERE a.merchant_id = @merchant_id AND NOT EXISTS (SELECT 1 FROM u_retailpricefollowdpt b WHERE b.code = @guid AND b.depot_id = a.id);
INSERT INTO u_retailpricefollowsub(id, code, style_id, color_id, j_price, x_price, discount, s_price)
SELECT dbo.func_newid(), CAST(@guid AS varchar(50)), b.id, CAST(@colorid AS varchar(50)), b.j_price, @x_price, 1, @x_price FROM b_style b WHERE b.id = @style_id;
INSERT INTO u_pricebreak(id, code, merchant_id, set_date, cr_user, cr_name)
SELECT CAST(@guid_retail AS varchar(50)), CAST(@code_retail AS varchar(50)), CAST(@merchant_id AS varchar(50)), GETDATE(), CAST(@userId AS varchar(50)), CAST(@userName AS varchar(50))
WHERE NOT EXISTS (SELECT 1 FROM u_pricebreak WHERE id = @guid_retail);
INSERT INTO u_pricebreaksub(id, code, style_id, color_id, x_price) VALUES (dbo.func_newid(), @guid_retail, @style_id, @colorid, @x_price)",
                new { chk_sure, sure, style_id, colorid = ColorId(db, colorid), x_price, userId, userName, merchant_id, guid, guid_retail, code, code_retail });
        }

        public void AddInventoryMain(DbBase db, object fields)
        {
            DABill.Insert(db, "u_inventory", fields);
        }

        public void AddInventoryStyle(DbBase db, object fields)
        {
            DABill.Insert(db, "u_inventorystyle", fields);
        }

        /// <summary>A line of the stock adjustment: the SKU of style_id, colorid and size_id, with nums at x_price.</summary>
        public void AddInventorySub8(DbBase db, DbObject item)
        {
            db.Execute(@"INSERT INTO u_inventorysub(id, code, style_code, clothing_id, nums, x_price, s_price)
SELECT CAST(@id AS varchar(50)), CAST(@code AS varchar(50)), CAST(@style_code AS varchar(50)), c.id, @nums, @x_price, @x_price FROM b_clothing c
WHERE c.style_id = @style_id AND c.color_id = @colorid AND c.size_id = @size_id",
                new { id = item.GetString("id"), code = item.GetString("code"), style_code = item.GetString("style_code"), nums = item.GetInt32("nums"), x_price = item.GetDecimal("x_price"),
                    style_id = item.GetString("style_id"), colorid = ColorId(db, item.GetString("colorid")), size_id = item.GetString("size_id") });
        }

        /// <summary>The branch's price of the style's colour (b_price), from its newest follow-price bill.</summary>
        public void updateStyleColorRetailPrice(DbBase db, string style_id, string colorid, string merchant_id)
        {
            Price(db, merchant_id, style_id, ColorId(db, colorid));
        }

        /// <summary>The stock adjustment's totals; bill: {code: its id}.</summary>
        public void UpdateSummary(DbBase db, DbObject bill)
        {
            DABill.Summary(db, "u_inventory", bill.GetString("code"));
        }

        /// <summary>The branch's prices of every colour of the style, then as the price of every depot of the branch.</summary>
        public void refreshStyleColorRetailPrice8(DbBase db, string style_id, string merchant_id)
        {
            Price(db, merchant_id, style_id, null);
            Apply(db, merchant_id, style_id);
        }

        /// <summary>b_price of the style (of one colour, or of all when color_id is null) from the newest follow-price bills of the branch.</summary>
        static void Price(DbBase db, string merchant_id, string style_id, string color_id)
        {
            var color = color_id == null ? "" : " AND color_id = @color_id";
            db.Execute($@"DELETE FROM b_price WHERE merchant_id = @merchant_id AND style_id = @style_id{color};
INSERT INTO b_price(merchant_id, style_id, color_id, j_price, x_price, discount, s_price, code, up_date)
SELECT merchant_id, style_id, color_id, j_price, x_price, discount, s_price, code, GETDATE() FROM (
SELECT a.merchant_id, b.style_id, b.color_id, b.j_price, b.x_price, b.discount, b.s_price, a.id AS code,
ROW_NUMBER() OVER (PARTITION BY b.color_id ORDER BY a.set_date DESC, a.code DESC) AS n
FROM u_retailpricefollowsub b JOIN u_retailpricefollow a ON a.id = b.code
WHERE a.merchant_id = @merchant_id AND b.style_id = @style_id{(color_id == null ? "" : " AND b.color_id = @color_id")}) p WHERE p.n = 1", new { merchant_id, style_id, color_id });
        }

        /// <summary>b_price of the branch (of one style, or of all when style_id is null) as the price (s_followpricestyc, d_type 1) of each of its depots.</summary>
        static void Apply(DbBase db, string merchant_id, string style_id)
        {
            var style = style_id == null ? "" : " AND p.style_id = @style_id";
            db.Execute($@"DELETE FROM s_followpricestyc WHERE d_type = 1 AND EXISTS (SELECT 1 FROM b_price p JOIN b_depot d ON d.merchant_id = p.merchant_id
WHERE p.merchant_id = @merchant_id AND d.id = s_followpricestyc.depot_id AND p.style_id = s_followpricestyc.style_id AND p.color_id = s_followpricestyc.color_id{style});
INSERT INTO s_followpricestyc(d_type, depot_id, style_id, color_id, begdate, enddate, j_price, x_price, discount, s_price, code, cr_date)
SELECT 1, d.id, p.style_id, p.color_id, '1990-01-01', '2099-01-01', p.j_price, p.x_price, p.discount, p.s_price, p.code, GETDATE()
FROM b_price p JOIN b_depot d ON d.merchant_id = p.merchant_id WHERE p.merchant_id = @merchant_id{style}", new { merchant_id, style_id });
        }

        /// <summary>Styles (style_id, styleid, style_name, j_price) with their stock nums at @depot_id, where condition on style s; only those in stock when inStock. prefix: the business database's name and schema, for a query on the power database.</summary>
        static DbArray StockStyles(DbBase db, string prefix, string condition, object param, bool inStock)
        {
            return db.Query($@"SELECT s.id AS style_id, s.styleid, s.s_name AS style_name, s.j_price, COALESCE(SUM(k.nums), 0) AS nums
FROM {prefix}b_style s LEFT JOIN {prefix}b_clothing c ON c.style_id = s.id LEFT JOIN {prefix}b_stock k ON k.clothing_id = c.id AND k.depot_id = @depot_id
WHERE {condition} GROUP BY s.id, s.styleid, s.s_name, s.j_price{(inStock ? " HAVING SUM(k.nums) > 0" : "")} ORDER BY s.styleid", param);
        }
    }
}
