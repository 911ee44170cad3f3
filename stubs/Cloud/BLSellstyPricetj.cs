// Stand-in for the platform: the records that follow a branch's colour-split pricing (price history, priced styles).
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.finance
{
    public class BLSellstyPricetj
    {
        readonly CloudParams param;

        public BLSellstyPricetj(CloudParams param)
        {
            this.param = param;
        }

        /// <summary>The colour prices of the follow-price bill id, into the price history (b_price_his).</summary>
        public void AddRetailPricefixSty(DbBase db, string id)
        {
            db.Execute(@"INSERT INTO b_price_his(merchant_id, style_id, color_id, j_price, x_price, discount, s_price, code, his_date)
SELECT a.merchant_id, b.style_id, b.color_id, b.j_price, b.x_price, b.discount, b.s_price, a.code, GETDATE()
FROM u_retailpricefollowsub b JOIN u_retailpricefollow a ON a.id = b.code WHERE b.code = @id", new { id });
        }

        /// <summary>The styles of the colour-split bill id are priced (b_style.oldflag = 1).</summary>
        public void AddSellPricefixSty(DbBase db, string id)
        {
            db.Execute("UPDATE b_style SET oldflag = 1 WHERE id IN (SELECT style_id FROM u_pricebreaksub WHERE code = @id)", new { id });
        }
    }
}
