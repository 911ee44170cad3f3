// Stand-in for the platform: the result of one API call.
namespace Cloud.Public
{
    public class CloudDataEntity
    {
        public bool Success { get; set; } = true;
        public string Data { get; set; }
        public int RecordCount { get; set; }
        public object Fields { get; set; }
        public string MessageInfo { get; set; }
        public object Tag { get; set; }
    }
}
