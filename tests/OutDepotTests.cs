/*
 * Drives the return-to-factory slip service through one shared Bill bound to the
 * business.producetc. prefix and the u_outdepot table. It covers the stock movement at posting and
 * the separate fhdata review step. Posting moves stock in b_stock for the bill's depot, which is
 * read back through Stock, and reversing the posting puts it back. After posting, a slip waits in
 * the fhdata list until fhdata.states.edit marks it reviewed, and a depot lock row blocks undoing
 * that mark.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The return-to-factory slip (次品退厂单), its review, and the slip made from a return notice.</summary>
    public class OutDepotTests
    {
        static readonly Bill bill = new Bill("business.producetc.", "u_outdepot");

        /// <summary>
        /// Reads the stock quantity for one depot and SKU. The posting test relies on it returning
        /// the signed balance, negatives included.
        /// </summary>
        static int Stock(string depot, string sku)
        {
            return Db.Row("SELECT nums FROM b_stock WHERE depot_id = @depot AND clothing_id = @sku", new { depot, sku }).GetInt32("nums");
        }

        [Fact]
        public void QueryFields()
        {
            var fields = (JArray)bill.Call("qfields.get", new { })["Data"];
            Assert.Contains(fields, f => (string)f["FieldName"] == "code");
        }

        [Fact]
        public void AddPageAndEdit()
        {
            var code = bill.Add("OA");
            // Adding records the caller, expected to be admin, as with_name.
            Assert.Equal("admin", bill.Header("OA").GetString("with_name"));
            var page = bill.Call("page.get", new { pageindex = 1, code });
            Assert.Equal("OA", (string)page["Data"][0]["id"]);
            bill.Call("item.edit", new { id = "OA", depot_id = "d002", supplier_id = "sup2", comment = "改" });
            Assert.Equal("sup2", bill.Header("OA").GetString("supplier_id"));
        }

        [Fact]
        public void LinesAndTotals()
        {
            bill.Fill("OS");
            var styles = (JArray)bill.Call("style.get", new { id = "OS" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, styles.Select(s => (string)s["styleid"]));
            Assert.Equal(2, ((JArray)bill.Call("sub.get", new { id = "OSL1" })["Data"]).Count);
            bill.Call("sub.edit", new { id = "OSL2", code = "OS", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40 });
            // After OSL2 is repriced to 50: 5 × 90 + 4 × 50 = 650.
            Assert.Equal(5 * 90m + 4 * 50m, bill.Header("OS").GetDecimal("spsums"));
            bill.Call("sub.del", new { id = "OSL1", code = "OS" });
            Assert.Equal(4, bill.Header("OS").GetInt32("nums"));
            // A clothing_id that matches no product is rejected with a not-found message instead
            // of being saved.
            var saved = bill.Call("sub.save", new { code = "OS", data_style = "{\"id\":\"OSL3\",\"style_id\":\"S1\"}", data_sub = "[{\"clothing_id\":\"0\",\"nums\":1}]" }, ok: false);
            Assert.Equal("未找到此货号，请重新输入！", (string)saved["MessageInfo"]);
        }

        [Fact]
        public void DelAndBatchDelLogAndRemove()
        {
            // After deletion the header is gone, but s_log keeps the bill's code under its id.
            var code = bill.Add("OX");
            bill.Call("item.del", new { id = "OX" });
            Assert.True(bill.Header("OX").IsEmpty());
            Assert.Equal(code, Db.Row("SELECT bill_code FROM s_log WHERE bill_id = 'OX'").GetString("bill_code"));
            bill.Fill("OY1");
            bill.Fill("OY2");
            bill.Call("batch.item.del", new { id = "[{\"id\":\"OY1\"},{\"id\":\"OY2\"}]" });
            // Batch delete also removes the size rows of both slips.
            Assert.True(Db.Row("SELECT * FROM u_outdepotsub WHERE code IN ('OY1', 'OY2')").IsEmpty());
        }

        [Fact]
        public void PostTakesStockOutAndUnpostPutsItBack()
        {
            // Seeds 10 pieces of S1RM in depot dOT, while S1BL gets no stock row.
            Db.Sql("INSERT INTO b_stock(depot_id, clothing_id, nums) VALUES ('dOT', 'S1RM', 10)");
            // The second argument puts the bill in depot dOT.
            bill.Fill("OT", "dOT");
            bill.States("OT", 1);
            // A second approval is refused as already reviewed.
            bill.States("OT", 1, false, "单据已复核，不允许再次复核！");
            bill.States("OT", 2);
            // Posting takes out Fill's S1 sizes: 10 − 2 = 8 for S1RM and 0 − 3 = −3 for S1BL, so
            // stock may go negative.
            Assert.Equal(8, Stock("dOT", "S1RM"));
            Assert.Equal(-3, Stock("dOT", "S1BL"));
            bill.States("OT", 2, false, "单据已登账，不允许再次登账！");
            // Reversing the posting returns the two S1RM pieces.
            bill.States("OT", 4);
            Assert.Equal(10, Stock("dOT", "S1RM"));
            bill.States("OT", 4, false, "单据没有登账，不允许反登账！");
            // Reversing approval after the posting is undone clears chk_sure.
            bill.States("OT", 3);
            Assert.Equal(0, bill.Header("OT").GetInt32("chk_sure"));
        }

        [Fact]
        public void ReviewListPriceEditAndLock()
        {
            bill.Fill("OR", "dOR");
            // Review is refused until the slip is posted.
            Assert.Equal("单据没有登帐，不允许此操作！", (string)bill.Call("fhdata.states.edit", new { id = "OR", states = 1 }, ok: false)["MessageInfo"]);
            bill.States("OR", 1);
            bill.States("OR", 2);
            // A slip that is posted but not yet reviewed shows in the fhdata waiting list.
            var waiting = (JArray)bill.Call("fhdata.page.get", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.Contains(waiting, s => (string)s["id"] == "OR");
            var lines = (JArray)bill.Call("fhdata.sub.get", new { id = "OR" })["Data"];
            Assert.Equal(new[] { "ORL1", "ORL2" }, lines.Select(l => (string)l["id"]));
            // One edit row per line: new prices for ORL1 plus log_ fields holding the prices being
            // replaced. It is sent as the request body, while the header fields go in main_data.
            var edit = "[{\"code\":\"OR\",\"id\":\"ORL1\",\"x_price\":120,\"discount\":0.5,\"s_price\":60,\"nums\":5,\"log_x_price\":100,\"log_discount\":1,\"log_s_price\":90}]";
            var header = bill.Call("fhdata.price.edit", new { id = "OR", main_data = "{\"selltype\":\"正价\"}" }, body: edit)["Data"];
            // ORL1 becomes 5 × 60 and ORL2 keeps 4 × 90, so spsums = 300 + 360 = 660.
            Assert.Equal(5 * 60m + 4 * 90m, (decimal)header["spsums"]);
            Assert.Equal("正价", (string)header["selltype"]);
            Assert.Equal(60m, (decimal)bill.Call("sub.get", new { id = "ORL1" })["Data"][0]["s_price"]);
            // Review sets fh to 1 and drops the slip from the waiting list.
            bill.Call("fhdata.states.edit", new { id = "OR", states = 1 });
            Assert.Equal(1, bill.Header("OR").GetInt32("fh"));
            waiting = (JArray)bill.Call("fhdata.page.get", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.DoesNotContain(waiting, s => (string)s["id"] == "OR");
            // A lock row for depot dOR blocks undoing the review with states 0.
            Db.Sql("INSERT INTO b_depotlock(depot_id, lock_date) VALUES ('dOR', '2099-01-01')");
            Assert.Equal("收货地已锁帐，不允许此操作！", (string)bill.Call("fhdata.states.edit", new { id = "OR", states = 0 }, ok: false)["MessageInfo"]);
            // fhdata.sub.get refuses an unknown bill id.
            Assert.Equal("单据不存在，不允许此操作！", (string)bill.Call("fhdata.sub.get", new { id = "none" }, ok: false)["MessageInfo"]);
        }

        [Fact]
        public void StyleSupplierCheck()
        {
            // Gives style S1 supplier sup1 and leaves S2 as it was.
            Db.Sql("UPDATE b_style SET supplier_id = 'sup1' WHERE id = 'S1'");
            bill.Add("OC");
            Db.SaveSub("business.producetc.sub.save", "OC", "OCL1", "S1", ("S1RM", 1));
            // With only S1 lines, the check returns no Tag.
            var clean = bill.Call("stylesupp.sub.check", new { id = "OC" });
            Assert.Null((string)clean["Tag"]);
            Db.SaveSub("business.producetc.sub.save", "OC", "OCL2", "S2", ("S2RM", 1));
            // Adding an S2 line, whose supplier the assertions expect to differ, makes the check
            // return Tag −1 and list that style as ST002.
            var odd = bill.Call("stylesupp.sub.check", new { id = "OC" });
            Assert.Equal(-1, (int)odd["Tag"]);
            Assert.Equal(new[] { "ST002" }, ((JArray)odd["Data"]).Select(s => (string)s["styleid"]));
        }

        [Fact]
        public void SlipFromAPostedNotice()
        {
            Db.Call("business.producetz.item.add", new { id = "OP", depot_id = "d001", supplier_id = "sup1", set_date = "2026-12-13" });
            // Notice OP carries 2 + 3 = 5 pieces of S1, and the update marks it approved and
            // posted.
            Db.SaveSub("business.producetz.sub.save", "OP", "OPL1", "S1", ("S1RM", 2), ("S1BL", 3));
            Db.Sql("UPDATE u_outdepotplan SET chk_sure = 1, sure = 1 WHERE id = 'OP'");
            var fields = Db.Call("business.produce.outdepot.planfields.ref", new { });
            Assert.Contains((JArray)fields["Data"], f => (string)f["FieldName"] == "code");
            var page = (JArray)Db.Call("business.produce.outdepot.plandata.ref", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.Contains(page, p => (string)p["id"] == "OP");
            // toplan.ref returns an array, and its first slip carries the five pieces with cz_id
            // OP.
            var slip = Db.Call("business.produce.outdepot.toplan.ref", new { id = "OP", filter_ref_sub = "True" })["Data"][0];
            Assert.Equal("OP", (string)slip["cz_id"]);
            Assert.Equal(5, (int)slip["nums"]);
            // The slip now refers to OP, so OP's posting cannot be reversed.
            Assert.Equal("单据已被参照，不允许反登账！", (string)Db.Call("business.producetz.states.edit", new { id = "OP", states = 4 }, ok: false)["MessageInfo"]);
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            var layout = Db.Call("business.produce.sub.outdepotfields.get", new { })["Data"];
            Assert.Equal("Query", (string)layout["report_query"]);
            Assert.Equal("tb.sizeid", (string)layout["cross_fields"][0]["FieldName"]);
            bill.Fill("OQ");
            var rows = (JArray)Db.Call("BLOutdepotFields.Query", new { id = "OQ" })["Data"];
            // Three rows come back for Fill's lines, and ST002's four pieces at 90 sum to 360.
            Assert.Equal(3, rows.Count);
            Assert.Equal(4 * 90m, (decimal)rows.First(r => (string)r["styleid"] == "ST002")["spsums"]);
        }
    }
}
