using Cloud.Public;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 退厂通知单: u_outdepotplan, u_outdepotplanstyle, u_outdepotplansub; the header's quantity is znums
    /// </summary>
    public class DAOutDepotPlan : DABill
    {
        public DAOutDepotPlan()
            : base("u_outdepotplan")
        {
        }

        public new void updatesummany(DbBase db, string id)
        {
            Summary(db, table, id, "znums");
        }

        /// <summary>At approval: the size lines with nums 0, and the style lines left empty.</summary>
        public void DeleteOutDepotPlanSubByNumsInZero(DbBase db, string id)
        {
            db.Execute(@"DELETE FROM u_outdepotplansub WHERE code = @id AND nums = 0;
DELETE FROM u_outdepotplanstyle WHERE code = @id AND NOT EXISTS (SELECT 1 FROM u_outdepotplansub b WHERE b.style_code = u_outdepotplanstyle.id)", new { id });
        }
    }
}
