/*
 * Supplies the two-dimensional (cross) detail view of a cutting order. GetSubCrossFields builds a
 * report definition: style, color and size columns for grouping, size as the cross column and
 * quantity as the summed cell. Cost columns are added only when the caller's menu power allows.
 * Query returns the detail data of one bill through DAPlanSked.insertCrossSubdata. The definition
 * names Query as the method that fetches its data.
 */
using System.Collections.Generic;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.report;
using Cloud.Public.DataAccess;

using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    [ApiAttr("生产裁床单二维明细查询")]
    public class BLPlanSkedFieleds : BaseBusiness
    {
        /// <summary>
        /// 查询裁床单二维明细数据
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity Query()
        {
            // Returns the cross detail data of one bill. The result of insertCrossSubdata is
            // placed in Data as it is, without the JSON conversion the other endpoints use.
            CloudDataEntity obj = new CloudDataEntity();

            string id = self.Get("id").Value;
            // The bill number (单据编号) is checked before the using block, so an empty value never
            // opens a connection.
            self.CheckStringParams("单据编号", id, true, (int)CloudState.InvalidParameter);

            using (DbBase db = self.GetDbBase())
            {
                DAPlanSked dal = new DAPlanSked();
                obj.Data = dal.insertCrossSubdata(db, id);
            }

            return obj;
        }

        #region 二位明细查询
        /// <summary>
        /// 生产裁床单二维明细查询字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.sub.planskedfields.get", "获取生产裁床单二维明细查询")]
        public CloudDataEntity GetSubCrossFields()
        {
            CloudDataEntity obj = new CloudDataEntity();

            DefineReportRegister register = new DefineReportRegister();
            // bycross together with the CROSS report type marks this definition as a cross report.
            register.bycross = true;
            register.report_type = EnumDefineReport.CROSS;

            CustomReportFieldsArray fieldsCommon = new CustomReportFieldsArray();
            // Each field gets a numeric key (1001 onward), a column expression on alias tb, a
            // caption, a width and a summary kind. The keys are what GetCrossItem and
            // GetSummanyItem look up below. Size (1006) uses max(tb.size_order) as its expression
            // rather than the size id.
            fieldsCommon.AddRange(new CustomReportFields[] {
                new CustomReportFields(
                    1001, 0, "tb.styleid", "款式编号", 100,
                    EnumFieldSummany.COUNT, "tb.styleid",true, true, false,  true,"",""
                ),
                new CustomReportFields(
                    1002, 0, "tb.style_name", "款式名称", 110,
                    EnumFieldSummany.COUNT, "tb.style_name", true, true, false,"",""
                ),
                new CustomReportFields(
                    1003, 0, "tb.style_help", "助记码", 100,
                    EnumFieldSummany.COUNT, "tb.style_help",true, true,  false,"",""
                ),
                new CustomReportFields(
                    1004, 0, "tb.colorid", "颜色编号", 80,
                    EnumFieldSummany.COUNT, "tb.colorid", true, true, false, true,"",""
                ),
                new CustomReportFields(
                    1005, 0, "tb.color_name", "颜色名称", 80,
                    EnumFieldSummany.COUNT, "tb.color_name", true, true, false,"",""
                ),
                new CustomReportFields(
                    1006, 0, "tb.sizeid", "款式尺码", 60,
                    EnumFieldSummany.COUNT, "max(tb.size_order)", true, true, false,"",""
              ),
              new CustomReportFields(
                    1007, 0, "tb.nums", "数量", 60,
                    EnumFieldSummany.SUM, "", false, false, true,  "",""
              ),
              new CustomReportFields(
                    1008, 0, "tb.x_price", "现价", 60,
                    EnumFieldSummany.COUNT, "", false, false, true,  "",""
                ),
              new CustomReportFields(
                    1009, 0, "tb.s_price", "结算价", 60,
                    EnumFieldSummany.COUNT, "", false, false, true,  "",""
                ),
              new CustomReportFields(
                    1010, 0, "tb.discount", "折扣", 60,
                    EnumFieldSummany.COUNT, "", false, false, true,  "",""
              ),
              new CustomReportFields(
                    1011, 0, "tb.xpsums", "现价金额", 80,
                    EnumFieldSummany.SUM, "", false, false, true,  "",""
              ),
              new CustomReportFields(
                    1012, 0, "tb.spsums", "结算金额", 80,
                    EnumFieldSummany.SUM, "", false, false, true,  "",""
              )});
            // Cost price (1013) and cost amount (1014) appear only when the menu power allows
            // viewing cost; otherwise they are absent from the definition.
            if (self.GetMenuPower.byViewcost)
            {
                fieldsCommon.Add(new CustomReportFields(
                    1013, 0, "tb.j_cost", "成本价", 80,
                    EnumFieldSummany.COUNT, "", false, false, true,  "",""
              ));
                fieldsCommon.Add(new CustomReportFields(
                    1014, 0, "tb.jhsums", "成本金额", 80,
                    EnumFieldSummany.SUM, "", false,false,  true, "",""
              ));
            }

            // The bill style comment (1015) is added after the optional cost fields, so it is
            // always present whichever branch ran.
            fieldsCommon.AddRange(new CustomReportFields[] {

              new CustomReportFields(
                    1015, 0, "tb.bill_style_comment", "单据款式备注", 100,
                    EnumFieldSummany.COUNT, "tb.bill_style_comment", true, true, false, true,"",""
              ),
            });

            //款式属性
            if (self.Params.CheckParameter("filter_styleattr_visible"))
            {
                // Style attribute columns on alias tb are appended only when the
                // filter_styleattr_visible parameter is set.
                BLReportBaseFieldsAttr BLattr = new BLReportBaseFieldsAttr();
                fieldsCommon.AddRange(BLattr.GetStyleFields("tb", true));
            }

            // All fields are registered as group fields. Size 1006 is then taken as the cross
            // column and quantity 1007 as the summed value. For example, style A in red with S:3
            // and M:5 gives one row with an S column of 3 and an M column of 5.
            register.AddGroupFields(fieldsCommon);

            register.AddCrossFields(new CustomReportFields[] { fieldsCommon.GetCrossItem(1006) });
            register.AddSummanyFields(new CustomReportFields[] { fieldsCommon.GetSummanyItem(1007) });
            // This string names the method on this class that serves the report data.
            register.report_query = "Query";

            obj.Data = JsonHelper.ModelToJson<DefineReportRegister>(register);

            return obj;
        }

        #endregion

    }
}
