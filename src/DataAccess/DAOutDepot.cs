using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 次品退厂单: u_outdepot, u_outdepotstyle, u_outdepotsub; the review (复核) flag is fh
    /// </summary>
    public class DAOutDepot : DABill
    {
        public DAOutDepot()
            : base("u_outdepot")
        {
        }

        /// <summary>A page of slips waiting for review: posted (sure = 1), not reviewed (fh = 0).</summary>
        public DbPageTable query2(DbBase db, DbPageTable page, DbObject param)
        {
            return query(db, page, param, " AND a.sure = 1 AND a.fh = 0");
        }

        public DbArray getOutdepotSub(DbBase db, string id)
        {
            return ReviewLines(db, id);
        }

        /// <summary>One price-edit log row (u_outdepot_finan_price): x_price, discount, s_price are the new prices, log_ the old.</summary>
        public void insertEdit(DbBase db, object fields)
        {
            Insert(db, "u_outdepot_finan_price", fields);
        }

        /// <summary>The new prices of the log selfGuid onto the style lines and size lines of the slip, then its totals.</summary>
        public void update_u_finan_price(DbBase db, string selfGuid, string billId)
        {
            db.Execute(@"UPDATE u_outdepotstyle SET x_price = l.x_price, discount = l.discount, s_price = l.s_price
FROM u_outdepot_finan_price l WHERE l.self_guid = @selfGuid AND l.outdepotstyle_id = u_outdepotstyle.id AND u_outdepotstyle.code = @billId;
UPDATE u_outdepotsub SET x_price = l.x_price, discount = l.discount, s_price = l.s_price
FROM u_outdepot_finan_price l WHERE l.self_guid = @selfGuid AND l.outdepotstyle_id = u_outdepotsub.style_code AND u_outdepotsub.code = @billId", new { selfGuid, billId });
            updatesummany(db, billId);
        }

        /// <summary>The slip's style lines whose style's supplier is not the slip's supplier.</summary>
        public DbArray queryStyleSupplier(DbBase db, string id)
        {
            return db.Query(@"SELECT a.id, a.boxid, a.style_id, b.styleid, b.s_name AS style_name, b.supplier_id
FROM u_outdepotstyle a JOIN u_outdepot h ON h.id = a.code JOIN b_style b ON b.id = a.style_id
WHERE a.code = @id AND COALESCE(b.supplier_id, '') <> COALESCE(h.supplier_id, '') ORDER BY a.boxid", new { id });
        }
    }
}
