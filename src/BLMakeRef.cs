/*
 * Serves the reference screen that builds a production make order from a goods plan bill.
 * GetQueryFields returns the screen's column layout, QueryPlanData returns one page of matching
 * plan bills, and Ref_Add turns a chosen plan bill id into a make order. Only Ref_Add writes: it
 * runs inside one transaction and answers with the new order's item rows.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 生产制造单参照界面处理操作
    /// </summary>
    [ApiAttr("生产制造单参照业务处理")]
    public class BLMakeRef : BaseBusiness
    {
        /// <summary>
        /// 查询生产制造单表头字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.make.planfields.ref", "获取参照界面商品计划单字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            // Fields carries the shared reference-product columns and Data the JSON of the plan
            // header column list, so the client gets both layouts in one response.
            var _result = new CloudDataEntity();

            var _dataentity = new Cloud.Public.DataAccess.fields.DAMemTableFields();
            _result.Fields = _dataentity.GetRefProductFields();

            var _datahelper = new Cloud.Public.DataAccess.fields.DAFieldsRefbill();
            _result.Data = JsonHelper.ModelToJson(_datahelper.GetMakeFromPlan());

            return _result;
        }

        /// <summary>
        /// 对参照界面的单据进行模糊匹配查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.make.plandata.ref", "参照界面查询商品计划单")]
        public CloudDataEntity QueryPlanData()
        {
            var _result = new CloudDataEntity();
            DAMakeRef _dataoperate = new DAMakeRef();
            using (var _db = self.GetDbBase())
            {
                DbPageTable _pagetable = new DbPageTable();
                // pageindex is read from the request and converted to an int. The data access call
                // returns a filled page table, which replaces the local one.
                _pagetable.PageIndex = self.Get("pageindex").ToInt32();
                _pagetable = _dataoperate.QueryPlanData(_db, _pagetable, self.Params);
                _result.Data = _pagetable.ToJson();
                // RecordCount is copied on its own because Data holds only the current page, and
                // the client needs the full match count for paging.
                _result.RecordCount = _pagetable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 根据参照单据生成生产制造单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.make.toplan.ref", "参照商品计划单生成生产制造单")]
        public CloudDataEntity Ref_Add()
        {
            var _result = new CloudDataEntity();

            using (var _db = self.GetDbBase())
            {
                // The transaction covers both the creation in MakeRefPlan and the item read.
                // Commit is reached only if the id check and every call before it return without
                // throwing.
                _db.BeginTransaction();
                DAMakeRef _dataopreate = new DAMakeRef();

                //获取参数集合
                string _id = self.Get("id").Value;
                // The id is checked before anything is written. A failed check stops the method
                // with the InvalidParameter code.
                self.CheckStringParams("单据id", _id, true, (int)CloudState.InvalidParameter);

                Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc _datahelp = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
                // MakeRefPlan receives the open db, so its writes belong to this transaction. The
                // id it returns is the new make order's, which the next step uses to read its
                // items.
                string _makeid = _datahelp.MakeRefPlan(_db, _id, self);

                //获取明细记录
                System.Data.DataTable _array = _dataopreate.GetMakeItem(_db, _makeid);
                _result.Data = JsonHelper.ModelToJson(_array);

                _db.Commit();
            }
            return _result;
        }
    }
}
