// Stand-in for the platform: namespaces that BLPlan.cs imports and takes nothing from; a namespace exists only with a type in it.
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
