using System.Linq;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The product plan (商品计划单) and the production order made from it.</summary>
    [Collection("SystemParams")]
    public class PlanTests
    {
        static JObject Call(string job, object param, bool ok = true)
        {
            return Db.Call("business.producejh." + job, param, ok: ok);
        }

        static string Add(string id)
        {
            return (string)Call("item.add", new { id, depot_id = "d001", supplier_id = "sup1", merchant_id = "m001", set_date = "2026-12-13", get_date = "2026-12-20", comment = "计划" })["Data"];
        }

        /// <summary>A plan with two styles: S1 red M 2, blue L 3; S2 blue L 4.</summary>
        static void Plan(string id)
        {
            Add(id);
            Db.SaveSub("business.producejh.sub.save", id, id + "L1", "S1", ("S1RM", 2), ("S1BL", 3));
            Db.SaveSub("business.producejh.sub.save", id, id + "L2", "S2", ("S2BL", 4));
        }

        static void States(string id, int states, bool ok = true, string message = null)
        {
            var result = Call("states.edit", new { id, states, date = "2026-12-13", comment = "" }, ok);
            if (message != null)
            {
                Assert.Equal(message, (string)result["MessageInfo"]);
            }
        }

        /// <summary>P1003022: posting a plan makes a production order from it and approves and posts the order.</summary>
        static void MakeAtPosting(bool on)
        {
            Db.Sql("DELETE FROM s_sysparam WHERE id = 'P1003022'");
            if (on)
            {
                Db.Sql("INSERT INTO s_sysparam(id, value) VALUES ('P1003022', '1')");
            }
        }

        static DbObject Header(string id)
        {
            return Db.Row("SELECT * FROM u_plan WHERE id = @id", new { id });
        }

        [Fact]
        public void QueryFields()
        {
            var fields = (JArray)Call("qfields.get", new { })["Data"];
            Assert.Contains(fields, f => (string)f["FieldName"] == "code");
        }

        [Fact]
        public void AddPageAndEdit()
        {
            var code = Add("PA");
            Assert.Equal(code, Header("PA").GetString("code"));
            Assert.Equal("u001", Header("PA").GetString("mod_user"));
            var page = Call("page.get", new { pageindex = 1, code });
            Assert.Equal("PA", (string)page["Data"][0]["id"]);
            Call("item.edit", new { id = "PA", depot_id = "d002", supplier_id = "sup2", comment = "改" });
            Assert.Equal("sup2", Header("PA").GetString("supplier_id"));
            Assert.Equal(301, (int)Call("item.add", new { id = "PB", depot_id = "", supplier_id = "sup1" }, ok: false)["Code"]);
        }

        [Fact]
        public void LinesAndTotals()
        {
            Plan("PS");
            var styles = (JArray)Call("style.get", new { id = "PS" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, styles.Select(s => (string)s["styleid"]));
            var subs = (JArray)Call("sub.get", new { id = "PSL1" })["Data"];
            Assert.Equal(new[] { 2, 3 }, subs.Select(s => (int)s["y_nums"]).OrderBy(n => n));
            Assert.Equal(9 * 90m, Header("PS").GetDecimal("sums"));
            Call("sub.edit", new { id = "PSL2", code = "PS", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40 });
            Assert.Equal(5 * 90m + 4 * 50m, Header("PS").GetDecimal("spsums"));
            Call("sub.del", new { id = "PSL1", code = "PS" });
            Assert.Equal(4, Header("PS").GetInt32("nums"));
        }

        [Fact]
        public void DelAndBatchDel()
        {
            Plan("PX");
            Call("item.del", new { id = "PX" });
            Assert.True(Db.Row("SELECT * FROM u_plansub WHERE code = 'PX'").IsEmpty());
            Plan("PY1");
            Plan("PY2");
            Call("batch.item.del", new { id = "[{\"id\":\"PY1\"},{\"id\":\"PY2\"}]" });
            Assert.True(Db.Row("SELECT * FROM u_plan WHERE id IN ('PY1', 'PY2')").IsEmpty());
        }

        [Fact]
        public void PostMakesAnApprovedPostedOrder()
        {
            MakeAtPosting(true);
            Plan("PT");
            States("PT", 1);
            States("PT", 2);
            MakeAtPosting(false);
            var order = Db.Row("SELECT * FROM u_make WHERE cz_id = 'PT'");
            Assert.Equal(Header("PT").GetString("code"), order.GetString("cz_code"));
            Assert.Equal(1, order.GetInt32("chk_sure"));
            Assert.Equal(1, order.GetInt32("sure"));
            Assert.Equal(9, order.GetInt32("nums"));
            States("PT", 4, false, "单据已被参照，不允许反登账！");
        }

        [Fact]
        public void StateRules()
        {
            Plan("PQ");
            States("PQ", 2, false, "此单据没有审核，不允许登账！");
            States("PQ", 3, false, "此单据没有审核，不允许反审核！");
            States("PQ", 1);
            States("PQ", 1, false, "此单据已审核，不允许再次审核！");
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)Call("item.del", new { id = "PQ" }, ok: false)["MessageInfo"]);
            Db.Sql("UPDATE u_plan SET sure = 1 WHERE id = 'PQ'");
            States("PQ", 2, false, "此单据已登账，不允许再次登账！");
            States("PQ", 3, false, "此单据已登帐，不允许反审核！");
            States("PQ", 4);
            States("PQ", 3);
            Assert.Equal(0, Header("PQ").GetInt32("chk_sure"));
            States("PQ", 4, false, "此单据没有登账，不允许反登账！");
            Add("PQ2");
            States("PQ2", 1, false, "单据没有明细，不允许审核！");
            States("none", 3, false, "此单不存在，不允许审核！");
        }

        [Fact]
        public void OrderFromAPostedPlan()
        {
            Plan("PR");
            Db.Sql("UPDATE u_plan SET chk_sure = 1, sure = 1 WHERE id = 'PR'");
            Plan("PR2");
            var fields = Db.Call("business.produce.make.planfields.ref", new { });
            Assert.NotEmpty((JArray)fields["Fields"]);
            Assert.Contains((JArray)fields["Data"], f => (string)f["FieldName"] == "code");
            var page = (JArray)Db.Call("business.produce.make.plandata.ref", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.Contains(page, p => (string)p["id"] == "PR");
            Assert.DoesNotContain(page, p => (string)p["id"] == "PR2");
            var lines = (JArray)Db.Call("business.produce.make.toplan.ref", new { id = "PR", filter_ref_sub = "True" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, lines.Select(l => (string)l["styleid"]));
            Assert.Equal(9, Db.Row("SELECT nums FROM u_make WHERE cz_id = 'PR'").GetInt32("nums"));
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            var layout = Db.Call("business.produce.sub.planfields.get", new { })["Data"];
            Assert.Equal("Query", (string)layout["report_query"]);
            Assert.Equal("tb.sizeid", (string)layout["cross_fields"][0]["FieldName"]);
            Plan("PC");
            var rows = (JArray)Db.Call("BLPlanFields.Query", new { id = "PC" })["Data"];
            Assert.Equal(3, rows.Count);
            Assert.Equal(4 * 90m, (decimal)rows.First(r => (string)r["styleid"] == "ST002")["spsums"]);
        }
    }
}
