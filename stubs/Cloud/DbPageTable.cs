// Stand-in for the platform: one page of rows and the count of all rows.
namespace Cloud.Public.Entity
{
    public class DbPageTable
    {
        /// <summary>From 1.</summary>
        public int PageIndex { get; set; }
        public int PageSize { get; set; } = 20;
        public int RecordCount { get; set; }
        public DbArray Rows { get; set; } = new DbArray();

        public string ToJson()
        {
            return Cloud.Public.JsonHelper.ModelToJson(Rows);
        }
    }
}
