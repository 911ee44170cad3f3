/*
 * Describes and fills the size cross table for a return notice's items, in the same way as the
 * return bill version. GetSubCrossFields returns a cross report definition: style and color group
 * columns, size as the cross header and quantity as the summed cell. Cost columns are added only
 * with cost-view permission, and style attributes only when requested. Query loads the cross data
 * for one notice id.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 退场通知单二维明细查询
    /// </summary>
    [ApiAttr("退场通知单二维明细查询")]
    public class BLOutdepotplanFields : BaseBusiness
    {
        /// <summary>
        /// 查询退场通知单的信息
        /// </summary>
        /// <returns></returns>
        public CloudDataEntity Query()
        {
            CloudDataEntity _result = new CloudDataEntity();

            //获取参数集合
            string _id = this.self.Get("id").Value;
            // The id is checked first, so a request without an id ends before a connection is
            // opened.
            this.self.CheckStringParams("单据编号", _id, true, (int)CloudState.InvalidParameter);

            using (var _db = self.GetDbBase())
            {
                BRARINO.Produce.DataAccess.DAOutDepotPlan _dataoperate = new DataAccess.DAOutDepotPlan();

                // The DAOutDepotPlan result goes straight into Data.
                _result.Data = _dataoperate.insertCrossSubdata(_db, _id);
            }
            return _result;
        }


        /// <summary>
        /// 获取退场通知单明细交叉表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.sub.outdepotplanfields.get", "获取退场通知单二维明细查询")]
        public Cloud.Public.CloudDataEntity GetSubCrossFields()
        {
            var _result = new CloudDataEntity();
            var _defineregist = new DefineReportRegister();
            // bycross and CrossReport make the client lay this definition out as a cross table.
            _defineregist.bycross = true;
            _defineregist.report_type = Cloud.Public.Entity.EnumDefineReport.CrossReport;

            var _groupfields = new CustomReportFieldsArray();

            // Field ids 1001 to 1012 must stay unique, since the cross and summary columns are
            // fetched by id further down. Size 1006 carries max(tb.size_order) where the other
            // group fields repeat their own column.
            _groupfields.AddRange(new CustomReportFields[]{
                new CustomReportFields(1001,0,"tb.styleid","款式编号",100,EnumFieldSummany.Group,"tb.styleid",true,true,false,true),
                new CustomReportFields(1002,0,"tb.style_name","款式名称",110,EnumFieldSummany.Group,"tb.style_name",true,true,false),
                new CustomReportFields(1003,0,"tb.style_help","助记码",100,EnumFieldSummany.Group,"tb.style_help",true,true,false),
                new CustomReportFields(1004,0,"tb.colorid","颜色编号",80,EnumFieldSummany.Group,"tb.colorid",true,true,false,true),
                new CustomReportFields(1005,0,"tb.color_name","颜色名称",80,EnumFieldSummany.Group,"tb.color_name",true,true,false),
                new CustomReportFields(1006,0,"tb.sizeid","款式尺码",60,EnumFieldSummany.Group,"max(tb.size_order)",true,true,false)//交叉表表头
                ,new CustomReportFields(1007,0,"tb.nums","数量",60,EnumFieldSummany.Summany,"",false,false,true)//交叉表表内容
                ,new CustomReportFields(1008,0,"tb.x_price","现价",60,EnumFieldSummany.Group,"",false,false,true)
                ,new CustomReportFields(1009,0,"tb.s_price","结算价",60,EnumFieldSummany.Group,"",false,false,true)
                ,new CustomReportFields(1010,0,"tb.discount","折扣",60,EnumFieldSummany.Group,"",false,false,true)
                ,new CustomReportFields(1011,0,"tb.xpsums","现价金额",80,EnumFieldSummany.Summany,"",false,false,true)
                ,new CustomReportFields(1012,0,"tb.spsums","结算金额",80,EnumFieldSummany.Summany,"",false,false,true)
            });
            //如果有成本查看的权限
            if (this.self.GetMenuPower.byViewcost)
            {
                // Cost price and cost amount are appended only for users whose menu power has
                // byViewcost set.
                _groupfields.Add(new CustomReportFields(1013, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.Group, "", false, false, true));
                _groupfields.Add(new CustomReportFields(1014, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.Summany, "", false, false, true));
            }

            // The style comment field 1015 follows the optional cost fields, so it is always part
            // of the definition.
            _groupfields.AddRange(new CustomReportFields[]{
                new CustomReportFields(1015,0,"tb.bill_style_comment","单据款式备注",100,EnumFieldSummany.Group,"tb.bill_style_comment",true,true,false,true)
            });
            //展开款式详细属性
            if (this.self.Params.CheckParameter("filter_styleattr_visible"))
            {
                // Style attribute fields for alias tb are added only when the request sets
                // filter_styleattr_visible. Unlike the return bill version, no supplier style code
                // field follows.
                Cloud.Public.BusinessLogic.report.BLReportBaseFieldsAttr _attrobj = new Cloud.Public.BusinessLogic.report.BLReportBaseFieldsAttr();
                _groupfields.AddRange(_attrobj.GetStyleFields("tb", true));
            }

            _defineregist.AddGroupFields(_groupfields);
            // Size (1006) becomes the cross header and quantity (1007) the summed cell. Both are
            // looked up by the ids used in the list above.
            _defineregist.AddCrossFields(new CustomReportFields[] { _groupfields.GetCrossItem(1006) });//按尺码进行交叉
            _defineregist.AddSummanyFields(new CustomReportFields[] { _groupfields.GetSummanyItem(1007) });//汇总列为数量

            // "Query" names this class's data method, which returns the cross data for the
            // definition.
            _defineregist.report_query = "Query";
            _result.Data = Cloud.Public.JsonHelper.ModelToJson(_defineregist);
            return _result;
        }
    }
}
