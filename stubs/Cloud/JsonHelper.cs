// Stand-in for the platform: JSON to and from models, DbObject and DbArray (Newtonsoft.Json).
using Cloud.Public.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    public static class JsonHelper
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DateFormatString = "yyyy-MM-dd HH:mm:ss" };

        public static string ModelToJson<T>(this T model)
        {
            return JsonConvert.SerializeObject(model, settings);
        }

        public static string AsJson(object model)
        {
            return ModelToJson(model);
        }

        public static string ModelTofastJSON<T>(this T model)
        {
            return ModelToJson(model);
        }

        public static DbObject JsonToDbObject(string json)
        {
            return ToDbObject(Parse(json) as JObject);
        }

        public static DbArray JsonToDbArray(string json)
        {
            var array = new DbArray();
            if (Parse(json) is JArray items)
            {
                foreach (var item in items)
                {
                    array.Add(ToDbObject(item as JObject));
                }
            }
            return array;
        }

        static JToken Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        // A nested object or array stays as its JSON text.
        static DbObject ToDbObject(JObject obj)
        {
            var row = new DbObject();
            if (obj != null)
            {
                foreach (var p in obj.Properties())
                {
                    row.Set(p.Name, p.Value is JValue v ? v.Value : p.Value.ToString(Formatting.None));
                }
            }
            return row;
        }
    }
}
