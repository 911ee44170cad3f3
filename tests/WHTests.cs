/*
 * Tests the "business.wh." routes for tail goods: receipt lookup, picked styles and depots,
 * merging uploaded depot quantities, boxes and shipments, stock, and branch pricing. Call adds the
 * route prefix and, before the first request, seeds under a lock one extra colour and four depots
 * shared by all these tests. Style builds a style coded as its id plus "C", with one SKU for each
 * of colours R, B, WG and sizes M, L, and stock at d001 for any SKUs given. Each test then drives
 * the routes with its own style and reads the results back from both the responses and the tables.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>
    /// The tail-goods flows (尾货流程). The session's merchant m001 has four depots: d001 (the session's depot) and the
    /// ones made here, two of them branch companies (d_type 1). Each test uses its own style.
    /// </summary>
    public class WHTests
    {
        /// <summary>
        /// The lock and the static flag make the shared seed insert run once per process even when
        /// several Calls start at once.
        /// </summary>
        static readonly object gate = new object();
        static bool ready;

        static JObject Call(string job, object param, string body = null, bool ok = true)
        {
            lock (gate)
            {
                if (!ready)
                {
                    // d001 is type 0, WF1 and WF2 are branch companies (type 1), and WS3 is type
                    // 2.
                    Db.Sql(@"INSERT INTO b_color(id, colorid, c_name) VALUES ('WG', '09', '绿');
INSERT INTO b_depot(id, merchant_id, d_name, depotid, d_type) VALUES ('d001', 'm001', '总仓', 'W01', 0), ('WF1', 'm001', '分公司一', 'FGS1', 1), ('WF2', 'm001', '分公司二', 'FGS2', 1), ('WS3', 'm001', '店三', 'SD3', 2)");
                    // ready is set only after the insert succeeds, so if it throws, the next Call
                    // tries again.
                    ready = true;
                }
            }
            // body is sent as the request body for routes that take a JSON payload; ok: false is
            // for calls expected to fail.
            return Db.Call("business.wh." + job, param, body, ok);
        }

        /// <summary>Style id (code id + "C") in colours R, B, WG and sizes M, L, with stock at d001 of the SKUs given.</summary>
        static void Style(string id, params (string sku, int nums)[] stock)
        {
            // SKU ids join style, colour and size ids, so style WA in red, size M is "WARM".
            Db.Sql(@"INSERT INTO b_style(id, styleid, s_name, j_cost, j_price) VALUES (@id, @code, '尾货', 40, 100);
INSERT INTO b_clothing(id, style_id, color_id, size_id) SELECT CONCAT(CAST(@id AS varchar(50)), c.id, z.id), CAST(@id AS varchar(50)), c.id, z.id FROM b_color c, b_size z WHERE c.id IN ('R', 'B', 'WG') AND z.id IN ('M', 'L');
INSERT INTO b_stylesubc(style_id, color_id) SELECT CAST(@id AS varchar(50)), id FROM b_color WHERE id IN ('R', 'B', 'WG')", new { id, code = id + "C" });
            // Only the SKUs passed in get a stock row; any other SKU has none at d001.
            foreach (var (sku, nums) in stock)
            {
                Db.Sql("INSERT INTO b_stock(depot_id, clothing_id, nums) VALUES ('d001', @sku, @nums)", new { sku, nums });
            }
        }

        static JArray Rows(JObject result)
        {
            return (JArray)result["Data"];
        }

        [Fact]
        public void TailGoodsReceipts()
        {
            Style("WA", ("WARM", 4));
            Db.Sql(@"INSERT INTO u_indepot(id, code, supplier_id, depot_id, set_date) VALUES ('WI1', 'WIN1', 'supW', 'WS3', '2026-12-10 15:00'), ('WI2', 'WIN2', 'supW', 'WS3', '2026-12-12');
INSERT INTO u_indepotsub(id, code, style_code, clothing_id, nums) VALUES ('WIS1', 'WI1', 'x', 'WARM', 3), ('WIS2', 'WI2', 'y', 'WARM', 2), ('WIS3', 'WI2', 'y', 'WABL', 1)");
            // The date range keeps WI1, dated on startdate with a time, and drops WI2, which falls
            // after enddate.
            var bills = Rows(Call("indepot.query", new { supplier_id = "supW", depot_id = "WS3", startdate = "2026-12-10", enddate = "2026-12-11" }));
            Assert.Equal(new[] { "WI1" }, bills.Select(b => (string)b["id"]));
            Assert.Equal("WIN2", (string)Rows(Call("indepotinfo.query", new { id = "WI2" }))[0]["code"]);
            var lines = Rows(Call("indepotsubs.query", new { ids = "WI1,WI2", setdepot_id = "d001" }));
            var red = lines.First(l => (string)l["clothing_id"] == "WARM");
            // The two receipts' WARM lines are merged, 3 + 2 = 5, and stock shows d001's 4 from
            // Style; WABL makes the second line.
            Assert.Equal(5, (int)red["nums"]);
            Assert.Equal(4, (int)red["stock"]);
            Assert.Equal(2, lines.Count);
            // An empty supplier_id is refused with Code 301.
            Assert.Equal(301, (int)Call("indepot.query", new { supplier_id = "", depot_id = "WS3", startdate = "2026-12-10", enddate = "2026-12-11" }, ok: false)["Code"]);
        }

        [Fact]
        public void PickedStylesAndDepots()
        {
            // WP has +3 and -3 of stock, so its style total is 0 while one SKU still shows 3.
            Style("WP", ("WPRM", 3), ("WPBL", -3));
            Style("WQ", ("WQRM", 2));
            Db.Sql("INSERT INTO s_selectstyle(user_id, style_id) VALUES ('u001', 'WP'), ('u001', 'WQ'); INSERT INTO s_selectdepot(user_id, depot_id) VALUES ('u001', 'WF1'), ('u001', 'WS3')");
            var skus = Rows(Call("skus.query", new { setdepot_id = "d001" }));
            Assert.Equal(3, (int)skus.First(s => (string)s["clothing_id"] == "WPRM")["nums"]);
            // Of the two picked depots only WF1 is type 1, so filtering on d_type 1 drops WS3.
            Assert.Equal(new[] { "WF1" }, Rows(Call("selectdpts.query", new { d_type = 1 })).Select(d => (string)d["depot_id"]));
            var styles = Rows(Call("selectstyles.query", new { depot_id = "d001" }));
            Assert.Equal(0, (int)styles.First(s => (string)s["style_id"] == "WP")["nums"]);
            Assert.Equal(2, (int)styles.First(s => (string)s["style_id"] == "WQ")["nums"]);
            // The "nodisplay0" flag hides styles whose total stock is 0, so WP drops out and WQ
            // stays.
            var inStock = Rows(Call("selectstyles.query", new { depot_id = "d001", flag = "nodisplay0" }));
            Assert.DoesNotContain(inStock, s => (string)s["style_id"] == "WP");
            Assert.Contains(inStock, s => (string)s["style_id"] == "WQ");
            Assert.DoesNotContain(Rows(Call("selectstyles8.query", new { flag = "nodisplay0" })), s => (string)s["style_id"] == "WP");
            Assert.Contains(Rows(Call("selstyles.query", new { })), s => (string)s["style_id"] == "WP");
        }

        [Fact]
        public void ExcelDepotsMerge()
        {
            var depots = Rows(Call("exceldepot.get", new { }, "[{\"depotid\":\"FGS1\",\"nums\":2},{\"depotid\":\"XX\",\"nums\":9},{\"depotid\":\"FGS1\",\"nums\":3},{\"depotid\":\"FGS2\",\"nums\":1}]"));
            // Rows are merged by depotid and mapped to depot ids: FGS1 gives 2 + 3 = 5 for WF1,
            // FGS2 gives 1 for WF2, and the unknown XX is dropped.
            Assert.Equal(new[] { "WF1:5", "WF2:1" }, depots.Select(d => $"{d["depot_id"]}:{d["nums"]}"));
            var sizes = Rows(Call("exceldepot.get3", new { }, "[{\"depotid\":\"FGS1\",\"sizeid\":\"M\",\"nums\":2},{\"depotid\":\"FGS1\",\"sizeid\":\"M\",\"nums\":3},{\"depotid\":\"FGS1\",\"sizeid\":\"L\",\"nums\":1},{\"depotid\":\"XX\",\"sizeid\":\"M\",\"nums\":1}]"));
            // get3 merges by depot and size in the same way, keeping M before L as first seen.
            Assert.Equal(new[] { "WF1:M:5", "WF1:L:1" }, sizes.Select(d => $"{d["depot_id"]}:{d["sizeid"]}:{d["nums"]}"));
        }

        [Fact]
        public void BoxesAndShipment()
        {
            Style("WB", ("WBRM", 10));
            var box = "[{\"suppliername\":\"尾货商\",\"setdepot_id\":\"d001\",\"setmerchant_id\":\"m001\",\"depot_id\":\"WF1\",\"merchant_id\":\"m001\",\"styles\":[{\"style_id\":\"WB\"}],\"subs\":[{\"style_id\":\"WB\",\"clothing_id\":\"WBRM\",\"nums\":2}]}]";
            Call("sellstylebox.add", new { comment = "箱" }, box);
            Call("sellstylebox.add", new { comment = "箱" }, box);
            var boxes = Db.Row("SELECT MIN(boxid) AS first, MAX(boxid) AS last, COUNT(*) AS n FROM u_stylebox WHERE suppliername = '尾货商'");
            // Two adds of the same box get box ids one apart, each ten digits long.
            Assert.Equal(long.Parse(boxes.GetString("first")) + 1, long.Parse(boxes.GetString("last")));
            Assert.Matches(@"^\d{10}$", boxes.GetString("first"));
            // A box with no lines is refused.
            Assert.Equal("没有明细数据，不允许生成发货单！", (string)Call("sellstylebox.add", new { }, "[{\"setdepot_id\":\"d001\",\"styles\":[],\"subs\":[]}]", ok: false)["MessageInfo"]);

            // The shipment's header is found through its style line WBS, because sell.add gives it
            // a new id.
            Call("sell.add", new { }, "[{\"setdepot_id\":\"d001\",\"setmerchant_id\":\"m001\",\"depot_id\":\"WS3\",\"merchant_id\":\"m001\",\"styles\":[{\"id\":\"WBS\",\"boxid\":\"L00001\",\"style_id\":\"WB\"}],\"subs\":[{\"id\":\"WBS1\",\"style_code\":\"WBS\",\"clothing_id\":\"WBRM\",\"nums\":3},{\"id\":\"WBS2\",\"style_code\":\"WBS\",\"clothing_id\":\"WBBL\",\"nums\":1}]}]");
            var sell = Db.Row("SELECT * FROM u_sell WHERE id = (SELECT code FROM u_sellstyle WHERE id = 'WBS')");
            Assert.Equal(1, sell.GetInt32("send_sure"));
            // 3 + 1 units at the style's j_price of 100 give nums 4 and j_amount 400, and the bill
            // comes back already sent.
            Assert.Equal(4, sell.GetInt32("nums"));
            Assert.Equal(400m, sell.GetDecimal("j_amount"));
            // d001's WBRM stock drops from 10 by the 3 shipped to 7; WBBL has no stock row at
            // d001.
            Assert.Equal(7, Db.Row("SELECT nums FROM b_stock WHERE depot_id = 'd001' AND clothing_id = 'WBRM'").GetInt32("nums"));
            var id = sell.GetString("id");
            // flag 0 returns the two size lines, flag 1 the style rows with the style code "WBC",
            // and flag 2 returns nothing for this bill.
            Assert.Equal(2, Rows(Call("recv.detail.query", new { flag = "0", id })).Count);
            Assert.Equal("WBC", (string)Rows(Call("recv.detail.query", new { flag = "1", id }))[0]["styleid"]);
            Assert.Empty(Rows(Call("recv.detail.query", new { flag = "2", id })));
        }

        [Fact]
        public void StockColourAndRetiredPricing()
        {
            Style("WS", ("WSRM", 6));
            Assert.Equal(6, (int)Rows(Call("stock.query", new { style_id = "WS", depot_id = "d001" })).First(s => (string)s["clothing_id"] == "WSRM")["nums"]);
            // Colours are looked up by colorid; "09" is the WG colour from the shared seed.
            Assert.Equal("绿", (string)Call("color.query", new { colorid = "09" })["Data"]["c_name"]);
            var missing = Call("color.query", new { colorid = "99" });
            // An unknown colour comes back with Success false and a message.
            Assert.False((bool)missing["Success"]);
            Assert.Equal("未找到次颜色编码", (string)missing["MessageInfo"]);
            // The old colour-break pricing route only answers with a notice to use the new pricing
            // menu.
            Assert.Equal("此功能已停用，请使用新的定价菜单！", (string)Call("branch.breakcolor.save", new { }, ok: false)["MessageInfo"]);
        }

        [Fact]
        public void FullPriceForEveryDepotAndColour()
        {
            Style("WZ", ("WZRM", 2));
            // A style with stock but no price yet is listed here; once priced it leaves this list
            // and shows up in zj.query.
            Assert.Contains(Rows(Call("stock.nodjsty.query", new { })), s => (string)s["style_id"] == "WZ");
            Call("branchzjdj.save", new { style_id = "WZ", s_price = 199 });
            // The first save writes 12 rows for WZ, all of type 1, at 199 with discount 1.
            Assert.Equal(12, Db.Row("SELECT COUNT(*) AS n FROM s_followpricestyc WHERE style_id = 'WZ' AND d_type = 1 AND s_price = 199 AND discount = 1").GetInt32("n"));
            Call("branchzjdj.save", new { style_id = "WZ", s_price = 188 });
            // A missing s_price is refused with a message, and an empty style_id with Code 301.
            Assert.Equal("定价价格不能为空！", (string)Call("branchzjdj.save", new { style_id = "WZ" }, ok: false)["MessageInfo"]);
            var rows = Db.Row("SELECT COUNT(*) AS n, MAX(s_price) AS price, COUNT(update_date) AS updated FROM s_followpricestyc WHERE style_id = 'WZ'");
            // Saving again at 188 updates the same 12 rows in place, and each now has update_date
            // set.
            Assert.Equal(12, rows.GetInt32("n"));
            Assert.Equal(188m, rows.GetDecimal("price"));
            Assert.Equal(12, rows.GetInt32("updated"));
            Assert.Contains(Rows(Call("zj.query", new { })), s => (string)s["style_id"] == "WZ");
            Assert.DoesNotContain(Rows(Call("stock.nodjsty.query", new { })), s => (string)s["style_id"] == "WZ");
            Assert.Equal(301, (int)Call("branchzjdj.save", new { style_id = "", s_price = 1 }, ok: false)["Code"]);
        }

        [Fact]
        public void ColourSplitPricingPostsTheAdjustment()
        {
            Style("WD", ("WDRM", 5));
            Assert.Contains(Rows(Call("stock.nodjsty.query", new { })), s => (string)s["style_id"] == "WD");
            // The save maps colour codes to colour ids: the 150 line lands on R and the 120 line
            // on B in b_price.
            Call("branchdj.save", new { style_id = "WD", subs = "[{\"style_id\":\"WD\",\"colorid\":\"01\",\"size_id\":\"M\",\"x_price\":150,\"nums\":2},{\"style_id\":\"WD\",\"colorid\":\"02\",\"size_id\":\"L\",\"x_price\":120,\"nums\":1}]" });
            var prices = Db.Row("SELECT STRING_AGG(CONCAT(color_id, ':', s_price), ',' ORDER BY color_id) AS prices FROM b_price WHERE merchant_id = 'm001' AND style_id = 'WD'");
            Assert.Equal("B:120.00,R:150.00", prices.GetString("prices"));
            Assert.Equal(8, Db.Row("SELECT COUNT(*) AS n FROM s_followpricestyc WHERE style_id = 'WD'").GetInt32("n"));
            var adjustment = Db.Row("SELECT a.* FROM u_inventory a JOIN u_inventorystyle b ON b.code = a.id WHERE b.style_id = 'WD'");
            Assert.Equal(1, adjustment.GetInt32("sure"));
            // The save also makes a posted stock adjustment: 150 × 2 + 120 × 1 = 420.
            Assert.Equal(420m, adjustment.GetDecimal("xpsums"));
            // The adjustment adds the sent quantities to stock, so WDRM at d001 goes from 5 to 7.
            Assert.Equal(7, Db.Row("SELECT nums FROM b_stock WHERE depot_id = 'd001' AND clothing_id = 'WDRM'").GetInt32("nums"));
            // Pricing marks the style with oldflag 1, and the style leaves both the unpriced list
            // and zj.query.
            Assert.Equal(1, Db.Row("SELECT oldflag FROM b_style WHERE id = 'WD'").GetInt32("oldflag"));
            Assert.DoesNotContain(Rows(Call("stock.nodjsty.query", new { })), s => (string)s["style_id"] == "WD");
            Assert.DoesNotContain(Rows(Call("zj.query", new { })), s => (string)s["style_id"] == "WD");
            Assert.Contains(Rows(Call("history.pricesty.query", new { price = 150, flag = "nodisplay0" })), s => (string)s["style_id"] == "WD");

            // datas2 is a JSON string inside Data that holds one row per colour with a column per
            // size.
            var grid = JArray.Parse((string)Call("stydetail8.query", new { style_id = "WD" })["Data"]["datas2"]);
            Assert.Equal(7, (int)grid.First(r => (string)r["color_id"] == "R")["M"]);
            var flat = Call("stydetail8.query1", new { style_id = "WD" })["Data"];
            // The total of 8 is WDRM's 7 plus the 1 unit posted to WDBL, across sizes M and L.
            Assert.Equal(8, (int)JObject.Parse((string)flat["stock"])["nums"]);
            Assert.Equal(2, JArray.Parse((string)flat["sizes"]).Count);
            Assert.Equal(150m, (decimal)JArray.Parse((string)flat["datas1"]).First(r => (string)r["clothing_id"] == "WDRM")["s_price"]);
        }

        [Fact]
        public void RefreshAndApplyTheBranchPrices()
        {
            // WR has no stock at all; the save still runs with a quantity of 0.
            Style("WR");
            Call("branchdj.save", new { style_id = "WR", subs = "[{\"style_id\":\"WR\",\"colorid\":\"01\",\"size_id\":\"M\",\"x_price\":150,\"nums\":0}]" });
            // The follow-up rows are changed to 111 and the s_followpricestyc rows removed, so any
            // 111 values after this must come from refresh and save.
            Db.Sql("UPDATE u_retailpricefollowsub SET x_price = 111, s_price = 111 WHERE style_id = 'WR'; DELETE FROM s_followpricestyc WHERE style_id = 'WR'");
            Call("branch.styleprice.refresh", new { style_id = "WR" });
            // refresh copies the follow-up price of 111 into b_price.
            Assert.Equal(111m, Db.Row("SELECT s_price FROM b_price WHERE style_id = 'WR'").GetDecimal("s_price"));
            Call("branch.alldepot.price.save", new { });
            // Saving for all depots rebuilds the rows from that price: 4 rows at 111.
            Assert.Equal(4, Db.Row("SELECT COUNT(*) AS n FROM s_followpricestyc WHERE style_id = 'WR' AND s_price = 111").GetInt32("n"));
        }
    }
}
