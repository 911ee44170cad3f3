// Stand-in for the platform: finds an API by its name and calls it (the host and PostHelper); the purchase system's sync APIs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    /// <summary>The APIs of the business assemblies that the host registers, and of this one.</summary>
    public static class ApiRegistry
    {
        public static readonly HashSet<Assembly> Assemblies = new HashSet<Assembly> { typeof(ApiRegistry).Assembly };

        /// <summary>The method named api by its [ApiAttr], or as ClassName.Method; null when there is none.</summary>
        public static MethodInfo Find(string api)
        {
            var types = Assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseBusiness).IsAssignableFrom(t) && !t.IsAbstract);
            var methods = types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)).ToList();
            return methods.FirstOrDefault(m => m.GetCustomAttribute<ApiAttr>()?.Name == api)
                ?? methods.FirstOrDefault(m => m.DeclaringType.Name + "." + m.Name == api);
        }

        /// <summary>Calls the API in the context; its exception comes out as it was thrown.</summary>
        public static CloudDataEntity Invoke(string api, CloudContext context)
        {
            var method = Find(api) ?? throw new ResultException("API不存在: " + api);
            var business = (BaseBusiness)Activator.CreateInstance(method.DeclaringType);
            business.self = context;
            try
            {
                return method.Invoke(business, null) as CloudDataEntity;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}

namespace Cloud.Public.BusinessLogic.tools
{
    /// <summary>Calls another API by its name with the items as its parameters, in the caller's session.</summary>
    public class PostHelper
    {
        readonly DbObject items = new DbObject();

        public void AddItem(string key, string value)
        {
            items.Set(key, value);
        }

        public CloudDataEntity Invoke(CloudContext self, string api)
        {
            var context = new CloudContext { ConnectionString = self.ConnectionString, Session = self.Session };
            foreach (var item in items)
            {
                context.Params.Set(item.Key, item.Value);
            }
            context.Params.MenuId = self.MenuId;
            return ApiRegistry.Invoke(api, context);
        }
    }

    /// <summary>The purchase system's side of the order and return-notice sync: it records each call (s_datasync).</summary>
    public class BLPurchaseSync : BaseBusiness
    {
        [ApiAttr("business.make.datasync.purchase", "同步采购单")]
        public void Purchase()
        {
            Record("business.make.datasync.purchase");
        }

        [ApiAttr("business.make.datasync.purchase.cancel", "取消同步采购单")]
        public void PurchaseCancel()
        {
            Record("business.make.datasync.purchase.cancel");
        }

        [ApiAttr("business.outdepotplan.datasync.purchaseout", "同步采购退货单")]
        public void PurchaseOut()
        {
            Record("business.outdepotplan.datasync.purchaseout");
        }

        void Record(string api)
        {
            using (var db = self.GetDbBase())
            {
                db.Execute("INSERT INTO s_datasync(api, bill_id, sync_date) VALUES (@api, @bill_id, @sync_date)", new { api, bill_id = self.Get("id").Value, sync_date = self.GetDate });
            }
        }
    }
}
