/*
 * Defines the cross-tab (二维) report of a plan bill's detail. GetSubCrossFields builds a
 * DefineReportRegister listing its columns, makes size (field 1006) the cross axis and quantity
 * (field 1007) the summed value, and sets report_query to "Query", the name of this class's data
 * method. Query checks the bill id and returns the cross detail data that
 * DAPlan.insertCrossSubdata produces for that bill.
 */
using System.Collections.Generic;
using System.Linq;
using Cloud.Public.BusinessLogic.report;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 商品计划单字段解析查询
    /// </summary>
    public class BLPlanFields : BaseBusiness
    {
        /// <summary>
        /// 商品计划明细二维查询
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity Query()
        {
            // Unlike the methods of BLPlan, this one checks the bill id before it opens a
            // connection. The DAPlan result becomes Data as it is, with no JSON conversion here.
            var result = new CloudDataEntity();
            var id = self.Get("id").Value;
            self.CheckStringParams("单据编号", id, true, (int)CloudState.InvalidParameter);
            using (var dbbase = self.GetDbBase())
            {
                var dal = new DAPlan();
                result.Data = dal.insertCrossSubdata(dbbase, id);
            }
            return result;
        }

        [ApiAttr("business.produce.sub.planfields.get", "获取商品计划单二维明细查询")]
        public CloudDataEntity GetSubCrossFields()
        {
            var result = new CloudDataEntity();
            var registerObj = new DefineReportRegister();
            registerObj.bycross = true;
            registerObj.report_type = EnumDefineReport.Plan;
            // Field ids 1001 to 1015 are unique, so GetCrossItem(1006) and GetSummanyItem(1007)
            // below each find exactly one field. The size column sorts by max(tb.size_order)
            // instead of the size id. Amount columns are summed, while the price and discount
            // columns are grouped.
            var fieldarray = new CustomReportFieldsArray()
            {
                new CustomReportFields(1001, 0, "tb.styleid", "款式编号", 100, EnumFieldSummany.GroupBy, "tb.styleid",
                    true, true, false, true),
                new CustomReportFields(1002, 0, "tb.style_name", "款式名称", 110, EnumFieldSummany.GroupBy,
                    "tb.style_name", true, true, false),
                new CustomReportFields(1003, 0, "tb.style_help", "助记码", 100, EnumFieldSummany.GroupBy,
                    "tb.style_help", true, true, false),
                new CustomReportFields(1004, 0, "tb.colorid", "颜色编号", 80, EnumFieldSummany.GroupBy, "tb.colorid",
                    true, true, false, true),
                new CustomReportFields(1005, 0, "tb.color_name", "颜色名称", 80, EnumFieldSummany.GroupBy,
                    "tb.color_name", true, true, false),
                new CustomReportFields(1006, 0, "tb.sizeid", "款式尺码", 60, EnumFieldSummany.GroupBy,
                    "max(tb.size_order)", true,
                    true, false),
                new CustomReportFields(1007, 0, "tb.nums", "数量", 60, EnumFieldSummany.Sum, "", false, false, true),
                new CustomReportFields(1008, 0, "tb.x_price", "现价", 60, EnumFieldSummany.GroupBy, "", false, false,
                    true),
                   new CustomReportFields(1009, 0, "tb.s_price", "结算价", 60, EnumFieldSummany.GroupBy, "", false,
                    false,
                    true),
                new CustomReportFields(1010, 0, "tb.discount", "折扣", 60, EnumFieldSummany.GroupBy, "", false,
                    false,
                    true),
                new CustomReportFields(1011, 0, "tb.xpsums", "现价金额", 80, EnumFieldSummany.Sum, "", false, false, true),
                 new CustomReportFields(1012, 0, "tb.spsums", "结算金额", 80, EnumFieldSummany.Sum, "", false, false, true)
            };

            // Cost price and cost amount (1013, 1014) appear only for users whose menu power
            // allows viewing cost. Without it the report has no cost columns, and nothing else
            // here refers to those ids.
            if (self.GetMenuPower.byViewcost)
            {
                //可见成本价和成本金额
                fieldarray.Add(new CustomReportFields(1013, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.GroupBy, "",
                        false, false, true));
                fieldarray.Add(new CustomReportFields(1014, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.Sum, "", false, false, true));
            }

            fieldarray.AddRange(new CustomReportFields[]{   
                new CustomReportFields(1015,0, "tb.bill_style_comment", "单据款式备注", 100,EnumFieldSummany.GroupBy, "tb.bill_style_comment",true,true,false,true)
            }
            );
            // Style attribute columns are added only when the filter_styleattr_visible parameter
            // is present. They are built against the same "tb" alias as the fields above.
            if (self.Params.CheckParameter("filter_styleattr_visible"))
            {
                var stylefields = new BLReportBaseFieldsAttr();
                fieldarray.AddRange(stylefields.GetStyleFields("tb", true));
            }

            // The full list is registered as group fields, including 1006 and 1007. The next two
            // calls then mark size as the cross axis and quantity as the summed value.
            registerObj.AddGroupFields(fieldarray);
            registerObj.AddCrossFields(new CustomReportFields[] { fieldarray.GetCrossItem(1006) });
            registerObj.AddSummanyFields(new CustomReportFields[] { fieldarray.GetSummanyItem(1007) });
            registerObj.report_query = "Query";
            result.Data = JsonHelper.ModelToJson(registerObj);
            return result;
        }


    }
}
