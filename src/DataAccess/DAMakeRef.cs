using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产制造单参照商品计划单
    /// </summary>
    public class DAMakeRef : DABill
    {
        public DAMakeRef()
            : base("u_plan")
        {
        }

        /// <summary>The product plans that an order can be made from: approved and posted.</summary>
        public DbPageTable QueryPlanData(DbBase db, DbPageTable page, DbObject param)
        {
            return query(db, page, param, " AND a.chk_sure = 1 AND a.sure = 1");
        }

        /// <summary>The style lines of the new production order.</summary>
        public DataTable GetMakeItem(DbBase db, string makeId)
        {
            return new DAMake().querystyle(db, makeId);
        }
    }
}
