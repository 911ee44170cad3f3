/*
 * Tests the product plan bill through one shared Bill helper bound to the "business.producejh."
 * routes and the u_plan table. They cover adding and editing, keeping line and header totals,
 * deleting, the state codes passed to States (1 approve, 2 post, 3 unapprove, 4 unpost, going by
 * their use here), and the production-order screens that read posted plans. Each test works on its
 * own bill ids, such as PA, PS or PQ, so tests on the shared database don't see each other's rows.
 * The class sits in the "SystemParams" collection because MakeAtPosting rewrites a global row in
 * s_sysparam, and xUnit doesn't run tests of one collection in parallel with each other.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The product plan (商品计划单) and the production order made from it.</summary>
    [Collection("SystemParams")]
    public class PlanTests
    {
        /// <summary>
        /// A single static Bill is shared by every test; isolation rests only on each test's
        /// distinct bill ids.
        /// </summary>
        static readonly Bill bill = new Bill("business.producejh.", "u_plan");

        /// <summary>P1003022: posting a plan makes a production order from it and approves and posts the order.</summary>
        static void MakeAtPosting(bool on)
        {
            // Deleting first means the switch ends with exactly one row when on and none when off,
            // whatever an earlier test left behind.
            Db.Sql("DELETE FROM s_sysparam WHERE id = 'P1003022'");
            if (on)
            {
                Db.Sql("INSERT INTO s_sysparam(id, value) VALUES ('P1003022', '1')");
            }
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
            var code = bill.Add("PA");
            Assert.Equal(code, bill.Header("PA").GetString("code"));
            // mod_user is taken from the session user, not from the request.
            Assert.Equal("u001", bill.Header("PA").GetString("mod_user"));
            var page = bill.Call("page.get", new { pageindex = 1, code });
            Assert.Equal("PA", (string)page["Data"][0]["id"]);
            bill.Call("item.edit", new { id = "PA", depot_id = "d002", supplier_id = "sup2", comment = "改" });
            Assert.Equal("sup2", bill.Header("PA").GetString("supplier_id"));
            // ok: false lets the expected refusal come back for checking; an empty depot_id is
            // rejected with Code 301.
            Assert.Equal(301, (int)bill.Call("item.add", new { id = "PB", depot_id = "", supplier_id = "sup1" }, ok: false)["Code"]);
        }

        [Fact]
        public void LinesAndTotals()
        {
            bill.Fill("PS");
            var styles = (JArray)bill.Call("style.get", new { id = "PS" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, styles.Select(s => (string)s["styleid"]));
            var subs = (JArray)bill.Call("sub.get", new { id = "PSL1" })["Data"];
            Assert.Equal(new[] { 2, 3 }, subs.Select(s => (int)s["y_nums"]).OrderBy(n => n));
            Assert.Equal(9 * 90m, bill.Header("PS").GetDecimal("sums"));
            bill.Call("sub.edit", new { id = "PSL2", code = "PS", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40 });
            // Only PSL2 changes price: 5 × 90 + 4 × 50 = 650, so spsums is rebuilt from every line
            // and not just the edited one.
            Assert.Equal(5 * 90m + 4 * 50m, bill.Header("PS").GetDecimal("spsums"));
            bill.Call("sub.del", new { id = "PSL1", code = "PS" });
            // Removing PSL1 takes its 5 units off the header, leaving PSL2's 4.
            Assert.Equal(4, bill.Header("PS").GetInt32("nums"));
        }

        [Fact]
        public void DelAndBatchDel()
        {
            bill.Fill("PX");
            bill.Call("item.del", new { id = "PX" });
            // item.del removes the size lines as well as the header.
            Assert.True(Db.Row("SELECT * FROM u_plansub WHERE code = 'PX'").IsEmpty());
            bill.Fill("PY1");
            bill.Fill("PY2");
            // The batch route takes its ids as one JSON string holding an array of objects, not as
            // a list parameter.
            bill.Call("batch.item.del", new { id = "[{\"id\":\"PY1\"},{\"id\":\"PY2\"}]" });
            Assert.True(Db.Row("SELECT * FROM u_plan WHERE id IN ('PY1', 'PY2')").IsEmpty());
        }

        [Fact]
        public void PostMakesAnApprovedPostedOrder()
        {
            // Order making is on only for this posting and is switched off before the asserts, so
            // a failing assert doesn't leave it on for other tests.
            MakeAtPosting(true);
            bill.Fill("PT");
            bill.States("PT", 1);
            bill.States("PT", 2);
            MakeAtPosting(false);
            // The order points back to the plan through cz_id and cz_code and copies the plan's 9
            // units.
            var order = Db.Row("SELECT * FROM u_make WHERE cz_id = 'PT'");
            Assert.Equal(bill.Header("PT").GetString("code"), order.GetString("cz_code"));
            Assert.Equal(1, order.GetInt32("chk_sure"));
            Assert.Equal(1, order.GetInt32("sure"));
            Assert.Equal(9, order.GetInt32("nums"));
            // Once an order refers to the plan, unposting is refused.
            bill.States("PT", 4, false, "单据已被参照，不允许反登账！");
        }

        [Fact]
        public void StateRules()
        {
            bill.Fill("PQ");
            // Posting and unapproving are both refused while the bill is unapproved.
            bill.States("PQ", 2, false, "此单据没有审核，不允许登账！");
            bill.States("PQ", 3, false, "此单据没有审核，不允许反审核！");
            bill.States("PQ", 1);
            bill.States("PQ", 1, false, "此单据已审核，不允许再次审核！");
            // An approved bill can no longer be deleted; the reason comes back in MessageInfo.
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)bill.Call("item.del", new { id = "PQ" }, ok: false)["MessageInfo"]);
            bill.Add("PQ3");
            // The line ids PQL1 and PQL2 belong to PQ but are sent with code PQ3, so the edit and
            // delete are scoped by code and leave PQ alone; its two lines still sum to 2 × 90.
            bill.Call("sub.edit", new { id = "PQL1", code = "PQ3", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40 });
            bill.Call("sub.del", new { id = "PQL2", code = "PQ3" });
            Assert.Equal(2 * 90m, Db.Row("SELECT SUM(s_price) AS s FROM u_planstyle WHERE code = 'PQ'").GetDecimal("s"));
            // Setting sure directly marks PQ as posted without running the posting path or making
            // an order.
            Db.Sql("UPDATE u_plan SET sure = 1 WHERE id = 'PQ'");
            bill.States("PQ", 2, false, "此单据已登账，不允许再次登账！");
            bill.States("PQ", 3, false, "此单据已登帐，不允许反审核！");
            bill.States("PQ", 4);
            // Unposting must come before unapproving; after both, chk_sure is back to 0.
            bill.States("PQ", 3);
            Assert.Equal(0, bill.Header("PQ").GetInt32("chk_sure"));
            bill.States("PQ", 4, false, "此单据没有登账，不允许反登账！");
            bill.Add("PQ2");
            // A bill with no lines can't be approved, and an unknown id is reported as missing.
            bill.States("PQ2", 1, false, "单据没有明细，不允许审核！");
            bill.States("none", 3, false, "此单不存在，不允许审核！");
        }

        [Fact]
        public void OrderFromAPostedPlan()
        {
            bill.Fill("PR");
            // PR is forced to approved and posted, while PR2 stays a draft, so only PR may appear
            // in the plan picker.
            Db.Sql("UPDATE u_plan SET chk_sure = 1, sure = 1 WHERE id = 'PR'");
            bill.Fill("PR2");
            var fields = Db.Call("business.produce.make.planfields.ref", new { });
            Assert.NotEmpty((JArray)fields["Fields"]);
            Assert.Contains((JArray)fields["Data"], f => (string)f["FieldName"] == "code");
            var page = (JArray)Db.Call("business.produce.make.plandata.ref", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.Contains(page, p => (string)p["id"] == "PR");
            Assert.DoesNotContain(page, p => (string)p["id"] == "PR2");
            // filter_ref_sub is sent as the string "True", not as a boolean.
            var lines = (JArray)Db.Call("business.produce.make.toplan.ref", new { id = "PR", filter_ref_sub = "True" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, lines.Select(l => (string)l["styleid"]));
            // A u_make row for PR is expected to already carry all 9 units.
            Assert.Equal(9, Db.Row("SELECT nums FROM u_make WHERE cz_id = 'PR'").GetInt32("nums"));
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            var layout = Db.Call("business.produce.sub.planfields.get", new { })["Data"];
            // The layout names the query route for the rows and lists size as the first cross
            // field.
            Assert.Equal("Query", (string)layout["report_query"]);
            Assert.Equal("tb.sizeid", (string)layout["cross_fields"][0]["FieldName"]);
            bill.Fill("PC");
            var rows = (JArray)Db.Call("BLPlanFields.Query", new { id = "PC" })["Data"];
            // Three rows are expected for PC; ST002's row carries its 4 units at 90, so spsums is
            // 360.
            Assert.Equal(3, rows.Count);
            Assert.Equal(4 * 90m, (decimal)rows.First(r => (string)r["styleid"] == "ST002")["spsums"]);
        }
    }
}
