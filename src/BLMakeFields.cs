/*
 * Supplies cross-tab detail data for make orders and the report layout that displays it. Query
 * returns DAMake.insertCrossSubdata for an order id. GetSubCrossFields builds a
 * DefineReportRegister whose group, cross and summary fields come from one field list. It names
 * "Query" as the method that serves the report's data.
 */
using System.Collections.Generic;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.report;
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    public class BLMakeFields : BaseBusiness
    {
        public CloudDataEntity Query() //生产制造单查询款式表头
        {

            CloudDataEntity dataReturn = new CloudDataEntity();


            string id = this.self.Get("id").Value;
            // The order id is validated before a connection is opened, so a failed check opens
            // none.
            this.self.CheckStringParams("单据编号", id, true, ExceptionLevel.Throw);


            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dbMake = new DAMake();
                dataReturn.Data = dbMake.insertCrossSubdata(dbBase, id);
            }

            return dataReturn;
        }


        //编辑生产制造单二维明细查询
        [ApiAttr("business.produce.sub.makefields.get", "获取生产制造单二维明细查询")]
        public CloudDataEntity GetSubCrossFields()
        {
            CloudDataEntity dataReturn = new CloudDataEntity();

            // The layout is flagged both by bycross and by the Cross report type.
            DefineReportRegister model = new DefineReportRegister();
            model.bycross = true;
            model.report_type = EnumDefineReport.Cross;

            CustomReportFieldsArray fields = new CustomReportFieldsArray();
            fields.AddRange(new CustomReportFields[]{
                new CustomReportFields(1001,0,"tb.styleid","款式编号",100,EnumFieldSummany.Other,"tb.styleid",true,true,false,true,"",""),
                new CustomReportFields(1002,0,"tb.style_name","款式名称",110,EnumFieldSummany.Other,"tb.style_name",true,true,false,"",""),
                new CustomReportFields(1003,0,"tb.style_help","助记码",100,EnumFieldSummany.Other,"tb.style_help",true,true,false,"",""),
                new CustomReportFields(1004,0,"tb.colorid","颜色编号",80,EnumFieldSummany.Other,"tb.colorid",true,true,false,true,"",""),
                new CustomReportFields(1005,0,"tb.color_name","颜色名称",80,EnumFieldSummany.Other,"tb.color_name",true,true,false,"",""),
                new CustomReportFields(1006,0,"tb.sizeid","款式尺码",60,EnumFieldSummany.Other,"max(tb.size_order)",true,true,false,"",""),
                new CustomReportFields(1007,0,"tb.nums","数量",60,EnumFieldSummany.Sum,"",false,false,true,"",""),
                new CustomReportFields(1008,0,"tb.x_price","现价",60,EnumFieldSummany.Other,"",false,false,true,"",""),
                new CustomReportFields(1009,0,"tb.s_price","结算价",60,EnumFieldSummany.Other,"",false,false,true,"",""),
                new CustomReportFields(1010,0,"tb.discount","折扣",60,EnumFieldSummany.Other,"",false,false,true,"",""),
                new CustomReportFields(1011,0,"tb.xpsums","现价金额",80,EnumFieldSummany.Sum,"",false,false,true,"",""),
                new CustomReportFields(1012,0,"tb.spsums","结算金额",80,EnumFieldSummany.Sum,"",false,false,true,"","")
             });

            // Cost price and cost amount are added only when the menu permission byViewcost is
            // set.
            if (this.self.GetMenuPower.byViewcost)
            {
                fields.Add(new CustomReportFields(1013, 0, "tb.j_cost", "成本价", 80, EnumFieldSummany.Other, "", false, false, true, "", ""));
                fields.Add(new CustomReportFields(1014, 0, "tb.jhsums", "成本金额", 80, EnumFieldSummany.Sum, "", false, false, true, "", ""));
            }

            fields.AddRange(new CustomReportFields[]{
                new CustomReportFields(1015,0,"tb.bill_style_comment","单据款式备注",100,EnumFieldSummany.Other,"tb.bill_style_comment",true,true,false,true,"",""),
                new CustomReportFields(1016,0,"tb.st_sup_stycode","供应商款式编号",100,EnumFieldSummany.Other,"tb.st_sup_stycode",true,true,false,true,"",""),
                new CustomReportFields(1017,0,"tb.st_sup_stycard","款式包装卡片",100,EnumFieldSummany.Other,"tb.st_sup_stycard",true,true,false,true,"",""),
                new CustomReportFields(1018,0,"tb.st_diamond","水钻",100,EnumFieldSummany.Other,"tb.st_diamond",true,true,false,true,"",""),
                new CustomReportFields(1019,0,"tb.st_plating","电镀色",100,EnumFieldSummany.Other,"tb.st_plating",true,true,false,true,"","")
            });


            // Style attribute columns with prefix tb are appended only when
            // filter_styleattr_visible is present in Params.
            if (this.self.Params.CheckParameter("filter_styleattr_visible"))
            {
                BLReportBaseFieldsAttr blReportAttr = new BLReportBaseFieldsAttr();
                fields.AddRange(blReportAttr.GetStyleFields("tb", true));
            }

            // Every field becomes a group field first. Size 1006 is then taken as the cross
            // dimension and quantity 1007 as the summed value, so each size turns into a column
            // holding summed quantities.
            model.AddGroupFields(fields);

            model.AddCrossFields(new CustomReportFields[]{
                fields.GetCrossItem(1006)
            });
            model.AddSummanyFields(new CustomReportFields[]{
                fields.GetSummanyItem(1007)
            });


            // "Query" matches this class's Query method, which returns the rows for this layout.
            model.report_query = "Query";
            dataReturn.Data = model.ModelToJson();

            return dataReturn;
        }



    }
}
