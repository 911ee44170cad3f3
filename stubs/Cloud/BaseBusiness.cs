// Stand-in for the platform: the base of every business class and the request context behind `self`.
using System;
using System.Threading;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public class BaseBusiness
    {
        public BaseBusiness()
        {
        }

        public CloudContext self { get; set; }
    }

    /// <summary>The request parameters (the host adds MenuId).</summary>
    public class CloudParams : DbObject
    {
        public string MenuId { get; set; }
    }

    /// <summary>One request: its parameters, its body and the session that the host hands in.</summary>
    public class CloudContext
    {
        static long lastId = DateTime.UtcNow.Ticks;

        public string ConnectionString { get; set; }
        public DbObject Session { get; set; } = new DbObject();
        public CloudParams Params { get; } = new CloudParams();
        public string Body { get; set; }

        /// <summary>A new id at every read: '2' and 18 digits (dbo.func_newid() makes '1' and 18 digits).</summary>
        public string NewId
        {
            get { return "2" + Interlocked.Increment(ref lastId).ToString("D18"); }
        }

        public DbBase GetDbBase()
        {
            return new DbBase(ConnectionString);
        }

        public DbArray GetDbArray
        {
            get { return JsonHelper.JsonToDbArray(Body); }
        }

        public DbObject GetDbObject
        {
            get
            {
                var obj = new DbObject();
                foreach (var item in Params)
                {
                    obj.Set(item.Key, item.Value);
                }
                return obj;
            }
        }
    }
}
