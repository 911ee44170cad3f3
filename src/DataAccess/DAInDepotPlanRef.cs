/*
 * Reads a newly built arrival notice for the screen that makes notices from production orders.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 到货通知单参照生产制造单
    /// </summary>
    public class DAInDepotPlanRef : DAMake
    {
        /// <summary>The new arrival notice.</summary>
        public DbObject GetIndepotplanItem(DbBase db, string id)
        {
            // A fresh DAInDepotPlan reads u_indepotplan rather than this class's u_make.
            return new DAInDepotPlan().getItem(db, id);
        }
    }
}
