/*
 * Drives the arrival notice's APIs under business.producerz against the test database, checking
 * both their replies and the rows in u_indepotplan and its line tables. Notice builds a bill with
 * Add and one sub.save per style line; the tests then cover header and line edits, deletion, the
 * state rules and the cross report. State 1 approves, 2 posts, 3 undoes approval and 4 undoes
 * posting, as the refusal messages show. The SystemParams collection keeps xUnit from running this
 * class beside the other classes in it; one test here rewrites s_sysparam.
 */
using System.Linq;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The arrival notice (到货通知单).</summary>
    [Collection("SystemParams")]
    public class InDepotPlanTests
    {
        static JObject Call(string job, object param, bool ok = true)
        {
            return Db.Call("business.producerz." + job, param, ok: ok);
        }

        static string Add(string id)
        {
            // Data of the reply is the new bill number, not the id.
            return (string)Call("item.add", new { id, depot_id = "d001", supplier_id = "sup1", merchant_id = "m001", set_date = "2026-12-13", get_date = "2026-12-20", comment = "到货", states = 0, bill = 0, d_type = 0 })["Data"];
        }

        static void SaveSub(string id, string line, string style, params (string sku, int nums)[] subs)
        {
            Db.SaveSub("business.producerz.sub.save", id, line, style, subs);
        }

        /// <summary>A notice with two styles: S1 red 2 + 3, blue 0; S2 blue 4.</summary>
        static void Notice(string id)
        {
            Add(id);
            // The blue S1 sizes carry 0, and approval drops them; the bill holds 2 + 3 + 0 + 0 + 4
            // = 9 pieces at s_price 90.
            SaveSub(id, id + "L1", "S1", ("S1RM", 2), ("S1RL", 3), ("S1BM", 0), ("S1BL", 0));
            SaveSub(id, id + "L2", "S2", ("S2BL", 4));
        }

        static void States(string id, int states, bool ok = true, string message = null)
        {
            // A refusal's MessageInfo is checked only when a message is given.
            var result = Call("states.edit", new { id, states, date = "2026-12-13", comment = "" }, ok);
            if (message != null)
            {
                Assert.Equal(message, (string)result["MessageInfo"]);
            }
        }

        static DbObject Header(string id)
        {
            return Db.Row("SELECT * FROM u_indepotplan WHERE id = @id", new { id });
        }

        [Fact]
        public void QueryFields()
        {
            var fields = (JArray)Call("qfields.get", new { })["Data"];
            Assert.Contains(fields, f => (string)f["FieldName"] == "code");
        }

        [Fact]
        public void AddGivesABillNumber()
        {
            var code = Add("ZA");
            // The number is twelve digits and is stored as the header's code.
            Assert.Matches(@"^\d{12}$", code);
            Assert.Equal(code, Header("ZA").GetString("code"));
        }

        [Fact]
        public void AddWithoutIdOrDepotIsRefused()
        {
            // An empty depot and then a missing id are both refused with 301,
            // CloudState.InvalidParameter.
            var result = Call("item.add", new { id = "ZB", depot_id = "", supplier_id = "sup1" }, ok: false);
            Assert.Equal(301, (int)result["Code"]);
            result = Call("item.add", new { depot_id = "D1", supplier_id = "SUP1" }, ok: false);
            Assert.Equal(301, (int)result["Code"]);
            Assert.Equal("id不能为空！", (string)result["MessageInfo"]);
        }

        [Fact]
        public void PageFiltersByCode()
        {
            var code = Add("ZP");
            // Filtering page 1 by the fresh bill number must find only this bill.
            var page = Call("page.get", new { pageindex = 1, code });
            Assert.Equal(1, (int)page["RecordCount"]);
            Assert.Equal("ZP", (string)page["Data"][0]["id"]);
        }

        [Fact]
        public void SaveSubShowsInStyleAndSubAndTotals()
        {
            Notice("ZS");
            var styles = (JArray)Call("style.get", new { id = "ZS" })["Data"];
            // S1's style line sums its sizes: 2 + 3 + 0 + 0 = 5; before approval all four of its
            // size lines stay.
            Assert.Equal(new[] { "ST001", "ST002" }, styles.Select(s => (string)s["styleid"]));
            Assert.Equal(5, (int)styles[0]["nums"]);
            var subs = (JArray)Call("sub.get", new { id = "ZSL1" })["Data"];
            Assert.Equal(4, subs.Count);
            Assert.Equal(9, Header("ZS").GetInt32("nums"));
            // Header value: 9 pieces × s_price 90 = 810.
            Assert.Equal(810m, Header("ZS").GetDecimal("spsums"));
        }

        [Fact]
        public void SaveSubAgainReplacesTheStyleLine()
        {
            Notice("ZR");
            // Saving ZRL1 again with only S1RM 1 replaces its sizes, so the header holds 1 + 4 =
            // 5, not 10.
            SaveSub("ZR", "ZRL1", "S1", ("S1RM", 1));
            Assert.Single((JArray)Call("sub.get", new { id = "ZRL1" })["Data"]);
            Assert.Equal(5, Header("ZR").GetInt32("nums"));
        }

        [Fact]
        public void EditSubChangesPricesAndTotals()
        {
            Notice("ZE");
            Call("sub.edit", new { id = "ZEL1", code = "ZE", x_price = 120, discount = 0.8, s_price = 96, j_price = 120, j_cost = 45, comment = "改价" });
            Assert.Equal(96m, (decimal)Call("sub.get", new { id = "ZEL1" })["Data"][0]["s_price"]);
            // Only L1 is repriced: 5 × 96 + 4 × 90 = 840.
            Assert.Equal(5 * 96m + 4 * 90m, Header("ZE").GetDecimal("spsums"));
        }

        [Fact]
        public void DelSubRemovesTheStyleLine()
        {
            Notice("ZD");
            Call("sub.del", new { id = "ZDL1", code = "ZD" });
            Assert.Single((JArray)Call("style.get", new { id = "ZD" })["Data"]);
            // Only S2's 4 pieces remain.
            Assert.Equal(4, Header("ZD").GetInt32("nums"));
        }

        [Fact]
        public void EditChangesTheHeader()
        {
            Add("ZH");
            Call("item.edit", new { id = "ZH", depot_id = "d002", supplier_id = "sup2", set_date = "2026-12-14", comment = "改" });
            Assert.Equal("d002", Header("ZH").GetString("depot_id"));
            Assert.Equal("改", Header("ZH").GetString("comment"));
        }

        [Fact]
        public void DelRemovesTheBillAndItsLines()
        {
            Notice("ZX");
            Call("item.del", new { id = "ZX" });
            // Both the header and its size lines must be gone.
            Assert.True(Db.Row("SELECT * FROM u_indepotplan WHERE id = 'ZX'").IsEmpty());
            Assert.True(Db.Row("SELECT * FROM u_indepotplansub WHERE code = 'ZX'").IsEmpty());
        }

        [Fact]
        public void BatchDelRemovesBills()
        {
            Notice("ZY1");
            Notice("ZY2");
            // The ids go as a JSON array string in the id parameter.
            Call("batch.item.del", new { id = "[{\"id\":\"ZY1\"},{\"id\":\"ZY2\"}]" });
            Assert.True(Db.Row("SELECT * FROM u_indepotplan WHERE id IN ('ZY1', 'ZY2')").IsEmpty());
            Assert.True(Db.Row("SELECT * FROM u_indepotplanstyle WHERE code IN ('ZY1', 'ZY2')").IsEmpty());
        }

        [Fact]
        public void ApproveDropsZeroColoursThenPostWritesAGoodsReceipt()
        {
            // Sets s_sysparam P1003009 to '1', deleting any earlier row first.
            Db.Sql("DELETE FROM s_sysparam WHERE id = 'P1003009'; INSERT INTO s_sysparam(id, value) VALUES ('P1003009', '1')");
            Notice("ZT");
            States("ZT", 1);
            Assert.Equal(1, Header("ZT").GetInt32("chk_sure"));
            // After approval ZTL1 keeps only its two red sizes.
            Assert.Equal(2, ((JArray)Call("sub.get", new { id = "ZTL1" })["Data"]).Count);
            States("ZT", 2);
            Assert.Equal(1, Header("ZT").GetInt32("sure"));
            // Posting writes a u_indepot receipt that points back through cz_id and cz_code and
            // carries all 9 pieces; once it is referenced like this, the notice can't be unposted.
            var receipt = Db.Row("SELECT * FROM u_indepot WHERE cz_id = 'ZT'");
            Assert.Equal(Header("ZT").GetString("code"), receipt.GetString("cz_code"));
            Assert.Equal(9, receipt.GetInt32("nums"));
            States("ZT", 4, false, "单据已被参照，不允许反登账！");
        }

        [Fact]
        public void StateRules()
        {
            Notice("ZQ");
            // Leaving states out is a 301 refusal.
            var missing = Call("states.edit", new { id = "ZQ", date = "2026-12-13" }, ok: false);
            Assert.Equal(301, (int)missing["Code"]);
            Assert.Equal("状态不能为空！", (string)missing["MessageInfo"]);
            // Posting and undoing approval both need approval first.
            States("ZQ", 2, false, "此单据没有审核，不允许登账！");
            States("ZQ", 3, false, "此单据没有审核，不允许反审核！");
            States("ZQ", 1);
            States("ZQ", 1, false, "此单据已审核，不允许再次审核！");
            // While the bill is approved, header edits, new lines and line edits are all refused.
            var edit = Call("item.edit", new { id = "ZQ", depot_id = "d001", supplier_id = "sup1" }, ok: false);
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)edit["MessageInfo"]);
            Call("sub.save", new { code = "ZQ", data_style = "{\"id\":\"ZQL1\"}", data_sub = "[]" }, ok: false);
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)Call("sub.edit", new { id = "ZQL1", code = "ZQ", s_price = 50 }, ok: false)["MessageInfo"]);
            // Undoing approval sets chk_sure back to 0.
            States("ZQ", 3);
            Assert.Equal(0, Header("ZQ").GetInt32("chk_sure"));
            Add("ZQ2");
            // A notice without lines can't be approved, nor can an unknown id.
            States("ZQ2", 1, false, "单据没有明细，不允许审核！");
            States("none", 4, false, "此单不存在，不允许审核！");
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            // The layout names Query as report_query and size as the first cross column.
            var layout = Db.Call("business.produce.sub.indepotplanfields.get", new { })["Data"];
            Assert.Equal("Query", (string)layout["report_query"]);
            Assert.Equal("tb.sizeid", (string)layout["cross_fields"][0]["FieldName"]);
            Notice("ZC");
            // BLIndepotplanFields.Query is called by class and method name; 5 rows = one per size
            // line, zero ones included, and the red (colorid 01) L row gives 3 × 90 = 270.
            var rows = (JArray)Db.Call("BLIndepotplanFields.Query", new { id = "ZC" })["Data"];
            Assert.Equal(5, rows.Count);
            var row = rows.First(r => (string)r["sizeid"] == "L" && (string)r["colorid"] == "01");
            Assert.Equal(3, (int)row["nums"]);
            Assert.Equal(270m, (decimal)row["spsums"]);
        }
    }
}
