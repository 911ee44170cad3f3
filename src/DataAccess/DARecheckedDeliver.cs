/*
 * Shipment (u_sell) review screen: lists and style lines come from the shared review base, with
 * the flag in fh.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 发货单复核
    /// </summary>
    public class DARecheckedDeliver : DARecheckedBill
    {
        /// <summary>
        /// Lines are read from u_sellstyle and u_sellsub.
        /// </summary>
        public DARecheckedDeliver()
            : base("u_sell", "fh")
        {
        }

        public DbArray GetDeliverList(DbBase db, DbObject param)
        {
            return GetList(db, param);
        }

        public DbArray GetDeliverSubList(DbBase db, DbObject param)
        {
            return GetSubList(db, param);
        }
    }
}
