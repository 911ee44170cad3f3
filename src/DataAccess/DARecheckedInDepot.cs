/*
 * Goods-receipt (u_indepot) review screen built on the shared review base.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 入库单复核
    /// </summary>
    public class DARecheckedInDepot : DARecheckedBill
    {
        /// <summary>
        /// The flag here is chk_sure, so Rechecked and NonRechecked set chk_sure to 1 or 0.
        /// </summary>
        public DARecheckedInDepot()
            : base("u_indepot", "chk_sure")
        {
        }

        public DbArray GetInDepotList(DbBase db, DbObject param)
        {
            return GetList(db, param);
        }

        public DbArray GetInDepotSubList(DbBase db, DbObject param)
        {
            return GetSubList(db, param);
        }
    }
}
