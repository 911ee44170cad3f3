// Stand-in for the platform: the field lists of the reference screens (members come with the modules that call them).
namespace Cloud.Public.DataAccess.fields
{
    public class DAFieldsRefbill
    {
    }
}
