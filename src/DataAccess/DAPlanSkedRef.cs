/*
 * Inserts the rows of a cutting order made from a production order (header, style lines, size
 * lines and its s_formref link), reads its style lines and totals, writes totals to the header and
 * reads the header back.
 */
using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产裁床单参照生产制造单
    /// </summary>
    public class DAPlanSkedRef : DAMake
    {
        public void AddPlanSked(DbBase db, object fields)
        {
            Insert(db, "u_plansked", fields);
        }

        public void AddFromRef(DbBase db, object fields)
        {
            Insert(db, "s_formref", fields);
        }

        public void AddPlanSkedSub(DbBase db, object fields)
        {
            Insert(db, "u_planskedsub", fields);
        }

        public DbArray GetPlanSkedStyle(DbBase db, string id)
        {
            // The table is named outright because this class inherits u_make from DAMake.
            return StyleRows(db, "u_plansked", id);
        }

        public void AddPlanSkedStyle(DbBase db, object fields)
        {
            Insert(db, "u_planskedstyle", fields);
        }

        public DbObject GetPlanSkedSummany(DbBase db, string id)
        {
            return Totals(db, "u_plansked", id);
        }

        public void UpdateSummany(DbBase db, object fields, string id)
        {
            // Matches the header by its id column.
            Update(db, "u_plansked", fields, "id", id);
        }

        /// <summary>The new cutting order.</summary>
        public DataTable GetPlanSkedItem(DbBase db, string id)
        {
            return db.QueryTable("SELECT * FROM u_plansked WHERE id = @id", new { id });
        }
    }
}
