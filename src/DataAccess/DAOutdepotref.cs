using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 退厂单参照退厂通知单
    /// </summary>
    public class DAOutdepotref : DABill
    {
        public DAOutdepotref()
            : base("u_outdepotplan")
        {
        }

        /// <summary>The return notices that a slip can be made from: approved and posted.</summary>
        public DbPageTable QueryPlan(DbBase db, DbPageTable page, DbObject param)
        {
            return query(db, page, param, " AND a.chk_sure = 1 AND a.sure = 1");
        }

        /// <summary>The new return slip.</summary>
        public DataTable getOutindepotItem(DbBase db, string id)
        {
            return db.QueryTable("SELECT * FROM u_outdepot WHERE id = @id", new { id });
        }
    }
}
