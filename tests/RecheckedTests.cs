/*
 * Runs one set of review checks over four bill kinds through theory data, where each row pairs an
 * API path segment with its table and the column that holds the reviewed flag. Bills seeds a
 * header table and its "style" and "sub" tables under a per-test prefix made of the kind plus a
 * letter, so tests of different kinds and cases never share rows. The checks cover the list and
 * its filters, line lists, setting and clearing the flag, and price edits that either apply in
 * full or roll back. The last tests cover a missing bill, missing request keys and an unknown
 * route.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The review screens of the shipment, goods receipt, return to factory and customer-return receipt.</summary>
    public class RecheckedTests
    {
        /// <summary>Two bills (prefix 1, 2) of the table, the first with two style lines and their size lines.</summary>
        static void Bills(string table, string flag, string p)
        {
            // Rows with the prefix are deleted child tables first, so reruns start clean; bill 1
            // starts unreviewed (flag 0) and bill 2 reviewed (flag 1), and bill 1 gets two style
            // lines, 2 × 80 and 3 × 40, each with one matching size line.
            Db.Sql($@"DELETE FROM {table}sub WHERE code LIKE '{p}%'; DELETE FROM {table}style WHERE code LIKE '{p}%'; DELETE FROM {table} WHERE id LIKE '{p}%';
INSERT INTO {table}(id, code, set_date, comment, {flag}) VALUES ('{p}1', '{p}-0001', '2026-12-01 09:30', '首批', 0), ('{p}2', '{p}-0002', '2026-12-10', '次品', 1);
INSERT INTO {table}style(id, code, boxid, style_id, x_price, discount, s_price, nums) VALUES ('{p}L1', '{p}1', 'L00001', 'S1', 100, 1, 80, 2), ('{p}L2', '{p}1', 'L00002', 'S2', 50, 1, 40, 3);
INSERT INTO {table}sub(id, code, style_code, clothing_id, nums, x_price, s_price) VALUES ('{p}B1', '{p}1', '{p}L1', 'C1', 2, 100, 80), ('{p}B2', '{p}1', '{p}L2', 'C2', 3, 50, 40);");
        }

        /// <summary>
        /// The flag column differs by kind: goods receipts use chk_sure, the others fh.
        /// </summary>
        public static TheoryData<string, string, string> Kinds = new TheoryData<string, string, string>
        {
            { "deliver", "u_sell", "fh" },
            { "indepot", "u_indepot", "chk_sure" },
            { "outdepot", "u_outdepot", "fh" },
            { "outrecipient", "u_outrecipient", "fh" },
        };

        static string[] Codes(JObject result)
        {
            // The codes keep the order the route returned them in, so callers can check sorting.
            return result["Data"].Select(r => (string)r["code"]).ToArray();
        }

        [Theory, MemberData(nameof(Kinds))]
        public void GetList(string kind, string table, string flag)
        {
            Bills(table, flag, kind + "G");
            var all = Db.Call($"business.rechecked.{kind}.getindepotlist", new { begdate = "", enddate = "", seach = kind + "G", status = "" });
            // The search term matches the code prefix, and bill 2 is listed before bill 1, so the
            // list runs newest first.
            Assert.Equal(new[] { kind + "G-0002", kind + "G-0001" }, Codes(all));
        }

        [Theory, MemberData(nameof(Kinds))]
        public void GetSubList(string kind, string table, string flag)
        {
            Bills(table, flag, kind + "S");
            var lines = (JArray)Db.Call($"business.rechecked.{kind}.getindepotsublist", new { id = kind + "S1" })["Data"];
            Assert.Equal(2, lines.Count);
            // The first line is style S1, which the seed data is expected to show as ST001 with
            // its name.
            Assert.Equal("ST001", (string)lines[0]["styleid"]);
            Assert.Equal("衬衫", (string)lines[0]["style_name"]);
            Assert.Equal(80m, (decimal)lines[0]["s_price"]);
            Assert.Equal(2, (int)lines[0]["nums"]);
        }

        [Theory, MemberData(nameof(Kinds))]
        public void Rechecked(string kind, string table, string flag)
        {
            Bills(table, flag, kind + "R");
            // Data reports 1 for the changed bill, and the flag column then reads 1.
            Assert.Equal(1, (int)Db.Call($"business.rechecked.{kind}.rechecked", new { id = kind + "R1" })["Data"]);
            Assert.Equal(1, Db.Row($"SELECT {flag} FROM {table} WHERE id = @id", new { id = kind + "R1" }).GetInt32(flag));
        }

        [Theory, MemberData(nameof(Kinds))]
        public void NonRechecked(string kind, string table, string flag)
        {
            Bills(table, flag, kind + "N");
            // Bill 2 starts reviewed, so clearing it moves the flag from 1 to 0.
            Assert.Equal(1, (int)Db.Call($"business.rechecked.{kind}.nonrechecked", new { id = kind + "N2" })["Data"]);
            Assert.Equal(0, Db.Row($"SELECT {flag} FROM {table} WHERE id = @id", new { id = kind + "N2" }).GetInt32(flag));
        }

        [Theory, MemberData(nameof(Kinds))]
        public void EditReCheckedPrice(string kind, string table, string flag)
        {
            var p = kind + "E";
            Bills(table, flag, p);
            // The list is a JSON string; prices and discounts are sent as strings and nums as
            // numbers.
            var list = $"[{{\"id\":\"{p}L1\",\"s_price\":\"70\",\"discount\":\"0.7\",\"nums\":2}},{{\"id\":\"{p}L2\",\"s_price\":\"30\",\"discount\":\"0.6\",\"nums\":3}}]";
            var data = Db.Call($"business.rechecked.{kind}.editrecheckedprice", new { id = p + "1", list })["Data"];
            // The new header total is 70 × 2 + 30 × 3 = 230, and isgo 1 marks success.
            Assert.Equal(230m, (decimal)data["spsums"]);
            Assert.Equal(1, (int)data["isgo"]);
            Assert.Equal(230m, Db.Row($"SELECT spsums FROM {table} WHERE id = @id", new { id = p + "1" }).GetDecimal("spsums"));
            // The size line B1 takes the new price and discount of its style line L1.
            var sub = Db.Row($"SELECT s_price, discount FROM {table}sub WHERE id = @id", new { id = p + "B1" });
            Assert.Equal(70m, sub.GetDecimal("s_price"));
            Assert.Equal(0.7m, sub.GetDecimal("discount"));
        }

        [Fact]
        public void GetListFiltersByDateSearchAndStatus()
        {
            Bills("u_sell", "fh", "F");
            string[] List(string begdate, string enddate, string seach, string status)
            {
                // Only codes starting with "F-" are kept, so other rows in u_sell don't affect the
                // checks.
                return Codes(Db.Call("business.rechecked.deliver.getindepotlist", new { begdate, enddate, seach, status })).Where(c => c.StartsWith("F-")).ToArray();
            }
            // Bill 1 has a time of day but is still included when enddate is its own date, so
            // enddate covers that whole day.
            Assert.Equal(new[] { "F-0001" }, List("", "2026-12-01", "", ""));
            Assert.Equal(new[] { "F-0002" }, List("2026-12-02", "", "", ""));
            // The search also matches the comment text, which only bill 2 has.
            Assert.Equal(new[] { "F-0002" }, List("", "", "次品", ""));
            // Status "0" keeps only unreviewed bills.
            Assert.Equal(new[] { "F-0001" }, List("", "", "", "0"));
            // A range between the two bill dates matches neither.
            Assert.Empty(List("2026-12-02", "2026-12-09", "", ""));
        }

        [Fact]
        public void EditReCheckedPriceWithUnknownLineRollsBack()
        {
            Bills("u_indepot", "chk_sure", "X");
            var list = "[{\"id\":\"XL1\",\"s_price\":\"70\",\"discount\":\"0.7\",\"nums\":2},{\"id\":\"nope\",\"s_price\":\"30\",\"discount\":\"0.6\",\"nums\":3}]";
            var data = Db.Call("business.rechecked.indepot.editrecheckedprice", new { id = "X1", list })["Data"];
            // One unknown line id fails the whole edit: isgo is 0 and the known line XL1 keeps its
            // old price.
            Assert.Equal(0, (int)data["isgo"]);
            Assert.Equal(80m, Db.Row("SELECT s_price FROM u_indepotstyle WHERE id = 'XL1'").GetDecimal("s_price"));
            Assert.Equal(80m, Db.Row("SELECT s_price FROM u_indepotsub WHERE id = 'XB1'").GetDecimal("s_price"));
            // spsums stays at 0, its unseeded value, so the header isn't recomputed when the edit
            // fails.
            Assert.Equal(0m, Db.Row("SELECT spsums FROM u_indepot WHERE id = 'X1'").GetDecimal("spsums"));
        }

        [Fact]
        public void EditReCheckedPriceOfAnotherBillsLineRollsBack()
        {
            Bills("u_outdepot", "fh", "Y");
            var list = "[{\"id\":\"YL1\",\"s_price\":\"70\",\"discount\":\"0.7\",\"nums\":2}]";
            // A line of bill 1 sent against bill 2 is refused in the same way and left unchanged.
            Assert.Equal(0, (int)Db.Call("business.rechecked.outdepot.editrecheckedprice", new { id = "Y2", list })["Data"]["isgo"]);
            Assert.Equal(80m, Db.Row("SELECT s_price FROM u_outdepotstyle WHERE id = 'YL1'").GetDecimal("s_price"));
        }

        [Fact]
        public void RecheckedOfMissingBillChangesNothing()
        {
            // A bill that doesn't exist reports 0 changed rather than an error.
            Assert.Equal(0, (int)Db.Call("business.rechecked.outrecipient.rechecked", new { id = "none" })["Data"]);
        }

        [Fact]
        public void MissingKeyAndUnknownApiAnswerAsErrors()
        {
            // Leaving out required keys gives Success false with a message, and an unknown route
            // answers Code 500.
            var missing = Db.Call("business.rechecked.deliver.getindepotlist", new { begdate = "" }, ok: false);
            Assert.False((bool)missing["Success"]);
            Assert.NotNull(missing["MessageInfo"]);
            Assert.Equal(500, (int)Db.Call("business.nothing", new { }, ok: false)["Code"]);
        }
    }
}
