/*
 * Return-slip (u_outdepot) review screen built on the shared review base, with the flag in fh.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 退厂单复核
    /// </summary>
    public class DARecheckedOutDepot : DARecheckedBill
    {
        /// <summary>
        /// fh is the same flag that DAOutDepot.query2 filters on for slips awaiting review.
        /// </summary>
        public DARecheckedOutDepot()
            : base("u_outdepot", "fh")
        {
        }

        public DbArray GetOutDepotList(DbBase db, DbObject param)
        {
            return GetList(db, param);
        }

        public DbArray GetOutDepotSubList(DbBase db, DbObject param)
        {
            return GetSubList(db, param);
        }
    }
}
