/*
 * Drives the goods receipt's APIs under business.producerk, plus the tail-goods and stock jobs
 * under other business. names, checking replies and the rows they leave in u_indepot,
 * u_indepotplan and b_stock. Call adds the producerk prefix only when the job doesn't already
 * start with business., so one helper reaches every API. Receipt builds a bill of 9 pieces; the
 * tests post, review, reprice and delete it, import tail goods and build receipts from notices.
 * Tests that read stock or locks use their own depot ids (dkp, dkk, dkc, dki, dkw, dkn), so each
 * sees only its own rows.
 */
using System.Linq;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The goods receipt (生产入库单) and the tail-goods jobs beside it.</summary>
    public class InDepotTests
    {
        static JObject Call(string job, object param, bool ok = true, string body = null)
        {
            return Db.Call(job.StartsWith("business.") ? job : "business.producerk." + job, param, body, ok);
        }

        static string Add(string id, string depot = "dk1")
        {
            // Receipts default to depot dk1, and get_date equals set_date here.
            return (string)Call("item.add", new { id, depot_id = depot, supplier_id = "sup1", merchant_id = "m001", set_date = "2026-12-13", get_date = "2026-12-13", comment = "入库", states = 0, bill = 0, d_type = 0 })["Data"];
        }

        /// <summary>A receipt with two styles: S1 red M 2, red L 3; S2 blue L 4.</summary>
        static void Receipt(string id, string depot = "dk1")
        {
            Add(id, depot);
            // Totals: 2 + 3 + 4 = 9 pieces at s_price 90.
            Db.SaveSub("business.producerk.sub.save", id, id + "L1", "S1", ("S1RM", 2), ("S1RL", 3));
            Db.SaveSub("business.producerk.sub.save", id, id + "L2", "S2", ("S2BL", 4));
        }

        static void States(string id, int states, bool ok = true, string message = null)
        {
            var result = Call("states.edit", new { id, states, date = "2026-12-13", comment = "" }, ok);
            if (message != null)
            {
                Assert.Equal(message, (string)result["MessageInfo"]);
            }
        }

        static int Stock(string depot, string sku)
        {
            // The on-hand quantity of one SKU in one depot.
            return Db.Row("SELECT nums FROM b_stock WHERE depot_id = @depot AND clothing_id = @sku", new { depot, sku }).GetInt32("nums");
        }

        static DbObject Header(string id)
        {
            return Db.Row("SELECT * FROM u_indepot WHERE id = @id", new { id });
        }

        [Fact]
        public void QueryFieldsShowPricesToWhoMayViewThem()
        {
            var fields = (JArray)Call("qfields.get", new { })["Data"];
            // The session's price-view flags are on, and the value column spsums must be among the
            // query fields.
            Assert.Contains(fields, f => (string)f["FieldName"] == "spsums");
        }

        [Fact]
        public void AddEditAndPage()
        {
            var code = Add("KA");
            // Editing before any state change is allowed and replaces the supplier.
            Call("item.edit", new { id = "KA", depot_id = "dk1", supplier_id = "sup2", comment = "改" });
            Assert.Equal("sup2", Header("KA").GetString("supplier_id"));
            var page = Call("page.get", new { pageindex = 1, code });
            Assert.Equal(1, (int)page["RecordCount"]);
        }

        [Fact]
        public void LinesStylesSubsEditAndDel()
        {
            Receipt("KL");
            Assert.Equal(2, ((JArray)Call("style.get", new { id = "KL" })["Data"]).Count);
            Assert.Equal(2, ((JArray)Call("sub.get", new { id = "KLL1" })["Data"]).Count);
            Call("sub.edit", new { id = "KLL1", code = "KL", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40, comment = "" });
            // Halving L1's price gives 5 × 50 + 4 × 90 = 610.
            Assert.Equal(5 * 50m + 4 * 90m, Header("KL").GetDecimal("spsums"));
            Call("sub.del", new { id = "KLL2", code = "KL" });
            // Deleting L2 leaves L1's 5 pieces.
            Assert.Equal(5, Header("KL").GetInt32("nums"));
        }

        [Fact]
        public void PostAndUnpostMoveTheStock()
        {
            Receipt("KP", "dkp");
            // A receipt posts straight from its new state, with no approval step, and adds its
            // pieces to dkp's stock.
            States("KP", 2);
            Assert.Equal(3, Stock("dkp", "S1RL"));
            Assert.Equal(4, Stock("dkp", "S2BL"));
            // A posted receipt can't be posted again or deleted.
            States("KP", 2, false, "单据已登账，不允许再次登账！");
            var del = Call("item.del", new { id = "KP" }, ok: false);
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)del["MessageInfo"]);
            States("KP", 4);
            // Unposting takes the stock back out.
            Assert.Equal(0, Stock("dkp", "S2BL"));
            States("KP", 4, false, "单据没有登账，不允许反登账！");
            // Once unposted, the receipt may be deleted.
            Call("item.del", new { id = "KP" });
            Assert.True(Header("KP").IsEmpty());
        }

        [Fact]
        public void ReviewOfAPostedReceiptAndItsPriceEdit()
        {
            Receipt("KR");
            // Review (item.fhstates.edit) is refused until the bill is posted.
            var unposted = Call("item.fhstates.edit", new { id = "KR", states = 1 }, ok: false);
            Assert.Equal("单据没有登帐，不允许此操作！", (string)unposted["MessageInfo"]);
            States("KR", 2);
            // Posted bills are listed by page.sure.get.
            Assert.Contains((JArray)Call("page.sure.get", new { pageindex = 1, code = Header("KR").GetString("code") })["Data"], r => (string)r["id"] == "KR");
            var lines = (JArray)Call("item.list.get", new { id = "KR" })["Data"];
            // item.list.get gives one row per style line: 2.
            Assert.Equal(2, lines.Count);
            Call("item.fhstates.edit", new { id = "KR", states = 1 });
            Assert.Equal(1, Header("KR").GetInt32("chk_sure"));
            // Each line gets new prices, and its listed old prices go as the log_ fields;
            // main_data carries the header fields.
            var body = new JArray(lines.Select(l => new JObject { ["code"] = "KR", ["id"] = l["id"], ["x_price"] = 100, ["discount"] = 0.5, ["s_price"] = 50, ["nums"] = l["nums"], ["log_x_price"] = l["x_price"], ["log_discount"] = l["discount"], ["log_s_price"] = l["s_price"] }));
            var header = Call("fhindepot.price.edit", new { id = "KR", main_data = "{\"selltype\":\"正价\"}" }, body: body.ToString())["Data"];
            // New header value: 9 pieces × 50 = 450, and selltype is taken from main_data.
            Assert.Equal(9 * 50m, (decimal)header["spsums"]);
            Assert.Equal("正价", (string)header["selltype"]);
        }

        [Fact]
        public void ReviewOnALockedDepotIsRefused()
        {
            Receipt("KK", "dkk");
            States("KK", 2);
            // A depot lock dated after the bill stops its review.
            Db.Sql("INSERT INTO b_depotlock(depot_id, lock_date) VALUES ('dkk', '2099-01-01')");
            var result = Call("item.fhstates.edit", new { id = "KK", states = 1 }, ok: false);
            Assert.Equal("收货地已锁帐，不允许此操作！", (string)result["MessageInfo"]);
        }

        [Fact]
        public void BatchDel()
        {
            Receipt("KB1");
            Receipt("KB2");
            Call("batch.item.del", new { id = "[{\"id\":\"KB1\"},{\"id\":\"KB2\"}]" });
            // Only the size lines are checked here.
            Assert.True(Db.Row("SELECT 1 AS n FROM u_indepotsub WHERE code IN ('KB1', 'KB2')").IsEmpty());
        }

        static JObject Row(string supplier, string name, string color, string size, int nums)
        {
            // One tail-goods import row: depot dkc, a fixed brand, year, season and category, cost
            // 50 and sell price 120; supplier, style name, colour, size and quantity vary.
            return new JObject { ["depot_id"] = "dkc", ["brand_id"] = "br1", ["supplier_id"] = supplier, ["stylename"] = name, ["year_id"] = "2026", ["season_id"] = "冬", ["xl_id"] = "外套", ["color_id"] = color, ["size_id"] = size, ["nums"] = nums, ["price"] = 50, ["sell_price"] = 120, ["st_buyer"] = "", ["st_dl"] = "" };
        }

        [Fact]
        public void CompanyIndepotMakesOneApprovedNoticePerSupplier()
        {
            var rows = new JArray(Row("supA", "尾货大衣", "R", "M", 2), Row("supA", "尾货大衣", "R", "L", 3), Row("supB", "尾货夹克", "B", "M", 1));
            // The rows go as the request body.
            Call("company.indepot", new { }, body: rows.ToString());
            var notices = Db.Row("SELECT COUNT(*) AS n, SUM(nums) AS nums, MIN(chk_sure) AS chk FROM u_indepotplan WHERE depot_id = 'dkc'");
            // Two suppliers give two notices holding 2 + 3 + 1 = 6 pieces, and a MIN(chk_sure) of
            // 1 means both come out approved.
            Assert.Equal(2, notices.GetInt32("n"));
            Assert.Equal(6, notices.GetInt32("nums"));
            Assert.Equal(1, notices.GetInt32("chk"));
            // A style not known so far is created under its supplier.
            Assert.False(Db.Row("SELECT id FROM b_style WHERE s_name = '尾货夹克' AND supplier_id = 'supB'").IsEmpty());
        }

        [Fact]
        public void BranchIndepotIsSwitchedOff()
        {
            // branch.indepot refuses with 功能已停用 (switched off), even for an empty list.
            Assert.Equal("功能已停用！", (string)Call("branch.indepot", new { }, ok: false, body: "[]")["MessageInfo"]);
        }

        [Fact]
        public void InventoryChangeRaisesTheStock()
        {
            var rows = new JArray(Row("supI", "调整衬衫", "R", "M", 7));
            rows[0]["depot_id"] = "dki";
            // The company job adds 7 pieces to dki's stock; the branch job is only checked to
            // report success on the same rows.
            Db.Call("business.company.inventory.change", new { }, rows.ToString());
            Assert.Equal(7, Db.Row("SELECT SUM(nums) AS n FROM b_stock WHERE depot_id = 'dki'").GetInt32("n"));
            Assert.True((bool)Db.Call("business.branch.inventory.change", new { }, rows.ToString())["Success"]);
        }

        [Fact]
        public void TailGoodsNoticeByStyleAndPrices()
        {
            // The notice takes its merchant from this depot (m009), not from the session's m001.
            Db.Sql("INSERT INTO b_depot(id, merchant_id) VALUES ('dkw', 'm009')");
            var subs = "[{\"clothing_id\":\"S1RM\",\"nums\":2},{\"clothing_id\":\"S1RL\",\"nums\":1}]";
            // subs is a JSON string, and znums 3 matches 2 + 1.
            Db.Call("business.wh.indepotplansub.save", new { style_id = "S1", depot_id = "dkw", supplier_id = "supW", in_price = 50, out_price = 100, znums = 3, subs });
            var plan = Db.Row("SELECT * FROM u_indepotplan WHERE depot_id = 'dkw'");
            Assert.Equal(3, plan.GetInt32("nums"));
            Assert.Equal("m009", plan.GetString("merchant_id"));
            var style = Db.Row("SELECT * FROM u_indepotplanstyle WHERE code = @id", new { id = plan.GetString("id") });
            // Discount 0.5 matches in_price over out_price, 50 / 100, and s_price equals the
            // in_price of 50.
            Assert.Equal(0.5m, style.GetDecimal("discount"));
            Assert.Equal(50m, style.GetDecimal("s_price"));
            var found = Db.Call("business.wh.indepotplan.get", new { styleid = "ST001" })["Data"];
            // The lookup by style number returns its rows as a JSON string in Data.data.
            Assert.Contains(JArray.Parse((string)found["data"]), r => (string)r["id"] == plan.GetString("id"));
            var sub = Db.Call("business.wh.indepotplansub.get", new { id = plan.GetString("id"), style_id = "S1" })["Data"];
            // The size lines come back as a JSON string in datas: the two saved.
            Assert.Equal(2, JArray.Parse((string)sub["datas"]).Count);
            // The price edit shows in the next lookup's costprice and sellprice.
            Db.Call("business.wh.price.edit", new { style_id = "S1", costprice = 45, sellprice = 130 });
            var price = Db.Call("business.wh.indepotplan.get", new { styleid = "ST001" })["Data"];
            Assert.Equal(45m, (decimal)price["costprice"]);
            Assert.Equal(130m, (decimal)price["sellprice"]);
        }

        [Fact]
        public void ReceiptFromAPostedNotice()
        {
            Db.Call("business.producerz.item.add", new { id = "KN", depot_id = "dkn", supplier_id = "sup1", set_date = "2026-12-13" });
            Db.SaveSub("business.producerz.sub.save", "KN", "KNL1", "S1", ("S1RM", 2));
            // Approval and then posting, the order a notice needs.
            Db.Call("business.producerz.states.edit", new { id = "KN", states = 1, date = "2026-12-13" });
            Db.Call("business.producerz.states.edit", new { id = "KN", states = 2, date = "2026-12-13" });
            Assert.Contains((JArray)Db.Call("business.produce.indent.plandata.ref", new { pageindex = 1 })["Data"], r => (string)r["id"] == "KN");
            Assert.NotEmpty((JArray)Db.Call("business.produce.indent.planfields.ref", new { })["Fields"]);
            // toplan.ref turns the posted notice into a receipt that points back to it through
            // cz_id and carries its 2 pieces.
            var receipt = Db.Call("business.produce.indent.toplan.ref", new { id = "KN", filter_ref_sub = "true" })["Data"];
            Assert.Equal("KN", (string)receipt["cz_id"]);
            Assert.Equal(2, (int)receipt["nums"]);
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            var layout = Db.Call("business.produce.sub.indepotfields.get", new { })["Data"];
            // Group field ids must not repeat.
            var ids = layout["group_fields"].Select(f => (int)f["Id"]).ToArray();
            Assert.Equal(ids.Length, ids.Distinct().Count());
            Receipt("KC");
            var rows = (JArray)Db.Call("BLIndepotFields.Query", new { id = "KC" })["Data"];
            // 3 rows, one per size line of KC.
            Assert.Equal(3, rows.Count);
        }
    }
}
