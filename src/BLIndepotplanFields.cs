/*
 * Builds the same kind of two-dimensional detail report as the inbound receipt version, but for an
 * arrival notice. Style, color and price columns form the rows, sizes are the cross columns and
 * quantity is the summed value. Query returns the cross rows for one notice id through
 * DAInDepotPlan. Compared with the receipt report, this one has no position column, no supplier
 * style code and no input-order option, so its later ids are one lower.
 */
using Cloud.Public.BusinessLogic.report;
using Cloud.Public.DataAccess.report;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;
using System.Collections.Generic;
using System.Linq;

namespace BRARINO.Produce.BusinessLogic
{
    [Cloud.Public.ApiAttr("到货通知单二维明细查询")]
    public class BLIndepotplanFields : BaseBusiness
    {
        /// <summary>
        /// 查询二维明细
        /// </summary>
        /// <returns></returns>
        public Cloud.Public.CloudDataEntity Query()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            var id = self.Get("id").Value;
            // The notice id is validated before the connection is opened, and the data layer's
            // result is handed back as Data without a transaction.
            self.CheckStringParams("单据编号", id, true, (int)Cloud.Public.CloudState.InvalidParameter);
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepotPlan();
                ret.Data = da.insertCrossSubdata(db, id);
            }
            return ret;
        }

        /// <summary>
        /// 获得到货通知单的子数据 二维明细
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.produce.sub.indepotplanfields.get", "获取到货通知单二维明细查询")]
        public Cloud.Public.CloudDataEntity GetSubCrossFields()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            var report_register = new DefineReportRegister();
            report_register.bycross = true;//需要交叉明细
            report_register.report_type = EnumDefineReport.Report_Detail;
            var groupFields = new CustomReportFieldsArray();
            // GetCrossItem(1006) and GetSummanyItem(1007) below find their fields by these ids, so
            // the size and quantity entries must keep 1006 and 1007.
            groupFields.AddRange(new CustomReportFields[]{new CustomReportFields(1001, 0, "tb.styleid", "款式编号",100, EnumFieldSummany.Other, "tb.styleid", true, true, false, true, ""),
                                   new CustomReportFields(1002, 0, "tb.style_name", "款式名称",110, EnumFieldSummany.Other, "tb.style_name", true, true, false,"",""),
                                   new CustomReportFields(1003, 0, "tb.style_help", "助记码", 100, EnumFieldSummany.Other, "tb.style_help", true, true, false,"",""),
                                   new CustomReportFields(1004, 0, "tb.colorid", "颜色编号", 80, EnumFieldSummany.Other, "tb.colorid", true, true, false, true,""),
                                   new CustomReportFields(1005, 0, "tb.color_name", "颜色名称", 80, EnumFieldSummany.Other, "tb.color_name", true, true, false,"",""),
                                   new CustomReportFields(1006, 0, "tb.sizeid", "款式尺码",60, EnumFieldSummany.Other, "max(tb.size_order)", true, true, false,"",""),
                                   new CustomReportFields(1007, 0, "tb.nums", "数量",60, EnumFieldSummany.Sum),
                                   new CustomReportFields(1008, 0, "tb.x_price", "现价",60, EnumFieldSummany.Other, "", false, false,true,""),
                                   new CustomReportFields(1009, 0, "tb.s_price", "结算价",60, EnumFieldSummany.Other, "", false, false,true,""),
                                   new CustomReportFields(1010, 0, "tb.discount", "折扣",60, EnumFieldSummany.Other, "", false, false,true,""),
                                   new CustomReportFields(1011, 0, "tb.xpsums", "现价金额",80, EnumFieldSummany.Sum),
                                   new CustomReportFields(1012, 0, "tb.spsums", "结算金额",80, EnumFieldSummany.Sum)


                               });
            //成本价的可见性
            if (this.self.GetMenuPower.byViewcost)
            {
                // The cost pair uses 1013 and 1014 here. In the receipt report those ids belong to
                // other columns, so an id only has meaning within one definition.
                groupFields.Add(new CustomReportFields(1013, 0, "tb.j_cost", "成本价",80, EnumFieldSummany.Other, "", false, false, true));
                groupFields.Add(new CustomReportFields(1014, 0, "tb.jhsums", "成本金额",80, EnumFieldSummany.Sum, "", false, false, true));
            }
            // The bill comment column is 1015 whether or not the cost columns were added.
            groupFields.AddRange(new CustomReportFields[]{new CustomReportFields(1015, 0, "tb.bill_style_comment", "单据款式备注",100, EnumFieldSummany.Other, "tb.bill_style_comment",true,true,false,true), });
         
            if (self.Params.CheckParameter("filter_styleattr_visible"))
            {
                BLReportBaseFieldsAttr blfa = new BLReportBaseFieldsAttr();
                // Style attribute columns are appended only when the request carries
                // filter_styleattr_visible.
                groupFields.AddRange(blfa.GetStyleFields("tb", true));
            }
            report_register.AddGroupFields(groupFields);
            report_register.AddCrossFields(new CustomReportFields[] { groupFields.GetCrossItem(1006) });
            report_register.AddSummanyFields(new CustomReportFields[] { groupFields.GetSummanyItem(1007) });
            // Query is named here as the data method, matching this class's Query method.
            report_register.report_query = "Query";
            ret.Data = Cloud.Public.JsonHelper.ModelToJson(report_register);
            return ret;
        }
    }
}
