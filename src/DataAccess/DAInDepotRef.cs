using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产入库单参照到货通知单
    /// </summary>
    public class DAInDepotRef : DABill
    {
        public DAInDepotRef()
            : base("u_indepotplan")
        {
        }

        /// <summary>The arrival notices that can be received: approved and posted.</summary>
        public DbPageTable QueryPlan(DbBase db, DbPageTable page, DbObject param)
        {
            return query(db, page, param, " AND a.chk_sure = 1 AND a.sure = 1");
        }

        /// <summary>The new goods receipt.</summary>
        public DbObject getIndepotItem(DbBase db, string id)
        {
            return new DAInDepot().getItem(db, id);
        }
    }
}
