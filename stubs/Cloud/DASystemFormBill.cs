// Stand-in for the platform: bill numbers (table s_formbill) and the bill tables that act on a bill by its id.
using System;
using System.Linq;
using Cloud.Public;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.system
{
    public class DASystemFormBill
    {
        /// <summary>The bill number of billId: the one it has, else the next of that form type and day (yyyyMMdd and 4 digits).</summary>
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
        public static readonly string[] Headers = { "u_indepotplan", "u_indepot", "u_outdepot", "u_sell", "u_outrecipient" };

        /// <summary>The header table that holds the bill, or null.</summary>
        public static string Find(DbBase db, string id)
        {
            return Headers.FirstOrDefault(t => db.ExistsSql($"SELECT 1 FROM {t} WHERE id = @id", new { id }));
        }

        /// <summary>Style lines' nums from their size lines, and the header's totals from its size lines.</summary>
        public static void RefreshSummary(DbBase db, string table, string id)
        {
            db.Execute($@"UPDATE {table}style SET nums = COALESCE((SELECT SUM(b.nums) FROM {table}sub b WHERE b.style_code = {table}style.id), 0) WHERE code = @id;
UPDATE {table} SET nums = COALESCE(b.nums, 0), xpsums = COALESCE(b.xpsums, 0), spsums = COALESCE(b.spsums, 0), jpsums = COALESCE(b.jpsums, 0), jcsums = COALESCE(b.jcsums, 0)
FROM (SELECT SUM(nums) AS nums, SUM(nums * x_price) AS xpsums, SUM(nums * s_price) AS spsums, SUM(nums * j_price) AS jpsums, SUM(nums * j_cost) AS jcsums FROM {table}sub WHERE code = @id) b
WHERE {table}.id = @id", new { id });
        }
    }
}
