// Stand-in for the platform: the base of every business class and the request context behind `self`.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Cloud.Public;

namespace Cloud.Public
{
    public enum ExceptionLevel
    {
        Throw
    }
}

namespace Cloud.Public.Entity
{
    public class BaseBusiness
    {
        public BaseBusiness()
        {
        }

        public CloudContext self { get; set; }

        public string UserName
        {
            get { return self.UserName; }
        }

        public int MenuId
        {
            get { return self.MenuId; }
        }

        public DateTime GetDate
        {
            get { return self.GetDate; }
        }
    }

    /// <summary>The request parameters (the host adds MenuId).</summary>
    public class CloudParams : DbObject
    {
        public CloudParams(CloudContext context)
        {
            Context = context;
        }

        public CloudContext Context { get; }
        public int MenuId { get; set; }

        public void Set(string key, string value, CloudDataType type)
        {
            Set(key, value);
        }

        /// <summary>True when the flag is given and is not empty, 0 or false.</summary>
        public bool CheckParameter(string key)
        {
            var value = GetString(key);
            return !string.IsNullOrEmpty(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>One request parameter.</summary>
    public class CloudParam
    {
        public CloudParam(string value)
        {
            Value = value;
        }

        /// <summary>Its text (a nested object or array as JSON text); null when not given.</summary>
        public string Value { get; }

        public int AsInt32
        {
            get { return ToInt32(); }
        }

        public DbObject AsDbObject
        {
            get { return JsonHelper.JsonToDbObject(Value); }
        }

        public int ToInt32()
        {
            return (int)ToDecimal();
        }

        public decimal ToDecimal()
        {
            return string.IsNullOrEmpty(Value) ? 0 : decimal.Parse(Value, NumberStyles.Any, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The menu's powers in the session.</summary>
    public class MenuPower
    {
        public bool byViewcost { get; set; }
        public bool byViewpirce { get; set; }
    }

    /// <summary>System parameters: table s_sysparam; a missing row is false.</summary>
    public class SystemParams
    {
        readonly CloudContext context;

        public SystemParams(CloudContext context)
        {
            this.context = context;
        }

        public bool GetBoolean(string id)
        {
            using (var db = context.GetDbBase())
            {
                return db.QueryItem("SELECT value FROM s_sysparam WHERE id = @id", new { id }).GetBoolean("value");
            }
        }
    }

    /// <summary>One request: its parameters, its body and the session that the host hands in.</summary>
    public class CloudContext
    {
        static long lastId = DateTime.UtcNow.Ticks;

        public CloudContext()
        {
            Params = new CloudParams(this);
            SystemParams = new SystemParams(this);
        }

        public string ConnectionString { get; set; }
        public DbObject Session { get; set; } = new DbObject();
        public CloudParams Params { get; }
        public string Body { get; set; }
        public SystemParams SystemParams { get; }

        public string UserId
        {
            get { return Session.GetString("user_id"); }
        }

        public string UserName
        {
            get { return Session.GetString("user_name"); }
        }

        public string Merchant_Id
        {
            get { return Session.GetString("merchant_id"); }
        }

        public string Depot_Id
        {
            get { return Session.GetString("depot_id"); }
        }

        public int MenuId
        {
            get { return Params.MenuId; }
        }

        public MenuPower GetMenuPower
        {
            get { return new MenuPower { byViewcost = Session.GetBoolean("byViewcost"), byViewpirce = Session.GetBoolean("byViewpirce") }; }
        }

        public DateTime GetDate
        {
            get { return DateTime.Now; }
        }

        /// <summary>A new id at every read: '2' and 18 digits (dbo.func_newid() makes '1' and 18 digits).</summary>
        public string NewId
        {
            get { return "2" + Interlocked.Increment(ref lastId).ToString("D18"); }
        }

        public DbBase GetDbBase()
        {
            return new DbBase(ConnectionString);
        }

        public DbPower GetDbPower()
        {
            return new DbPower(ConnectionString);
        }

        public CloudParam Get(string name)
        {
            return new CloudParam(Params.GetString(name));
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

        /// <summary>UPDATE table SET the members of set WHERE the members of where.</summary>
        public void TableUpdate(DbBase db, string table, object set, object where)
        {
            var values = new DbObject();
            var sets = set.GetType().GetProperties().Select(p => { values.Set("set_" + p.Name, p.GetValue(set)); return p.Name + " = @set_" + p.Name; });
            var wheres = where.GetType().GetProperties().Select(p => { values.Set("where_" + p.Name, p.GetValue(where)); return p.Name + " = @where_" + p.Name; });
            var sql = $"UPDATE {table} SET {string.Join(", ", sets)} WHERE {string.Join(" AND ", wheres)}";
            db.Execute(sql, values);
        }

        public void ShowRaiseMessage(string message)
        {
            throw new ResultException(message);
        }

        public void CheckStringParams(string name, string value, bool required = true, int code = (int)CloudState.InvalidParameter)
        {
            if (required && string.IsNullOrEmpty(value))
            {
                throw new ResultException(name + "不能为空！", code);
            }
        }

        public void CheckStringParams(string name, string value, bool required, ExceptionLevel level)
        {
            CheckStringParams(name, value, required);
        }

        /// <summary>A number that was not given reads as 0.</summary>
        public void CheckDecimalParams(string name, decimal value, bool required = true, int code = (int)CloudState.InvalidParameter)
        {
            if (required && value == 0)
            {
                throw new ResultException(name + "不能为空！", code);
            }
        }

        public void CheckIntParams(string name, int value, bool required = true, int code = (int)CloudState.InvalidParameter)
        {
            CheckDecimalParams(name, value, required, code);
        }

        public void CheckIntParams(string name, int value, bool required, ExceptionLevel level)
        {
            CheckIntParams(name, value, required);
        }

        /// <summary>A date that was not given reads as DateTime.MinValue.</summary>
        public void CheckDateTimeParams(string name, DateTime value, bool required = true, int code = (int)CloudState.InvalidParameter)
        {
            if (required && value == DateTime.MinValue)
            {
                throw new ResultException(name + "不能为空！", code);
            }
        }

        public void CheckDateTimeParams(string name, DateTime value, bool required, ExceptionLevel level)
        {
            CheckDateTimeParams(name, value, required);
        }
    }
}
