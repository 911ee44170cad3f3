// Stand-in for the platform: refreshes the line prices of a bill from its styles' prices.
using Cloud.Public.Entity;

namespace Cloud.Public.BusinessLogic.system
{
    public class BLStylePriceRefreshPublic
    {
        readonly CloudParams param;

        public BLStylePriceRefreshPublic(CloudParams param)
        {
            this.param = param;
        }
    }
}
