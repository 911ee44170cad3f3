// Stand-in for the platform: namespaces that BLPlan.cs and BLOutDepotPlan.cs import and take nothing from; a namespace exists only with a type in it.
namespace Cloud.Public.DataAccess.product
{
    static class Namespace
    {
    }
}

namespace Cloud.Public.BusinessLogic.main
{
    static class Namespace
    {
    }
}

namespace Cloud.DataService.BusinessLogic.WeChatAssistant
{
    static class Namespace
    {
    }
}

namespace Cloud.DataService.BusinessLogic.WeChatAssistant.Entity
{
    static class Namespace
    {
    }
}
