/*
 * Drives the cutting order service through one shared Bill bound to the business.producecc. prefix
 * and the u_plansked table. Besides the usual add, edit, line, delete and status checks, it
 * confirms that cutting orders are registered in s_formbill with the NS_PLANSKED form type, both
 * when added directly and when built from a posted production order. Building from an order also
 * writes a reference row in s_formref and stops the order's posting from being reversed. A
 * production order that points at a cutting order blocks the cutting order's own reversal.
 */
using System.Linq;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The cutting order (生产裁床单) and the one made from a production order.</summary>
    public class PlanSkedTests
    {
        static readonly Bill bill = new Bill("business.producecc.", "u_plansked");

        [Fact]
        public void QueryFields()
        {
            var fields = (JArray)bill.Call("qfields.get", new { })["Data"];
            Assert.Contains(fields, f => (string)f["FieldName"] == "code");
        }

        [Fact]
        public void AddPageAndEdit()
        {
            var code = bill.Add("CA");
            // Adding stamps create_user and registers the bill in s_formbill under NS_PLANSKED.
            Assert.Equal("admin", bill.Header("CA").GetString("create_user"));
            Assert.Equal((int)EnumFormType.NS_PLANSKED, Db.Row("SELECT form_type FROM s_formbill WHERE bill_id = 'CA'").GetInt32("form_type"));
            var page = bill.Call("page.get", new { pageindex = 1, code });
            Assert.Equal("CA", (string)page["Data"][0]["id"]);
            bill.Call("item.edit", new { id = "CA", depot_id = "d002", supplier_id = "sup2", comment = "改" });
            Assert.Equal("sup2", bill.Header("CA").GetString("supplier_id"));
            // The edit stamps upt_user.
            Assert.Equal("admin", bill.Header("CA").GetString("upt_user"));
            // An empty supplier_id makes item.add fail with Code 301.
            Assert.Equal(301, (int)bill.Call("item.add", new { id = "CB", depot_id = "d001", supplier_id = "" }, ok: false)["Code"]);
        }

        [Fact]
        public void LinesAndTotals()
        {
            bill.Fill("CS");
            var styles = (JArray)bill.Call("style.get", new { id = "CS" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, styles.Select(s => (string)s["styleid"]));
            Assert.Equal(2, ((JArray)bill.Call("sub.get", new { id = "CSL1" })["Data"]).Count);
            // znums counts five plus four pieces from Fill.
            Assert.Equal(9, bill.Header("CS").GetInt32("znums"));
            bill.Call("sub.edit", new { id = "CSL2", code = "CS", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40 });
            // After CSL2 is repriced to 50: 5 × 90 + 4 × 50 = 650.
            Assert.Equal(5 * 90m + 4 * 50m, bill.Header("CS").GetDecimal("spsums"));
            bill.Call("sub.del", new { id = "CSL1", code = "CS" });
            // Deleting CSL1 leaves CSL2's four pieces.
            Assert.Equal(4, bill.Header("CS").GetInt32("znums"));
        }

        [Fact]
        public void DelAndBatchDel()
        {
            bill.Fill("CX");
            bill.Call("item.del", new { id = "CX" });
            Assert.True(Db.Row("SELECT * FROM u_planskedsub WHERE code = 'CX'").IsEmpty());
            bill.Fill("CY1");
            bill.Fill("CY2");
            bill.Call("batch.item.del", new { id = "[{\"id\":\"CY1\"},{\"id\":\"CY2\"}]" });
            // Batch delete removes the headers and also their style lines in u_planskedstyle.
            Assert.True(Db.Row("SELECT * FROM u_plansked WHERE id IN ('CY1', 'CY2')").IsEmpty());
            Assert.True(Db.Row("SELECT * FROM u_planskedstyle WHERE code IN ('CY1', 'CY2')").IsEmpty());
        }

        [Fact]
        public void StateRules()
        {
            bill.Fill("CQ");
            bill.States("CQ", 2, false, "此单据没有审核，不允许登账！");
            bill.States("CQ", 3, false, "此单据没有审核，不允许反审核！");
            bill.States("CQ", 1);
            bill.States("CQ", 1, false, "此单据已审核，不允许再次审核！");
            // After approval, even deleting a line is refused.
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)bill.Call("sub.del", new { id = "CQL1", code = "CQ" }, ok: false)["MessageInfo"]);
            bill.States("CQ", 2);
            // Posting sets sure to 1.
            Assert.Equal(1, bill.Header("CQ").GetInt32("sure"));
            bill.States("CQ", 2, false, "此单据已登账，不允许再次登账！");
            bill.States("CQ", 3, false, "此单据已登帐，不允许反审核！");
            // A production order whose cz_id is CQ blocks the reversal, and removing it lets the
            // reversal through.
            Db.Sql("INSERT INTO u_make(id, cz_id) VALUES ('CQMAKE', 'CQ')");
            bill.States("CQ", 4, false, "单据已被参照，不允许反登账！");
            Db.Sql("DELETE FROM u_make WHERE id = 'CQMAKE'");
            bill.States("CQ", 4);
            bill.States("CQ", 3);
            Assert.Equal(0, bill.Header("CQ").GetInt32("chk_sure"));
            bill.Add("CQ2");
            bill.States("CQ2", 1, false, "单据没有明细，不允许审核！");
            // An unknown bill id is refused with the nonexistent-bill message.
            bill.States("none", 4, false, "此单不存在，不允许审核！");
        }

        [Fact]
        public void SkedFromAPostedOrder()
        {
            // Production order CM: CML1 with 2 + 3 pieces and CML2 with 4.
            Db.Call("business.produce.make.item.add", new { id = "CM", depot_id = "d001", supplier_id = "sup1", set_date = "2026-12-13" });
            Db.SaveSub("business.produce.make.sub.save", "CM", "CML1", "S1", ("S1RM", 2), ("S1BL", 3));
            Db.SaveSub("business.produce.make.sub.save", "CM", "CML2", "S2", ("S2BL", 4));
            Db.Sql("UPDATE u_make SET chk_sure = 1, sure = 1 WHERE id = 'CM'");
            Assert.NotEmpty((JArray)Db.Call("business.produce.sked.makefields.ref", new { })["Fields"]);
            var page = (JArray)Db.Call("business.produce.sked.makedata.ref", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.Contains(page, o => (string)o["id"] == "CM");
            // tomake.ref returns an array, and its first cutting order refers back to CM.
            var sked = Db.Call("business.produce.sked.tomake.ref", new { id = "CM", filter_ref_sub = "True" })["Data"][0];
            Assert.Equal("CM", (string)sked["cz_id"]);
            Assert.Equal((int)EnumFormType.NS_PLANSKED, Db.Row("SELECT form_type FROM s_formbill WHERE bill_id = @id", new { id = (string)sked["id"] }).GetInt32("form_type"));
            // The cutting order totals 9 pieces and 9 × 90 = 810.
            Assert.Equal(9, (int)sked["znums"]);
            Assert.Equal(9 * 90m, (decimal)sked["spsums"]);
            var styles = (JArray)bill.Call("style.get", new { id = (string)sked["id"] })["Data"];
            // One style line per order line in box order: 5 pieces, then 4.
            Assert.Equal(new[] { "L00001", "L00002" }, styles.Select(s => (string)s["boxid"]));
            Assert.Equal(new[] { 5, 4 }, styles.Select(s => (int)s["nums"]));
            // A second call without filter_ref_sub, after which the s_formref row for CM reads 2.
            Db.Call("business.produce.sked.tomake.ref", new { id = "CM" });
            Assert.Equal(2, Db.Row("SELECT nums FROM s_formref WHERE bill_id = 'CM'").GetInt32("nums"));
            // Cutting orders refer to CM, so CM's posting cannot be reversed.
            Assert.Equal("单据已被参照，不允许反登账！", (string)Db.Call("business.produce.make.states.edit", new { id = "CM", states = 4 }, ok: false)["MessageInfo"]);
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            var layout = Db.Call("business.produce.sub.planskedfields.get", new { })["Data"];
            Assert.Equal("Query", (string)layout["report_query"]);
            Assert.Equal("tb.sizeid", (string)layout["cross_fields"][0]["FieldName"]);
            bill.Fill("CC");
            var rows = (JArray)Db.Call("BLPlanSkedFieleds.Query", new { id = "CC" })["Data"];
            // Three rows come back for Fill's lines, and ST002's four pieces at 90 sum to 360.
            Assert.Equal(3, rows.Count);
            Assert.Equal(4 * 90m, (decimal)rows.First(r => (string)r["styleid"] == "ST002")["spsums"]);
        }
    }
}
