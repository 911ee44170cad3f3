using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 商品计划单: u_plan, u_planstyle, u_plansub
    /// </summary>
    public class DAPlan : DABill
    {
        public DAPlan()
            : base("u_plan")
        {
        }

        /// <summary>The plan, or null.</summary>
        public DbObject getPlan(DbBase db, string id)
        {
            return check_status(db, id);
        }

        public void del(DbBase db, string id)
        {
            del(db, id, (int)EnumFormType.frmProducePlan);
        }

        public void batchdel(DbBase db, string ids)
        {
            batchdel(db, ids, (int)EnumFormType.frmProducePlan);
        }

        /// <summary>The totals, and sums: the amount at settlement price.</summary>
        public new void updatesummany(DbBase db, string id)
        {
            base.updatesummany(db, id);
            db.Execute("UPDATE u_plan SET sums = spsums WHERE id = @id", new { id });
        }

        /// <summary>The production order, or null.</summary>
        public DbObject GetMake(DbBase db, string makeId)
        {
            return new DAMake().getMake(db, makeId);
        }

        /// <summary>A production order without lines is not approved.</summary>
        public void CheckMakeSub(DbBase db, string makeId)
        {
            new DAMake().check_chksure(db, makeId);
        }

        /// <summary>True when a production order refers to the plan.</summary>
        public bool CheckMakeUse(DbBase db, string id)
        {
            return db.ExistsSql("SELECT 1 FROM u_make WHERE cz_id = @id", new { id });
        }
    }
}
