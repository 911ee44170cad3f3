using Cloud.Public;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 到货通知单: u_indepotplan, u_indepotplanstyle, u_indepotplansub
    /// </summary>
    public class DAInDepotPlan : DABill
    {
        public DAInDepotPlan()
            : base("u_indepotplan")
        {
        }

        /// <summary>At approval: the size lines whose style line and colour add up to 0, and the style lines left empty.</summary>
        public void DeleteInDepotPlanSubByNumsInZero(DbBase db, string id)
        {
            db.Execute(@"DELETE FROM u_indepotplansub WHERE code = @id AND EXISTS (
SELECT 1 FROM u_indepotplansub a JOIN b_clothing c ON c.id = a.clothing_id JOIN b_clothing d ON d.id = u_indepotplansub.clothing_id
WHERE a.code = @id AND a.style_code = u_indepotplansub.style_code AND c.color_id = d.color_id
GROUP BY a.style_code, c.color_id HAVING SUM(a.nums) = 0);
DELETE FROM u_indepotplanstyle WHERE code = @id AND NOT EXISTS (SELECT 1 FROM u_indepotplansub b WHERE b.style_code = u_indepotplanstyle.id)", new { id });
        }
    }
}
