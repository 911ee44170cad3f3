// Stand-in for the platform: the field lists of the reference screens.
using System.Collections.Generic;
using Cloud.Public.Entity;

namespace Cloud.Public.DataAccess.fields
{
    public class DAFieldsRefbill
    {
        /// <summary>The header fields of the arrival notices a goods receipt is made from.</summary>
        public List<CloudFieldEntity> GetInDepotFromPlan()
        {
            return DAMemTableFields.Fields(("code", "到货通知单号"), ("set_date", "日期"), ("depot_id", "仓库"), ("supplier_id", "供应商"), ("nums", "数量"), ("comment", "备注"));
        }

        /// <summary>The header fields of the production orders an arrival notice is made from.</summary>
        public List<CloudFieldEntity> GetInDepotPlanFromMake()
        {
            return DAMemTableFields.Fields(("code", "生产制造单号"), ("set_date", "日期"), ("get_date", "到货日期"), ("depot_id", "仓库"), ("supplier_id", "供应商"), ("nums", "数量"), ("comment", "备注"));
        }

        /// <summary>The header fields of the product plans a production order is made from.</summary>
        public List<CloudFieldEntity> GetMakeFromPlan()
        {
            return DAMemTableFields.Fields(("code", "商品计划单号"), ("set_date", "日期"), ("get_date", "到货日期"), ("depot_id", "仓库"), ("supplier_id", "供应商"), ("nums", "数量"), ("comment", "备注"));
        }

        /// <summary>The header fields of the production orders a cutting order is made from.</summary>
        public List<CloudFieldEntity> GetPlanSkedFromMake()
        {
            return GetInDepotPlanFromMake();
        }

        /// <summary>The header fields of the return notices a return slip is made from.</summary>
        public List<CloudFieldEntity> GetOutDepotFromPlan()
        {
            return DAMemTableFields.Fields(("code", "退厂通知单号"), ("set_date", "日期"), ("depot_id", "仓库"), ("supplier_id", "供应商"), ("znums", "数量"), ("comment", "备注"));
        }

        /// <summary>The header fields of the production orders a return notice is made from.</summary>
        public List<CloudFieldEntity> GetOutDepotPlanFromMake()
        {
            return GetInDepotPlanFromMake();
        }
    }

    public class DAMemTableFields
    {
        /// <summary>The line fields of the reference screens.</summary>
        public List<CloudFieldEntity> GetRefProductFields()
        {
            return Fields(("styleid", "款式编号"), ("style_name", "款式名称"), ("colorid", "颜色"), ("sizeid", "尺码"), ("nums", "数量"), ("x_price", "现价"), ("s_price", "结算价"));
        }

        internal static List<CloudFieldEntity> Fields(params (string name, string caption)[] fields)
        {
            var list = new List<CloudFieldEntity>();
            foreach (var f in fields)
            {
                list.Add(new CloudFieldEntity { FieldName = f.name, Caption = f.caption, FieldType = "text", Width = 100 });
            }
            return list;
        }
    }
}
