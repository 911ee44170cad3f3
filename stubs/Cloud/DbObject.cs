// Stand-in for the platform: one row or request object, keys without regard to case.
using System;
using System.Collections.Generic;
using System.Globalization;
using Cloud.Public;

namespace Cloud.Public.Entity
{
    public class DbObject : Dictionary<string, object>
    {
        public DbObject()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public DbObject(string key, object value)
            : this()
        {
            Set(key, value);
        }

        public void Set(string key, object value)
        {
            this[key] = value;
        }

        public object GetValue(string key)
        {
            return TryGetValue(key, out var value) ? value : null;
        }

        public string GetString(string key)
        {
            var value = GetValue(key);
            if (value is DateTime date)
            {
                return date.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public decimal GetDecimal(string key)
        {
            var value = GetString(key);
            return string.IsNullOrEmpty(value) ? 0 : decimal.Parse(value, NumberStyles.Any, CultureInfo.InvariantCulture);
        }

        public int GetInt32(string key)
        {
            return (int)GetDecimal(key);
        }

        public bool GetBoolean(string key)
        {
            var value = GetString(key);
            return value == "1" || "true".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>DateTime.MinValue when not given.</summary>
        public DateTime GetDateTime(string key)
        {
            var value = GetValue(key);
            if (value is DateTime date)
            {
                return date;
            }
            return string.IsNullOrEmpty(value as string) ? DateTime.MinValue : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
        }

        public bool IsEmpty()
        {
            return Count == 0;
        }

        /// <summary>A nested array (kept as its JSON text); null when not given.</summary>
        public DbArray GetArray(string key)
        {
            var value = GetString(key);
            return value == null ? null : JsonHelper.JsonToDbArray(value);
        }
    }

    public class DbArray : List<DbObject>
    {
        public bool IsEmpty()
        {
            return Count == 0;
        }
    }
}
