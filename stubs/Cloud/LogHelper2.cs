// Stand-in for the platform: the operation log (table s_log) and a string helper.
using System;
using System.Linq;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public enum EnumLogType2
    {
        新增单据 = 1,
        删除单据 = 2,
        Delete = 2
    }

    public static class LogHelper2
    {
        public static void Add(string userName, int menuId, EnumLogType2 type, string billId, string billCode, string text1, string text2)
        {
            Add(userName, menuId, type, billId, billCode, DateTime.Now, text1, text2);
        }

        public static void Add(string userName, int menuId, EnumLogType2 type, string billId, string billCode, DateTime date, string text1, string text2)
        {
            using (var db = new DbBase(ConnectionString))
            {
                db.Execute("INSERT INTO s_log(user_name, menu_id, log_type, bill_id, bill_code, log_date, text1, text2) VALUES (@user_name, @menu_id, @log_type, @bill_id, @bill_code, @log_date, @text1, @text2)",
                    new { user_name = userName, menu_id = menuId, log_type = (int)type, bill_id = billId, bill_code = billCode, log_date = date, text1, text2 });
            }
        }

        /// <summary>The log's database: set by the host.</summary>
        public static string ConnectionString { get; set; }
    }

    public static class sfStringHelper
    {
        /// <summary>The values of field joined by separator, their quotes doubled.</summary>
        public static string GetArrayJoinStr(DbArray array, string field, string separator)
        {
            return string.Join(separator, array.Select(o => (o.GetString(field) ?? "").Replace("'", "''")));
        }
    }
}
