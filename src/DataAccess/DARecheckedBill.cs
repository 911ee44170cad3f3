using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// The review (复核) screen of one bill type: its header table, its style lines (table + "style"),
    /// its size lines (table + "sub") and the header column that holds the review flag.
    /// </summary>
    public class DARecheckedBill
    {
        private readonly string table;
        private readonly string flag;

        protected DARecheckedBill(string table, string flag)
        {
            this.table = table;
            this.flag = flag;
        }

        /// <summary>Headers by bill date (begdate, enddate), bill number or comment (seach) and review flag (status); an empty value does not filter.</summary>
        protected DbArray GetList(DbBase db, DbObject param)
        {
            var sql = new StringBuilder($"SELECT a.* FROM {table} a WHERE 1=1");
            if (param.GetString("begdate") != "")
            {
                sql.Append(" AND CAST(a.set_date AS DATE) >= CAST(@begdate AS DATE)");
            }
            if (param.GetString("enddate") != "")
            {
                sql.Append(" AND CAST(a.set_date AS DATE) <= CAST(@enddate AS DATE)");
            }
            if (param.GetString("seach") != "")
            {
                sql.Append(" AND (a.code LIKE @seach OR a.comment LIKE @seach)");
            }
            if (param.GetString("status") != "")
            {
                sql.Append($" AND a.{flag} = @status");
            }
            sql.Append(" ORDER BY a.set_date DESC, a.code");
            return db.Query(sql.ToString(), new
            {
                begdate = param.GetString("begdate"),
                enddate = param.GetString("enddate"),
                seach = "%" + param.GetString("seach") + "%",
                status = param.GetString("status")
            });
        }

        /// <summary>The style lines of the bill id.</summary>
        protected DbArray GetSubList(DbBase db, DbObject param)
        {
            return db.Query($@"SELECT a.id, a.boxid, a.style_id, b.styleid, b.s_name AS style_name, a.x_price, a.discount, a.s_price, a.nums
FROM {table}style a LEFT JOIN b_style b ON b.id = a.style_id
WHERE a.code = @id ORDER BY a.boxid", new { id = param.GetString("id") });
        }

        public int Rechecked(DbBase db, DbObject param)
        {
            return db.Execute($"UPDATE {table} SET {flag} = 1 WHERE id = @id", new { id = param.GetString("id") });
        }

        public int NonRechecked(DbBase db, DbObject param)
        {
            return db.Execute($"UPDATE {table} SET {flag} = 0 WHERE id = @id", new { id = param.GetString("id") });
        }

        /// <summary>Sets s_price and discount of the style line line.id of the bill id and of its size lines; returns the style lines changed.</summary>
        public int EditMainSubPrice(DbBase db, DbObject param, DbObject line)
        {
            var values = new
            {
                id = param.GetString("id"),
                line_id = line.GetString("id"),
                s_price = line.GetString("s_price"),
                discount = line.GetString("discount")
            };
            var count = db.Execute($"UPDATE {table}style SET s_price = @s_price, discount = @discount WHERE id = @line_id AND code = @id", values);
            db.Execute($"UPDATE {table}sub SET s_price = @s_price, discount = @discount WHERE style_code = @line_id AND code = @id", values);
            return count;
        }

        /// <summary>Sets the header's settlement amount spsums; returns the rows changed.</summary>
        public int EditMainPrice(DbBase db, DbObject param, DbObject head)
        {
            return db.Execute($"UPDATE {table} SET spsums = @spsums WHERE id = @id", new { id = param.GetString("id"), spsums = head.GetDecimal("spsums") });
        }
    }
}
