using System.Data;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产裁床单: u_plansked, u_planskedstyle, u_planskedsub; the header's quantity is znums
    /// </summary>
    public class DAPlanSked : DABill
    {
        public DAPlanSked()
            : base("u_plansked")
        {
        }

        public new DataTable querysub(DbBase db, string id)
        {
            return db.QueryTable(SubSql(), new { id });
        }

        public new void updatesummany(DbBase db, string id)
        {
            Summary(db, table, id, "znums");
        }

        /// <summary>ids: the request's JSON array of {id}.</summary>
        public new void batchdel(DbBase db, string ids, int formType)
        {
            foreach (DbObject item in JsonHelper.JsonToDbArray(ids))
            {
                del(db, item.GetString("id"), formType);
            }
        }
    }
}
