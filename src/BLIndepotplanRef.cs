/*
 * Serves the reference screen for building an arrival notice from a production order. It provides
 * the column layout and a paged search of production orders. It also copies one order into a new
 * notice inside a transaction and returns that notice's detail lines.
 */
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 到货通知单的参照业务处理
    /// </summary>
    [Cloud.Public.ApiAttr("到货通知单参照业务处理")]
    public class BLInDepotPlanRef : Cloud.Public.Entity.BaseBusiness
    {



        /// <summary>
        /// 参照界面 获得生产制造单的表头字段
        /// </summary>
        /// <returns>返回 表头的可选字段</returns>
        [Cloud.Public.ApiAttr("business.produce.indentplan.makefields.ref", "参照界面查询生产制造单字段")]
        public Cloud.Public.CloudDataEntity GetMakeFields()
        {
            var refbillFields = new Cloud.Public.DataAccess.fields.DAFieldsRefbill();
            var memFields = new Cloud.Public.DataAccess.fields.DAMemTableFields();
            var ret = new Cloud.Public.CloudDataEntity();
            // Fields and Data come from two separate field sources, and Data is the
            // production-order column list serialized to JSON.
            ret.Fields = memFields.GetRefProductFields();
            var retab = refbillFields.GetInDepotPlanFromMake();
            ret.Data = Cloud.Public.JsonHelper.ModelToJson(retab);
            return ret;
        }

        /// <summary>
        /// 参照界面 查询生产制造单的表头数据
        /// </summary>
        /// <returns>返回 表头的数据</returns>
        [Cloud.Public.ApiAttr("business.produce.indentplan.makedata.ref", "参照界面查询生产制造单")]
        public Cloud.Public.CloudDataEntity QueryMakeData()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                var da = new DAInDepotPlanRef();
                Cloud.Public.Entity.DbPageTable page_table = new Cloud.Public.Entity.DbPageTable();
                // The page table passed in carries only the page index, and the one returned
                // supplies both the rows and RecordCount.
                page_table.PageIndex = this.self.Get("pageindex").ToInt32();
                // The production order's form type is passed through to the data layer. The page index
                // comes from the request, and the other request parameters act as filters.
                page_table = da.QueryMakeData(db, page_table, this.self.Params, (int)Cloud.Public.Entity.EnumFormType.NS_MAKE);
                ret.Data = page_table.ToJson();
                ret.RecordCount = page_table.RecordCount;
            }
            return ret;
        }


        /// <summary>
        /// 根据生产制造单参照生成到货通知单
        /// </summary>
        /// <returns>返回 到货通知单的表体数据</returns>
        [Cloud.Public.ApiAttr("business.produce.indentplan.tomake.ref", "参照生产制造单生成到货通知单")]
        public Cloud.Public.CloudDataEntity Ref_Add()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                db.BeginTransaction();     //开启事务
                var da = new DAInDepotPlanRef();
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("单据id", id, true, (int)Cloud.Public.CloudState.InvalidParameter);
                // The new notice id is read once and shared by the copy and the read-back. The
                // read-back runs on the same db inside the open transaction, so it sees the rows
                // just written.
                string newid = this.self.NewId;
                var bllpu = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
                bllpu.IndentplanRefMake(db, newid, id, self);
                ret.Data = Cloud.Public.JsonHelper.ModelToJson(da.GetIndepotplanItem(db, newid));
                // Commit comes last and is reached only if validation, copying and reading back
                // all finish without an exception.
                db.Commit();
            }
            return ret;
        }
    }
}
