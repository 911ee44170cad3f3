using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// One bill type: its header table, its style lines (table + "style", code = the header's id) and its size lines
    /// (table + "sub", code = the header's id, style_code = the style line's id).
    /// </summary>
    public class DABill
    {
        protected readonly string table;

        protected DABill(string table)
        {
            this.table = table;
        }

        /// <summary>A page of headers by the query fields: code, begdate, enddate (set_date), depot_id, supplier_id, chk_sure, sure; an empty value does not filter.</summary>
        public DbPageTable query(DbBase db, DbPageTable page, DbObject param)
        {
            return query(db, page, param, "");
        }

        /// <summary>The same, with a fixed condition on the header (alias a) added to the filter.</summary>
        protected DbPageTable query(DbBase db, DbPageTable page, DbObject param, string filter)
        {
            var values = new DbObject();
            var where = new StringBuilder($" FROM {table} a WHERE 1=1{filter}");
            foreach (var key in new[] { "code", "begdate", "enddate", "depot_id", "supplier_id", "chk_sure", "sure" })
            {
                var value = param.GetString(key);
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }
                values.Set(key, key == "code" ? "%" + value + "%" : value);
                where.Append(key == "code" ? " AND a.code LIKE @code"
                    : key == "begdate" ? " AND CAST(a.set_date AS DATE) >= CAST(@begdate AS DATE)"
                    : key == "enddate" ? " AND CAST(a.set_date AS DATE) <= CAST(@enddate AS DATE)"
                    : $" AND a.{key} = @{key}");
            }
            page.RecordCount = db.QueryItem("SELECT COUNT(*) AS n" + where, values).GetInt32("n");
            if (param.GetInt32("pagesize") > 0)
            {
                page.PageSize = param.GetInt32("pagesize");
            }
            values.Set("skip", (Math.Max(page.PageIndex, 1) - 1) * page.PageSize);
            values.Set("take", page.PageSize);
            page.Rows = db.Query("SELECT a.*" + where + " ORDER BY a.set_date DESC, a.code DESC OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY", values);
            return page;
        }

        /// <summary>The style lines of the bill, with the style's code and name.</summary>
        public DataTable querystyle(DbBase db, string id)
        {
            return db.QueryTable($@"SELECT a.*, b.styleid, b.s_name AS style_name
FROM {table}style a LEFT JOIN b_style b ON b.id = a.style_id
WHERE a.code = @id ORDER BY a.boxid", new { id });
        }

        /// <summary>The size lines of a style line, with colour and size.</summary>
        public DbArray querysub(DbBase db, string id)
        {
            return db.Query(SubSql(), new { id });
        }

        /// <summary>The query of querysub, by the style line's id @id.</summary>
        protected string SubSql()
        {
            return $@"SELECT a.*, c.color_id, d.colorid, d.c_name AS color_name, c.size_id, e.sizeid
FROM {table}sub a LEFT JOIN b_clothing c ON c.id = a.clothing_id LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
WHERE a.style_code = @id ORDER BY d.colorid, e.size_order";
        }

        public void add(DbBase db, object fields)
        {
            Insert(db, table, fields);
        }

        public void edit(DbBase db, object fields, string id)
        {
            Update(db, table, fields, "id", id);
        }

        /// <summary>The bill, its lines and its bill number.</summary>
        public void del(DbBase db, string id, int formType)
        {
            db.Execute($@"DELETE FROM {table}sub WHERE code = @id;
DELETE FROM {table}style WHERE code = @id;
DELETE FROM {table} WHERE id = @id;
DELETE FROM s_formbill WHERE bill_id = @id AND form_type = @formType", new { id, formType });
        }

        /// <summary>ids: the bill ids joined by "','" with their quotes doubled.</summary>
        public void batchdel(DbBase db, string ids, int formType)
        {
            foreach (var id in ids.Split(new[] { "','" }, StringSplitOptions.None))
            {
                del(db, id.Replace("''", "'"), formType);
            }
        }

        /// <summary>Style lines' nums from their size lines; the header's nums and amounts from its size lines.</summary>
        public void updatesummany(DbBase db, string id)
        {
            Summary(db, table, id);
        }

        /// <summary>updatesummany of the bill id in another bill table; the header's quantity is in column nums.</summary>
        protected internal static void Summary(DbBase db, string table, string id, string nums = "nums")
        {
            db.Execute($@"UPDATE {table}style SET nums = COALESCE((SELECT SUM(b.nums) FROM {table}sub b WHERE b.style_code = {table}style.id), 0) WHERE code = @id;
UPDATE {table} SET {nums} = COALESCE(b.nums, 0), xpsums = COALESCE(b.xpsums, 0), spsums = COALESCE(b.spsums, 0), jpsums = COALESCE(b.jpsums, 0), jcsums = COALESCE(b.jcsums, 0)
FROM (SELECT SUM(nums) AS nums, SUM(nums * x_price) AS xpsums, SUM(nums * s_price) AS spsums, SUM(nums * j_price) AS jpsums, SUM(nums * j_cost) AS jcsums FROM {table}sub WHERE code = @id) b
WHERE {table}.id = @id", new { id });
        }

        /// <summary>One row per style line (style_code) of the size lines of bill id in table + "sub": the style from the SKU, boxid its row number, nums summed.</summary>
        protected static DbArray StyleRows(DbBase db, string table, string id)
        {
            return db.Query($@"SELECT b.style_code AS id, CAST(ROW_NUMBER() OVER (ORDER BY MIN(b.id)) AS varchar(10)) AS boxid, MAX(c.style_id) AS style_id,
SUM(b.nums) AS nums, MAX(b.j_cost) AS j_cost, MAX(b.j_price) AS j_price, MAX(b.x_price) AS x_price, MAX(b.discount) AS discount, MAX(b.s_price) AS s_price, MAX(b.comment) AS comment
FROM {table}sub b JOIN b_clothing c ON c.id = b.clothing_id
WHERE b.code = @id GROUP BY b.style_code", new { id });
        }

        /// <summary>The totals (znums and amounts) of the size lines of bill id in table + "sub".</summary>
        protected static DbObject Totals(DbBase db, string table, string id)
        {
            return db.QueryItem($@"SELECT COALESCE(SUM(nums), 0) AS znums, COALESCE(SUM(nums * s_price), 0) AS spsums, COALESCE(SUM(nums * j_cost), 0) AS jcsums,
COALESCE(SUM(nums * x_price), 0) AS xpsums, COALESCE(SUM(nums * j_price), 0) AS jpsums FROM {table}sub WHERE code = @id", new { id });
        }

        /// <summary>The size lines of the style line id in the bill code.</summary>
        public void delformlist(DbBase db, string id, string code)
        {
            db.Execute($"DELETE FROM {table}sub WHERE style_code = @id AND code = @code", new { id, code });
        }

        /// <summary>The style line id of the bill code and its size lines.</summary>
        public void delsub(DbBase db, string id, string code)
        {
            db.Execute($"DELETE FROM {table}sub WHERE style_code = @id AND code = @code; DELETE FROM {table}style WHERE id = @id AND code = @code", new { id, code });
        }

        /// <summary>The prices and comment of the style line id of the bill code and of its size lines; a line of another bill stays as it is.</summary>
        public void editsub(DbBase db, object fields, string id, string code)
        {
            if (db.ExistsSql($"SELECT 1 FROM {table}style WHERE id = @id AND code = @code", new { id, code }))
            {
                Update(db, table + "style", fields, "id", id);
                Update(db, table + "sub", fields, "style_code", id);
            }
        }

        /// <summary>The header; empty when missing.</summary>
        public DbObject getItem(DbBase db, string id)
        {
            return db.QueryItem($"SELECT * FROM {table} WHERE id = @id", new { id });
        }

        /// <summary>UPDATE of the header: the members of set as columns, where the id is where's id.</summary>
        public void updateItem(DbBase db, object set, object where)
        {
            Update(db, table, set, "id", (string)where.GetType().GetProperty("id").GetValue(where));
        }

        /// <summary>The style lines for the review screen; the log_ prices are the current ones.</summary>
        protected DbArray ReviewLines(DbBase db, string id)
        {
            return db.Query($@"SELECT a.code, a.id, a.boxid, a.style_id, b.styleid, b.s_name AS style_name,
a.x_price, a.discount, a.s_price, a.nums, a.x_price AS log_x_price, a.discount AS log_discount, a.s_price AS log_s_price
FROM {table}style a LEFT JOIN b_style b ON b.id = a.style_id
WHERE a.code = @id ORDER BY a.boxid", new { id });
        }

        /// <summary>The header, or null.</summary>
        public DbObject check_status(DbBase db, string id)
        {
            var item = db.QueryItem($"SELECT * FROM {table} WHERE id = @id", new { id });
            return item.IsEmpty() ? null : item;
        }

        /// <summary>A bill without lines is not approved.</summary>
        public void check_chksure(DbBase db, string id)
        {
            if (!db.ExistsSql($"SELECT 1 FROM {table}sub WHERE code = @id", new { id }))
            {
                throw new ResultException("单据没有明细，不允许审核！");
            }
        }

        /// <summary>Rows for the size cross report: one per size line.</summary>
        public string insertCrossSubdata(DbBase db, string id)
        {
            return CrossSubdata(db, id, "");
        }

        /// <summary>The same, with more columns of the style line (alias a).</summary>
        protected string CrossSubdata(DbBase db, string id, string columns)
        {
            return JsonHelper.ModelToJson(db.Query($@"SELECT s.styleid, s.s_name AS style_name, s.s_help AS style_help, d.colorid, d.c_name AS color_name, e.sizeid, e.size_order,
b.nums, b.x_price, b.s_price, b.discount, b.nums * b.x_price AS xpsums, b.nums * b.s_price AS spsums, b.j_cost, b.nums * b.j_cost AS jhsums,
a.comment AS bill_style_comment, a.boxid AS show_boxid{columns}, s.st_sup_stycode, s.st_sup_stycard, s.st_diamond, s.st_plating, s.brand_id, s.year_id, s.season_id, s.xl_id
FROM {table}sub b JOIN {table}style a ON a.id = b.style_code LEFT JOIN b_style s ON s.id = a.style_id
LEFT JOIN b_clothing c ON c.id = b.clothing_id LEFT JOIN b_color d ON d.id = c.color_id LEFT JOIN b_size e ON e.id = c.size_id
WHERE b.code = @id ORDER BY a.boxid, d.colorid, e.size_order", new { id }));
        }

        /// <summary>INSERT of the members of fields as columns.</summary>
        protected internal static void Insert(DbBase db, string table, object fields)
        {
            var names = fields.GetType().GetProperties().Select(p => p.Name).ToArray();
            db.Execute($"INSERT INTO {table}({string.Join(", ", names)}) VALUES ({string.Join(", ", names.Select(n => "@" + n))})", fields);
        }

        /// <summary>UPDATE of the members of fields as columns, where key = value.</summary>
        protected static void Update(DbBase db, string table, object fields, string key, string value)
        {
            var values = new DbObject();
            foreach (var p in fields.GetType().GetProperties())
            {
                values.Set(p.Name, p.GetValue(fields));
            }
            values.Set("where_" + key, value);
            db.Execute($"UPDATE {table} SET {string.Join(", ", values.Keys.Where(k => k != "where_" + key).Select(k => k + " = @" + k))} WHERE {key} = @where_{key}", values);
        }
    }
}
