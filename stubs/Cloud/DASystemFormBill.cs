// Stand-in for the platform: bill numbers (table s_formbill) and the bill tables that act on a bill by its id.
using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public class DASystemFormBill
    {
        /// <summary>The bill number of billId: the one it has, else the next of that form type and day (yyyyMMdd and 4 digits), recorded for a billId that is given.</summary>
        public string GetID(DbBase db, EnumFormType formType, string userId, string billId)
        {
            var code = db.QueryItem("SELECT code FROM s_formbill WHERE bill_id = @bill_id AND form_type = @form_type", new { bill_id = billId, form_type = (int)formType }).GetString("code");
            if (code != null)
            {
                return code;
            }
            var day = DateTime.Now.ToString("yyyyMMdd");
            var last = db.QueryItem("SELECT MAX(code) AS code FROM s_formbill WHERE form_type = @form_type AND code LIKE @day", new { form_type = (int)formType, day = day + "%" }).GetString("code");
            code = day + ((last == null ? 0 : int.Parse(last.Substring(8))) + 1).ToString("D4");
            if (string.IsNullOrEmpty(billId))
            {
                return code;
            }
            db.Execute("INSERT INTO s_formbill(bill_id, form_type, code, user_id, cr_date) VALUES (@bill_id, @form_type, @code, @user_id, @cr_date)",
                new { bill_id = billId, form_type = (int)formType, code, user_id = userId, cr_date = DateTime.Now });
            return code;
        }
    }

    /// <summary>
    /// The bill header tables; a bill's style lines are in the header's name + "style", its size lines in + "sub".
    /// Ids are unique across bills, so a bill is found by its id alone.
    /// </summary>
    public static class DAFormTables
    {
        public static readonly string[] Headers = { "u_indepotplan", "u_indepot", "u_make", "u_plan", "u_plansked", "u_outdepotplan", "u_inventory", "u_outdepot", "u_sell", "u_outrecipient" };

        /// <summary>The header table that holds the bill, or null.</summary>
        public static string Find(DbBase db, string id)
        {
            return Headers.FirstOrDefault(t => db.ExistsSql($"SELECT 1 FROM {t} WHERE id = @id", new { id }));
        }

        /// <summary>Approve (chk_sure) or post (sure) with value 1, or undo with 0; with date, user and comment.</summary>
        public static void SetState(DbBase db, string table, string id, bool approve, int value, DateTime date, string user, string comment)
        {
            var set = approve
                ? "chk_sure = @value, chk_date = @date, chk_user = @user, chk_comment = @comment"
                : "sure = @value, sure_date = @date, sure_user = @user, sure_comment = @comment";
            db.Execute($"UPDATE {table} SET {set} WHERE id = @id", new { value, date, user, comment, id });
        }

        /// <summary>Adds (sign 1) or takes back (sign -1) the bill's size lines into the stock (b_stock) of its depot (the header's column depot).</summary>
        public static void AddStock(DbBase db, string table, string id, int sign, string depot = "depot_id")
        {
            db.Execute($@"UPDATE b_stock SET nums = b_stock.nums + @sign * s.nums
FROM (SELECT b.clothing_id, SUM(b.nums) AS nums FROM {table}sub b WHERE b.code = @id GROUP BY b.clothing_id) s, {table} a
WHERE a.id = @id AND b_stock.depot_id = a.{depot} AND b_stock.clothing_id = s.clothing_id;
INSERT INTO b_stock(depot_id, clothing_id, nums)
SELECT a.{depot}, b.clothing_id, @sign * SUM(b.nums) FROM {table}sub b JOIN {table} a ON a.id = b.code
WHERE b.code = @id AND NOT EXISTS (SELECT 1 FROM b_stock c WHERE c.depot_id = a.{depot} AND c.clothing_id = b.clothing_id)
GROUP BY a.{depot}, b.clothing_id", new { id, sign });
        }

        /// <summary>
        /// Style lines' nums from their size lines, and the header's totals from its size lines (the cutting order's and the
        /// return notice's quantity is znums; the shipment's amounts are j_amount, x_amount, s_amount and its boxes its style lines).
        /// </summary>
        public static void RefreshSummary(DbBase db, string table, string id)
        {
            var nums = table == "u_plansked" || table == "u_outdepotplan" ? "znums" : "nums";
            var set = table == "u_sell"
                ? "nums = COALESCE(b.nums, 0), j_amount = COALESCE(b.jpsums, 0), x_amount = COALESCE(b.xpsums, 0), s_amount = COALESCE(b.spsums, 0), spsums = COALESCE(b.spsums, 0), boxes = (SELECT COUNT(*) FROM u_sellstyle c WHERE c.code = @id)"
                : $"{nums} = COALESCE(b.nums, 0), xpsums = COALESCE(b.xpsums, 0), spsums = COALESCE(b.spsums, 0), jpsums = COALESCE(b.jpsums, 0), jcsums = COALESCE(b.jcsums, 0)";
            db.Execute($@"UPDATE {table}style SET nums = COALESCE((SELECT SUM(b.nums) FROM {table}sub b WHERE b.style_code = {table}style.id), 0) WHERE code = @id;
UPDATE {table} SET {set}
FROM (SELECT SUM(nums) AS nums, SUM(nums * x_price) AS xpsums, SUM(nums * s_price) AS spsums, SUM(nums * j_price) AS jpsums, SUM(nums * j_cost) AS jcsums FROM {table}sub WHERE code = @id) b
WHERE {table}.id = @id", new { id });
        }
    }
}
