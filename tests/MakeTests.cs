/*
 * Drives the production order service end to end through one shared Bill bound to the
 * business.produce.make. prefix and the u_make table, and checks the results with direct Db reads.
 * Each test makes its own bills under fixed ids, mostly with Fill. The assertions expect Fill to
 * leave two style lines, ST001 and ST002, of five and four pieces at a sell price of 90. Status
 * changes go through States: 1 approves, 2 posts, 3 reverses approval and 4 reverses posting, and
 * each is refused with a fixed message when out of order. Flags switches shared system parameter
 * rows, so the class sits in the SystemParams collection, which xUnit does not run in parallel.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The production order (生产制造单) and the arrival notice made from it.</summary>
    [Collection("SystemParams")]
    public class MakeTests
    {
        /// <summary>
        /// One instance serves every test in the class, so tests stay apart by using distinct bill
        /// ids rather than fresh state.
        /// </summary>
        static readonly Bill bill = new Bill("business.produce.make.", "u_make");

        /// <summary>P1002034 (colour and size lists, prices), P1003017 (a notice at posting), P1022055 (purchase sync): all on or all off.</summary>
        static void Flags(bool on)
        {
            // Deleting first makes the switch repeatable: Flags(true) twice still leaves one row
            // per parameter, and Flags(false) leaves none of the three.
            Db.Sql("DELETE FROM s_sysparam WHERE id IN ('P1002034', 'P1003017', 'P1022055')");
            if (on)
            {
                Db.Sql("INSERT INTO s_sysparam(id, value) VALUES ('P1002034', '1'), ('P1003017', '1'), ('P1022055', '1')");
            }
        }

        [Fact]
        public void QueryFields()
        {
            // Only checks that the field list from qfields.get includes the code column.
            var fields = (JArray)bill.Call("qfields.get", new { })["Data"];
            Assert.Contains(fields, f => (string)f["FieldName"] == "code");
        }

        [Fact]
        public void AddPageAndEdit()
        {
            // Add returns the generated bill code, and the pattern requires exactly twelve digits.
            var code = bill.Add("MA");
            Assert.Matches(@"^\d{12}$", code);
            // Filtering the first page by that code must bring MA back as its first row.
            var page = bill.Call("page.get", new { pageindex = 1, code });
            Assert.Equal("MA", (string)page["Data"][0]["id"]);
            bill.Call("item.edit", new { id = "MA", depot_id = "d002", supplier_id = "sup2", comment = "改" });
            Assert.Equal("sup2", bill.Header("MA").GetString("supplier_id"));
            // The edit stamps the calling user, which these tests expect to be admin.
            Assert.Equal("admin", bill.Header("MA").GetString("edit_user"));
            // An empty supplier_id makes item.add fail with Code 301; ok: false marks the call as
            // expected to fail so its response can be inspected.
            Assert.Equal(301, (int)bill.Call("item.add", new { id = "MB", depot_id = "d001", supplier_id = "" }, ok: false)["Code"]);
        }

        [Fact]
        public void LinesAndTotals()
        {
            bill.Fill("MS");
            var styles = (JArray)bill.Call("style.get", new { id = "MS" })["Data"];
            Assert.Equal(new[] { "ST001", "ST002" }, styles.Select(s => (string)s["styleid"]));
            Assert.Equal(2, ((JArray)bill.Call("sub.get", new { id = "MSL1" })["Data"]).Count);
            // Fill's nine pieces at 90 give spsums 9 × 90 = 810.
            Assert.Equal(9 * 90m, bill.Header("MS").GetDecimal("spsums"));
            // Repricing MSL2 to s_price 50 makes the header recompute: 5 × 90 + 4 × 50 = 650. This
            // also shows that MSL1 holds five pieces and MSL2 four.
            bill.Call("sub.edit", new { id = "MSL2", code = "MS", x_price = 100, discount = 0.5, s_price = 50, j_price = 100, j_cost = 40 });
            Assert.Equal(5 * 90m + 4 * 50m, bill.Header("MS").GetDecimal("spsums"));
            // Deleting MSL1 leaves only MSL2's four pieces and a single style line.
            bill.Call("sub.del", new { id = "MSL1", code = "MS" });
            Assert.Equal(4, bill.Header("MS").GetInt32("nums"));
            Assert.Single((JArray)bill.Call("style.get", new { id = "MS" })["Data"]);
        }

        [Fact]
        public void DelAndBatchDel()
        {
            bill.Fill("MX");
            // Deleting the header must also remove its size rows in u_makesub, which carry the
            // bill id in code.
            bill.Call("item.del", new { id = "MX" });
            Assert.True(Db.Row("SELECT * FROM u_makesub WHERE code = 'MX'").IsEmpty());
            bill.Fill("MY1");
            bill.Fill("MY2");
            // batch.item.del takes a JSON array of id objects, passed as a string in the id
            // parameter.
            bill.Call("batch.item.del", new { id = "[{\"id\":\"MY1\"},{\"id\":\"MY2\"}]" });
            Assert.True(Db.Row("SELECT * FROM u_make WHERE id IN ('MY1', 'MY2')").IsEmpty());
        }

        [Fact]
        public void ApproveMatchesStylesAndPostMakesANotice()
        {
            // Turns on colour and size lists, the notice at posting and purchase sync for this
            // test only.
            Flags(true);
            bill.Add("MT");
            // Sets S2's sell price to 120 so the discounted line price is known: 120 × 0.5 = 60.
            Db.Sql("DELETE FROM b_style_sellprice WHERE style_id = 'S2'; INSERT INTO b_style_sellprice(style_id, s_price) VALUES ('S2', 120)");
            // sub.save takes the style line as a JSON object and its size rows as a JSON array.
            // Here it saves one row of S2RM with 2 pieces.
            bill.Call("sub.save", new { code = "MT", data_style = "{\"id\":\"MTL1\",\"style_id\":\"S2\",\"discount\":0.5}", data_sub = "[{\"clothing_id\":\"S2RM\",\"nums\":2}]" });
            // With P1002034 on, approval must add colour R and size M to style S2's lists.
            bill.States("MT", 1);
            Assert.False(Db.Row("SELECT * FROM b_stylesubc WHERE style_id = 'S2' AND color_id = 'R'").IsEmpty());
            Assert.False(Db.Row("SELECT * FROM b_stylesubs WHERE style_id = 'S2' AND size_id = 'M'").IsEmpty());
            // 2 pieces × 60 = 120.
            Assert.Equal(2 * 60m, bill.Header("MT").GetDecimal("spsums"));
            Assert.Equal(2 * 30m, bill.Header("MT").GetDecimal("jcsums"));
            // With P1003017 on, posting writes an arrival notice that points back by cz_id and
            // cz_code and carries the 2 pieces. With P1022055 on, it also queues a purchase sync
            // row.
            bill.States("MT", 2);
            var notice = Db.Row("SELECT * FROM u_indepotplan WHERE cz_id = 'MT'");
            Assert.Equal(bill.Header("MT").GetString("code"), notice.GetString("cz_code"));
            Assert.Equal(2, notice.GetInt32("nums"));
            Assert.False(Db.Row("SELECT * FROM s_datasync WHERE bill_id = 'MT' AND api = 'business.make.datasync.purchase'").IsEmpty());
            // While the notice refers to MT, reversing the posting is refused. Removing the notice
            // lets the reversal through, and the reversal then queues the cancel sync.
            bill.States("MT", 4, false, "单据已被参照，不允许反登账！");
            Db.Sql("DELETE FROM u_indepotplan WHERE cz_id = 'MT'");
            bill.States("MT", 4);
            Assert.False(Db.Row("SELECT * FROM s_datasync WHERE bill_id = 'MT' AND api = 'business.make.datasync.purchase.cancel'").IsEmpty());
            // Restores the parameters to off for the other tests in the collection.
            Flags(false);
        }

        [Fact]
        public void StateRules()
        {
            // Starts with the parameters off so posting makes no notice, which would block the
            // reversal further down.
            Flags(false);
            bill.Fill("MQ");
            // Neither posting nor reversing approval is allowed before approval.
            bill.States("MQ", 2, false, "此单据没有审核，不允许登账！");
            bill.States("MQ", 3, false, "此单据没有审核，不允许反审核！");
            bill.States("MQ", 1);
            bill.States("MQ", 1, false, "此单据已审核，不允许再次审核！");
            // Once a bill is approved, header edits are refused.
            Assert.Equal("单据已审核或已登账，不允许此操作！", (string)bill.Call("item.edit", new { id = "MQ", depot_id = "d001", supplier_id = "sup1" }, ok: false)["MessageInfo"]);
            bill.States("MQ", 2);
            bill.States("MQ", 2, false, "此单据已登账，不允许再次登账！");
            bill.States("MQ", 3, false, "此单据已登帐，不允许反审核！");
            // A cutting order or a return notice whose cz_id is MQ each blocks reversing the
            // posting. Each probe row is removed so the next check and the final reversal start
            // clean.
            foreach (var table in new[] { "u_plansked", "u_outdepotplan" })
            {
                Db.Sql($"INSERT INTO {table}(id, cz_id) VALUES ('MQREF', 'MQ')");
                bill.States("MQ", 4, false, "单据已被参照，不允许反登账！");
                Db.Sql($"DELETE FROM {table} WHERE id = 'MQREF'");
            }
            // Reversing the posting and then the approval returns the bill to unapproved with
            // chk_sure 0, after which a second reversal of posting is refused.
            bill.States("MQ", 4);
            bill.States("MQ", 3);
            Assert.Equal(0, bill.Header("MQ").GetInt32("chk_sure"));
            bill.States("MQ", 4, false, "此单据没有登账，不允许反登账！");
            // A bill with no lines cannot be approved.
            bill.Add("MQ2");
            bill.States("MQ2", 1, false, "单据没有明细，不允许审核！");
        }

        [Fact]
        public void NoticeFromAPostedOrder()
        {
            Flags(false);
            bill.Fill("MR");
            // Marks MR approved and posted directly in the table, without going through posting.
            // Only MR, not MR2, is then eligible for makedata.ref.
            Db.Sql("UPDATE u_make SET chk_sure = 1, sure = 1 WHERE id = 'MR'");
            bill.Fill("MR2");
            // makefields.ref returns both a Fields list and a Data list, and Data must include
            // code.
            var fields = Db.Call("business.produce.indentplan.makefields.ref", new { });
            Assert.NotEmpty((JArray)fields["Fields"]);
            Assert.Contains((JArray)fields["Data"], f => (string)f["FieldName"] == "code");
            var page = (JArray)Db.Call("business.produce.indentplan.makedata.ref", new { pageindex = 1, pagesize = 100 })["Data"];
            Assert.Contains(page, o => (string)o["id"] == "MR");
            Assert.DoesNotContain(page, o => (string)o["id"] == "MR2");
            // With filter_ref_sub, tomake.ref builds an arrival notice from MR whose new
            // u_indepotplan row carries all nine pieces.
            var notice = Db.Call("business.produce.indentplan.tomake.ref", new { id = "MR", filter_ref_sub = "True" })["Data"];
            Assert.Equal("MR", (string)notice["cz_id"]);
            Assert.Equal(9, Db.Row("SELECT nums FROM u_indepotplan WHERE id = @id", new { id = (string)notice["id"] }).GetInt32("nums"));
        }

        [Fact]
        public void ArrivalDates()
        {
            bill.Fill("MD");
            // isall true dates every line. isall false with boxid L00002 overrides only that line,
            // so the first line keeps the earlier date and the second gets the later one, each
            // returned with a midnight time part.
            bill.Call("batch.Editdate.edit", new { id = "MD", date = "2026-12-25", isall = "true" });
            bill.Call("batch.Editdate.edit", new { id = "MD", date = "2026-12-28", isall = "false", boxid = "L00002" });
            var lines = (JArray)bill.Call("batch.Editdate", new { id = "MD" })["Data"];
            Assert.Equal(new[] { "2026-12-25 00:00:00", "2026-12-28 00:00:00" }, lines.Select(l => (string)l["get_date"]));
        }

        [Fact]
        public void CrossLayoutAndRows()
        {
            // The size cross layout names Query as its report action, crosses on tb.sizeid first
            // and includes tb.jhsums among its group fields.
            var layout = Db.Call("business.produce.sub.makefields.get", new { })["Data"];
            Assert.Equal("Query", (string)layout["report_query"]);
            Assert.Equal("tb.sizeid", (string)layout["cross_fields"][0]["FieldName"]);
            Assert.Contains(layout["group_fields"], f => (string)f["FieldName"] == "tb.jhsums");
            bill.Fill("MC");
            // The query returns three rows for Fill's lines, and the ST002 row sums four pieces at
            // 90 = 360.
            var rows = (JArray)Db.Call("BLMakeFields.Query", new { id = "MC" })["Data"];
            Assert.Equal(3, rows.Count);
            Assert.Equal(4 * 90m, (decimal)rows.First(r => (string)r["styleid"] == "ST002")["spsums"]);
        }
    }
}
