/*
 * Drives the return notice service through one shared Bill bound to the business.producetz. prefix
 * and the u_outdepotplan table. It covers add, list and edit, line totals, deletes, status rules
 * and a cross-size layout. The assertions expect Fill's two style lines to hold five and four
 * pieces at 90. Posting with P1003010 on turns a notice into a return slip in u_outdepot, and any
 * bill that references a posted notice or order blocks reversing its posting.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The return notice (退厂通知单) and the one made from a production order.</summary>
    [Collection("SystemParams")]
    public class OutDepotPlanTests
    {
        static readonly Bill bill = new Bill("business.producetz.", "u_outdepotplan");

        /// <summary>P1003010 (a return slip at posting) and P1022055 (purchase sync): both on or both off.</summary>
        static void Flags(bool on)
        {
            // P1022055 is also switched by the production order Flags, which is why both classes
            // share the SystemParams collection.
            Db.Sql("DELETE FROM s_sysparam WHERE id IN ('P1003010', 'P1022055')");
            if (on)
            {
                Db.Sql("INSERT INTO s_sysparam(id, value) VALUES ('P1003010', '1'), ('P1022055', '1')");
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
            // Adding records the caller, expected to be admin, as sure_user_name.
            var code = bill.Add("TA");
            Assert.Equal("admin", bill.Header("TA").GetString("sure_user_name"));
            var page = bill.Call("page.get", new { pageindex = 1, code });
            Assert.Equal("TA", (string)page["Data"][0]["id"]);
            bill.Call("item.edit", new { id = "TA", depot_id = "d002", supplier_id = "sup2", comment = "改" });
            Assert.Equal("sup2", bill.Header("TA").GetString("supplier_id"));
            // An empty depot_id makes item.add fail with Code 301.
            Assert.Equal(301, (int)bill.Call("item.add", new { id = "TB", depot_id = "", supplier_id = "sup1" }, ok: false)["Code"]);
        }

        [Fact]
        public void LinesAndTotals()
        {
            bill.Fill("TS");
            var styles = (JArray)bill.Call("style.get", new { id = "TS" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, styles.Select(s => (string)s["styleid"]));
            Assert.Equal(2, ((JArray)bill.Call("sub.get", new { id = "TSL1" })["Data"]).Count);
            // znums counts all pieces: five plus four from Fill.
            Assert.Equal(9, bill.Header("TS").GetInt32("znums"));
            // After TSL2 is repriced to 50: 5 × 90 + 4 × 50 = 650.
            bill.Call("sub.edit", new { id = "TSL2", code = "TS", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40 });
            Assert.Equal(5 * 90m + 4 * 50m, bill.Header("TS").GetDecimal("spsums"));
            // Deleting TSL1 leaves TSL2's four pieces.
            bill.Call("sub.del", new { id = "TSL1", code = "TS" });
            Assert.Equal(4, bill.Header("TS").GetInt32("znums"));
        }

        [Fact]
        public void DelAndBatchDel()
        {
            bill.Fill("TX");
            bill.Call("item.del", new { id = "TX" });
            Assert.True(Db.Row("SELECT * FROM u_outdepotplansub WHERE code = 'TX'").IsEmpty());
            bill.Fill("TY1");
            bill.Fill("TY2");
            // The id list is a JSON array string, as for the production order batch delete.
            bill.Call("batch.item.del", new { id = "[{\"id\":\"TY1\"},{\"id\":\"TY2\"}]" });
            Assert.True(Db.Row("SELECT * FROM u_outdepotplan WHERE id IN ('TY1', 'TY2')").IsEmpty());
        }

        [Fact]
        public void ApproveDropsZeroLinesThenPostWritesAReturnSlip()
        {
            Flags(true);
            bill.Fill("TT");
            // Resaves TTL1 as style S1 with size rows of 2, 3 and 0 pieces.
            Db.SaveSub("business.producetz.sub.save", "TT", "TTL1", "S1", ("S1RM", 2), ("S1BL", 3), ("S1BM", 0));
            // Approval discards the zero-quantity row, leaving two size rows.
            bill.States("TT", 1);
            Assert.Equal(2, ((JArray)bill.Call("sub.get", new { id = "TTL1" })["Data"]).Count);
            bill.States("TT", 2);
            // The flags go off right after posting, since the slip was already written while they
            // were on.
            Flags(false);
            var slip = Db.Row("SELECT * FROM u_outdepot WHERE cz_id = 'TT'");
            Assert.Equal(bill.Header("TT").GetString("code"), slip.GetString("cz_code"));
            // 2 + 3 from TTL1 plus TTL2's four pieces = 9.
            Assert.Equal(9, slip.GetInt32("nums"));
            Assert.False(Db.Row("SELECT * FROM s_datasync WHERE bill_id = 'TT' AND api = 'business.outdepotplan.datasync.purchaseout'").IsEmpty());
            // The slip refers to TT, so TT's posting cannot be reversed.
            bill.States("TT", 4, false, "单据已被参照，不允许反登账！");
        }

        [Fact]
        public void StateRules()
        {
            Flags(false);
            bill.Fill("TQ");
            bill.States("TQ", 2, false, "此单据没有审核，不允许登账！");
            bill.States("TQ", 3, false, "此单据没有审核，不允许反审核！");
            bill.States("TQ", 1);
            bill.States("TQ", 1, false, "此单据已审核，不允许再次审核！");
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)bill.Call("item.edit", new { id = "TQ", depot_id = "d001", supplier_id = "sup1" }, ok: false)["MessageInfo"]);
            bill.States("TQ", 2);
            bill.States("TQ", 2, false, "此单据已登账，不允许再次登账！");
            bill.States("TQ", 3, false, "此单据已登帐，不允许反审核！");
            // No referencing bill exists here, so reversing the posting goes through.
            bill.States("TQ", 4);
            bill.States("TQ", 3);
            Assert.Equal(0, bill.Header("TQ").GetInt32("chk_sure"));
            bill.States("TQ", 4, false, "此单据没有登账，不允许反登账！");
            bill.Add("TQ2");
            bill.States("TQ2", 1, false, "单据没有明细，不允许审核！");
            // An unknown bill id is refused with the nonexistent-bill message, even for state 4.
            bill.States("none", 4, false, "此单不存在，不允许审核！");
        }

        [Fact]
        public void NoticeFromAPostedOrder()
        {
            // Builds production order TM through the make services: TML1 with 2 + 3 pieces and
            // TML2 with 4.
            Db.Call("business.produce.make.item.add", new { id = "TM", depot_id = "d001", supplier_id = "sup1", set_date = "2026-12-13" });
            Db.SaveSub("business.produce.make.sub.save", "TM", "TML1", "S1", ("S1RM", 2), ("S1BL", 3));
            Db.SaveSub("business.produce.make.sub.save", "TM", "TML2", "S2", ("S2BL", 4));
            // Marks TM approved and posted without running posting, so the notice reference lists
            // offer it.
            Db.Sql("UPDATE u_make SET chk_sure = 1, sure = 1 WHERE id = 'TM'");
            Assert.NotEmpty((JArray)Db.Call("business.produce.outdentplan.makefields.ref", new { })["Fields"]);
            var page = (JArray)Db.Call("business.produce.outdentplan.makedata.ref", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.Contains(page, o => (string)o["id"] == "TM");
            // The new notice copies 9 pieces and 9 × 90 = 810, with one style line per order line
            // in box order: 5 pieces, then 4.
            var notice = Db.Call("business.produce.outdentplan.tomake.ref", new { id = "TM", filter_ref_sub = "True" })["Data"];
            Assert.Equal("TM", (string)notice["cz_id"]);
            Assert.Equal(9, (int)notice["znums"]);
            Assert.Equal(9 * 90m, (decimal)notice["spsums"]);
            var styles = (JArray)bill.Call("style.get", new { id = (string)notice["id"] })["Data"];
            Assert.Equal(new[] { "L00001", "L00002" }, styles.Select(s => (string)s["boxid"]));
            Assert.Equal(new[] { 5, 4 }, styles.Select(s => (int)s["nums"]));
            Assert.Equal(2, ((JArray)bill.Call("sub.get", new { id = (string)styles[0]["id"] })["Data"]).Count);
            // Once a notice refers to TM, reversing TM's posting is refused.
            Assert.Equal("单据已被参照，不允许反登账！", (string)Db.Call("business.produce.make.states.edit", new { id = "TM", states = 4 }, ok: false)["MessageInfo"]);
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            var layout = Db.Call("business.produce.sub.outdepotplanfields.get", new { })["Data"];
            Assert.Equal("Query", (string)layout["report_query"]);
            Assert.Equal("tb.sizeid", (string)layout["cross_fields"][0]["FieldName"]);
            bill.Fill("TC");
            // Three rows come back for Fill's lines, and ST002's four pieces at 90 sum to 360.
            var rows = (JArray)Db.Call("BLOutdepotplanFields.Query", new { id = "TC" })["Data"];
            Assert.Equal(3, rows.Count);
            Assert.Equal(4 * 90m, (decimal)rows.First(r => (string)r["styleid"] == "ST002")["spsums"]);
        }
    }
}
