// Stand-in for the platform: a bill's line prices from its styles' prices, and its styles' colour and size lists from its lines.
using Cloud.Public;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.system
{
    public class BLStylePriceRefreshPublic
    {
        readonly CloudParams param;

        public BLStylePriceRefreshPublic(CloudParams param)
        {
            this.param = param;
        }

        /// <summary>
        /// The prices a style line has not got (0): cost and purchase price from b_style, current price from the sell
        /// price (b_style_sellprice) and the settlement price from it by the line's discount; a size line takes the prices it
        /// has not got from its style line, and the bill's totals follow.
        /// </summary>
        public void RefreshPricePublic(DbBase db, string id, int menuId)
        {
            var table = DAFormTables.Find(db, id);
            if (table == null)
            {
                return;
            }
            db.Execute($@"UPDATE {table}style SET {Missing(table + "style", "s.j_cost", "j_cost")}, {Missing(table + "style", "s.j_price", "j_price")},
{Missing(table + "style", "p.s_price", "x_price")}, {Missing(table + "style", $"p.s_price * COALESCE({table}style.discount, 1)", "s_price")}
FROM b_style s LEFT JOIN b_style_sellprice p ON p.style_id = s.id
WHERE {table}style.code = @id AND s.id = {table}style.style_id;
UPDATE {table}sub SET {Missing(table + "sub", "a.j_cost", "j_cost")}, {Missing(table + "sub", "a.j_price", "j_price")}, {Missing(table + "sub", "a.x_price", "x_price")}, {Missing(table + "sub", "a.s_price", "s_price")}
FROM {table}style a WHERE {table}sub.code = @id AND a.id = {table}sub.style_code", new { id });
            DAFormTables.RefreshSummary(db, table, id);
        }

        /// <summary>column = price where the line's column has none (0).</summary>
        static string Missing(string table, string price, string column)
        {
            return $"{column} = CASE WHEN COALESCE({table}.{column}, 0) = 0 THEN COALESCE({price}, 0) ELSE {table}.{column} END";
        }
    }
}

namespace Cloud.Public.BusinessLogic.stylematching
{
    public class BLStyleMatching
    {
        /// <summary>The colours and sizes that the bill's size lines use, added to their styles' lists (b_stylesubc, b_stylesubs) where missing.</summary>
        public void dpSaveSub(DbBase db, int menuId, string id)
        {
            var table = DAFormTables.Find(db, id);
            if (table == null)
            {
                return;
            }
            db.Execute($@"INSERT INTO b_stylesubc(style_id, color_id)
SELECT DISTINCT c.style_id, c.color_id FROM {table}sub b JOIN b_clothing c ON c.id = b.clothing_id
WHERE b.code = @id AND NOT EXISTS (SELECT 1 FROM b_stylesubc d WHERE d.style_id = c.style_id AND d.color_id = c.color_id);
INSERT INTO b_stylesubs(style_id, size_id)
SELECT DISTINCT c.style_id, c.size_id FROM {table}sub b JOIN b_clothing c ON c.id = b.clothing_id
WHERE b.code = @id AND NOT EXISTS (SELECT 1 FROM b_stylesubs d WHERE d.style_id = c.style_id AND d.size_id = c.size_id)", new { id });
        }
    }
}
