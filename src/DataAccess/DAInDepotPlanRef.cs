using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 到货通知单参照生产制造单
    /// </summary>
    public class DAInDepotPlanRef : DABill
    {
        public DAInDepotPlanRef()
            : base("u_make")
        {
        }

        /// <summary>The production orders (form type formType) that a notice can be made from: approved and posted.</summary>
        public DbPageTable QueryMakeData(DbBase db, DbPageTable page, DbObject param, int formType)
        {
            return query(db, page, param, " AND a.chk_sure = 1 AND a.sure = 1");
        }

        /// <summary>The new arrival notice.</summary>
        public DbObject GetIndepotplanItem(DbBase db, string id)
        {
            return db.QueryItem("SELECT * FROM u_indepotplan WHERE id = @id", new { id });
        }
    }
}
