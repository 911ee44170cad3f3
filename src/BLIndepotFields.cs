/*
 * Describes and supplies a two-dimensional detail report for a goods inbound receipt.
 * GetSubCrossFields builds a report definition in which style, color, price and position columns
 * form the rows. The size field becomes the cross column and quantity is the summed value. Cost
 * columns appear only for users with the cost-viewing power, and style attribute columns only when
 * the request asks for them. The definition names Query as its data method, and Query returns the
 * cross rows for one receipt id.
 */
using Cloud.Public.BusinessLogic.report;
using Cloud.Public.DataAccess.report;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;
using System.Collections.Generic;
using System.Linq;

namespace BRARINO.Produce.BusinessLogic
{
    [Cloud.Public.ApiAttr("商品入库单二维明细查询")]
    public class BLIndepotFields : BaseBusiness
    {
        /// <summary>
        /// 查询二维明细
        /// </summary>
        /// <returns></returns>
        public Cloud.Public.CloudDataEntity Query()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            var id = self.Get("id").Value;
            // The receipt id is checked before any connection is opened. No transaction is
            // started, and the data layer's result becomes Data directly.
            self.CheckStringParams("单据编号", id, true, (int)Cloud.Public.CloudState.InvalidParameter);
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                ret.Data = da.insertCrossSubdata(db, id);
            }
            return ret;
        }

        /// <summary>
        /// 获得商品入库单的子数据 二维明细
        /// </summary>
        /// <returns></returns>
        [Cloud.Public.ApiAttr("business.produce.sub.indepotfields.get", "获取商品入库单二维明细查询")]
        public Cloud.Public.CloudDataEntity GetSubCrossFields()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            var report_register = new DefineReportRegister();
            report_register.bycross = true;//需要交叉明细
            report_register.report_type = EnumDefineReport.Report_Detail;
            var groupFields = new CustomReportFieldsArray();
            // Field ids are what later lookups use: 1006 (size) is pulled out as the cross field
            // and 1007 (quantity) as the summary field. These two ids must keep pointing at those
            // columns when fields are added or renumbered.
            groupFields.AddRange(new CustomReportFields[]{new CustomReportFields(1001, 0, "tb.styleid", "款式编号",100, EnumFieldSummany.Other, "tb.styleid", true, true, false, true, ""),
                                   new CustomReportFields(1002, 0, "tb.style_name", "款式名称",110, EnumFieldSummany.Other, "tb.style_name", true, true, false),
                                   new CustomReportFields(1003, 0, "tb.style_help", "助记码", 100, EnumFieldSummany.Other, "tb.style_help", true, true, false),
                                   new CustomReportFields(1004, 0, "tb.colorid", "颜色编号", 80, EnumFieldSummany.Other, "tb.colorid", true, true, false, true),
                                   new CustomReportFields(1005, 0, "tb.color_name", "颜色名称", 80, EnumFieldSummany.Other, "tb.color_name", true, true, false),
                                   new CustomReportFields(1006, 0, "tb.sizeid", "款式尺码",60, EnumFieldSummany.Other, "max(tb.size_order)", true, true, false),
                                   new CustomReportFields(1007, 0, "tb.nums", "数量",60, EnumFieldSummany.Sum),
                                   new CustomReportFields(1008, 0, "tb.x_price", "现价",60, EnumFieldSummany.Other, "", false, false,true,""),
                                   new CustomReportFields(1009, 0, "tb.s_price", "结算价",60, EnumFieldSummany.Other, "", false, false,true,""),
                                   new CustomReportFields(1010, 0, "tb.discount", "折扣",60, EnumFieldSummany.Other, "", false, false,true,""),
                                   new CustomReportFields(1011, 0, "tb.xpsums", "现价金额",80, EnumFieldSummany.Sum),
                                   new CustomReportFields(1012, 0, "tb.spsums", "结算金额",80, EnumFieldSummany.Sum),
                                   new CustomReportFields(1013, 0, "tb.seatid", "仓位",80, EnumFieldSummany.Other, "", true, true, false, "", "")

                               });
            //成本价的可见性
            if (this.self.GetMenuPower.byViewcost)
            {
                // Cost price and cost amount take ids 1014 and 1015 only in this branch. The
                // comment field after them is 1016 either way, so the other ids do not shift with
                // the user's power.
                groupFields.Add(new CustomReportFields(1014, 0, "tb.j_cost", "成本价",80, EnumFieldSummany.Other, "", false, false, true));
                groupFields.Add(new CustomReportFields(1015, 0, "tb.jhsums", "成本金额",80, EnumFieldSummany.Sum, "", false, false, true));
            }
            groupFields.AddRange(new CustomReportFields[]{new CustomReportFields(1016, 0, "tb.bill_style_comment", "单据款式备注",100, EnumFieldSummany.Other, "tb.bill_style_comment",true,true,false,true), });

            // Style attribute columns come from the shared report helper with the tb prefix. They
            // are followed by the supplier style code column with its own id 2120, outside the
            // 1001 to 1016 range.
            if (self.Params.CheckParameter("filter_styleattr_visible"))
            {
                BLReportBaseFieldsAttr blfa = new BLReportBaseFieldsAttr();
                groupFields.AddRange(blfa.GetStyleFields("tb", true));
                //供应商款号字段
                groupFields.AddRange(new CustomReportFields[] { 
                          new CustomReportFields(2120, 0, "tb.st_sup_stycode", "供应商款式编号",100, EnumFieldSummany.Other,"tb.st_sup_stycode", true,true,false,true)});
            }
            report_register.AddGroupFields(groupFields);

            if (self.Params.CheckParameter("filter_input_order"))
            {
                // An explicit ordering, by MAX(show_boxid), is set only when the request carries
                // filter_input_order.
                report_register.CustomOrderFields = "MAX(show_boxid)";
            }


            report_register.AddCrossFields(new CustomReportFields[] { groupFields.GetCrossItem(1006) });
            report_register.AddSummanyFields(new CustomReportFields[] { groupFields.GetSummanyItem(1007) });
            // This string matches the name of this class's Query method, which supplies the rows
            // for this definition.
            report_register.report_query = "Query";
            ret.Data = Cloud.Public.JsonHelper.ModelToJson(report_register);
            return ret;
        }
    }
}
