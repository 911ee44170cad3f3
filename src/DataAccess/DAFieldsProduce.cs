/*
 * Builds the filter field lists for the production module's query screens. Each list starts from a
 * new copy of the seven bill filters that DABill.query reads: code, date range, depot, supplier,
 * and the review and posting flags. Only the receipt list can add two amount fields, and only when
 * a price-view permission is given. The other six getters return the base list unchanged.
 */
using System.Collections.Generic;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 生产模块查询界面的字段
    /// </summary>
    public class DAFieldsProduce
    {
        /// <summary>The filters that DABill.query reads.</summary>
        static List<CloudFieldEntity> BillQueryFields()
        {
            // A new list is built on each call, so a caller may add to it without changing what
            // other screens get.
            return new List<CloudFieldEntity>
            {
                new CloudFieldEntity { FieldName = "code", Caption = "单据编号", FieldType = "text", Width = 120 },
                new CloudFieldEntity { FieldName = "begdate", Caption = "开始日期", FieldType = "date", Width = 100 },
                new CloudFieldEntity { FieldName = "enddate", Caption = "结束日期", FieldType = "date", Width = 100 },
                new CloudFieldEntity { FieldName = "depot_id", Caption = "仓库", FieldType = "select", Width = 120 },
                new CloudFieldEntity { FieldName = "supplier_id", Caption = "供应商", FieldType = "select", Width = 120 },
                new CloudFieldEntity { FieldName = "chk_sure", Caption = "审核", FieldType = "select", Width = 80 },
                new CloudFieldEntity { FieldName = "sure", Caption = "登账", FieldType = "select", Width = 80 }
            };
        }

        /// <summary>The receipt's query fields; the price fields only when the user may view prices.</summary>
        public List<CloudFieldEntity> GetQueryPowerIndepotFields(bool byViewpirce)
        {
            var fields = BillQueryFields();
            // When byViewpirce is false, the list holds only the seven shared filters. When it is
            // true, xpsums and spsums are appended after them.
            if (byViewpirce)
            {
                fields.Add(new CloudFieldEntity { FieldName = "xpsums", Caption = "现价金额", FieldType = "number", Width = 100 });
                fields.Add(new CloudFieldEntity { FieldName = "spsums", Caption = "结算金额", FieldType = "number", Width = 100 });
            }
            return fields;
        }

        /// <summary>
        /// This getter and the ones below it add no fields beyond the shared filters.
        /// </summary>
        public List<CloudFieldEntity> GetQueryIndepotPlanFields()
        {
            return BillQueryFields();
        }

        public List<CloudFieldEntity> GetQueryMakeFields()
        {
            return BillQueryFields();
        }

        public List<CloudFieldEntity> GetQueryPlanFields()
        {
            return BillQueryFields();
        }

        public List<CloudFieldEntity> GetQueryPlanskedFields()
        {
            return BillQueryFields();
        }

        public List<CloudFieldEntity> GetQueryOutdepotPlanFields()
        {
            return BillQueryFields();
        }

        public List<CloudFieldEntity> GetQueryOutdepotFields()
        {
            return BillQueryFields();
        }
    }
}
