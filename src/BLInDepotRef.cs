/*
 * Serves the reference screen for building a production inbound receipt from an arrival notice.
 * One method returns the notice column layout, and one returns a page of notices for the request
 * parameters. The third copies a chosen notice into a new receipt and returns that receipt's
 * detail lines. Only the third writes, and it does so inside a transaction.
 */
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 生产入库单参照单据的业务处理
    /// </summary>
    [Cloud.Public.ApiAttr("生产入库单参照单据业务处理")]
    public class BLInDepotRef : Cloud.Public.Entity.BaseBusiness
    {
        /// <summary>
        /// 参照界面 获得到货通知单的表头字段
        /// </summary>
        /// <returns>返回 表头的可选字段</returns>
        [Cloud.Public.ApiAttr("business.produce.indent.planfields.ref", "参照界面到货通知单表格列")]
        public Cloud.Public.CloudDataEntity GetRefPlanFields()
        {
            var refbillFields = new Cloud.Public.DataAccess.fields.DAFieldsRefbill();
            var memFields = new Cloud.Public.DataAccess.fields.DAMemTableFields();
            var ret = new Cloud.Public.CloudDataEntity();
            // Data holds the reference-bill column list serialized to JSON, while Fields is filled
            // from a separate source, DAMemTableFields.
            var retab = refbillFields.GetInDepotFromPlan();
            ret.Data = Cloud.Public.JsonHelper.ModelToJson(retab);
            ret.Fields = memFields.GetRefProductFields();
            return ret;
        }

        /// <summary>
        /// 参照界面 查到货通知单的表头数据
        /// </summary>
        /// <returns>返回 表头的数据</returns>
        [Cloud.Public.ApiAttr("business.produce.indent.plandata.ref", "查询到货通知单参照入库")]
        public Cloud.Public.CloudDataEntity QueryPlan()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                var da = new DAInDepotRef();
                Cloud.Public.Entity.DbPageTable page_table = new Cloud.Public.Entity.DbPageTable();
                // Only the page index is set before the call, and the whole request parameter set
                // is passed through unchanged. The data layer returns the page table whose rows
                // and RecordCount are used below.
                page_table.PageIndex = this.self.Get("pageindex").ToInt32();
                page_table = da.QueryPlan(db, page_table, this.self.Params);
                ret.Data = page_table.ToJson();
                ret.RecordCount = page_table.RecordCount;
            }
            return ret;
        }

        /// <summary>
        /// 根据到货通知单参照生产入库单据
        /// </summary>
        /// <returns>返回 入库单的表体数据</returns>
        [Cloud.Public.ApiAttr("business.produce.indent.toplan.ref", "参照到货通知单生成生产入库单")]
        public Cloud.Public.CloudDataEntity Ref_Add_TZ()
        {
            var ret = new Cloud.Public.CloudDataEntity();
            using (var db = this.self.GetDbBase())
            {
                db.BeginTransaction();     //开启事务
                var da = new DAInDepotRef();
                string id = this.self.Get("id").Value;  //前台传递到货通知单的id
                this.self.CheckStringParams("单据id", id, true, (int)Cloud.Public.CloudState.InvalidParameter);
                // The new receipt id is read once so the copy step and the read-back use the same
                // value. The read-back runs on the same db inside the open transaction, before
                // Commit.
                string newid = this.self.NewId;
                //获取单据的生成方式类
                var bllpu = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
                bllpu.IndepotRefIndepotPlan(db, newid, id, self);
                ret.Data = Cloud.Public.JsonHelper.ModelToJson(da.getIndepotItem(db, newid));
                // Commit is the last step and is reached only if the id check, copy and read-back
                // all return without throwing.
                db.Commit();
            }
            return ret;
        }

    }
}
