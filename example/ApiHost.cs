using System;
using BRARINO.Produce.BusinessLogic;
using Cloud.Public;
using Cloud.Public.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRARINO.Produce.Example
{
    /// <summary>The host's part: finds the API by its name, calls it for one request and writes the result as JSON.</summary>
    public static class ApiHost
    {
        static ApiHost()
        {
            ApiRegistry.Assemblies.Add(typeof(BLRecheckedDeliver).Assembly);
        }

        public static string ConnectionString =
            Environment.GetEnvironmentVariable("PRODUCE_DB")
            ?? $"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("PRODUCE_DB_PORT") ?? "55432"};Username=postgres;Database={Environment.GetEnvironmentVariable("PRODUCE_DB_NAME") ?? "produce"};Search Path=dbo";

        /// <summary>
        /// Calls the API named <paramref name="api"/> (or ClassName.Method) with the request parameters, the body
        /// and the session; returns false with {"Success":false,"Code","MessageInfo"} when the request fails.
        /// </summary>
        public static bool Call(string api, string paramsJson, string bodyJson, DbObject session, out string output)
        {
            try
            {
                LogHelper2.ConnectionString = ConnectionString;
                var context = new CloudContext { ConnectionString = ConnectionString, Session = session, Body = bodyJson };
                foreach (var item in JsonHelper.JsonToDbObject(paramsJson))
                {
                    context.Params.Set(item.Key, item.Value);
                }
                context.Params.MenuId = session.GetInt32("menu_id");
                var result = ApiRegistry.Invoke(api, context);
                output = result == null ? "{\"Success\":true}" : ToJson(result);
                return true;
            }
            catch (Exception error)
            {
                var code = error is ResultException re ? re.Code : (int)CloudState.Error;
                output = JsonConvert.SerializeObject(new { Success = false, Code = code, MessageInfo = error.Message });
                return false;
            }
        }

        /// <summary>Data that is a JSON object or array goes into the output as JSON.</summary>
        static string ToJson(CloudDataEntity result)
        {
            JToken data = result.Data;
            var text = result.Data?.TrimStart() ?? "";
            if (text.StartsWith("{") || text.StartsWith("["))
            {
                data = JToken.Parse(result.Data);
            }
            return JsonConvert.SerializeObject(new { result.Success, Data = data, result.RecordCount, result.Fields, result.MessageInfo, result.Tag });
        }
    }
}
