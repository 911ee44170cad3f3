/*
 * Serves the reference screen that builds a goods return bill (outdepot) from a return notice.
 * GetRefPlanFields returns the column layout and QueryPlan one page of matching notices; both only
 * read. Ref_Add_TZ chooses a new bill id and lets a shared helper create the return bill from the
 * notice inside one transaction. It then answers with the new bill's item rows.
 */
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 商品退厂单参照单据业务处理
    /// </summary>
    [ApiAttr("商品退厂单参照单据业务处理")]
    public class BLOutDepotRef : BaseBusiness
    {
        /// <summary>
        /// 获取参照界面表格列
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.outdepot.planfields.ref", "参照界面退厂通知单表格列")]
        public CloudDataEntity GetRefPlanFields()
        {
            var _dataoperate = new Cloud.Public.DataAccess.fields.DAFieldsRefbill();
            var _mfields = new Cloud.Public.DataAccess.fields.DAMemTableFields();
            // Data holds the notice header columns and Fields the shared reference-product
            // columns.
            CloudDataEntity _result = new CloudDataEntity();
            //显示退场通知单单据标头列
            _result.Data = JsonHelper.ModelToJson(_dataoperate.GetOutDepotFromPlan());

            //展示主界面列
            _result.Fields = _mfields.GetRefProductFields();
            return _result;
        }

        /// <summary>
        /// 对参照界面的单据进行模糊匹配查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.outdepot.plandata.ref", "参照界面查询退厂通知单")]
        public CloudDataEntity QueryPlan()
        {
            CloudDataEntity _result = new CloudDataEntity();
            DAOutdepotref _dataoperate = new DAOutdepotref();
            
            using (var _db = self.GetDbBase())
            {
                DbPageTable _pagetable = new DbPageTable();
                // pageindex selects the page. QueryPlan returns the filled page table, and
                // RecordCount carries the total match count beyond the current page.
                _pagetable.PageIndex = self.Get("pageindex").ToInt32();
                _pagetable = _dataoperate.QueryPlan(_db, _pagetable, self.Params);
                _result.Data = _pagetable.ToJson();
                _result.RecordCount = _pagetable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 根据退场通知单生成退场单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.outdepot.toplan.ref", "参照退厂通知单生成退厂单")]
        public CloudDataEntity Ref_Add_TZ()
        {
            var _result = new CloudDataEntity();

            using (var _db = self.GetDbBase())
            {
                // The helper's writes and the item read share this transaction. Commit runs only
                // if the id check and every call before it finish without throwing.
                _db.BeginTransaction();
                DAOutdepotref _dataopreate = new DAOutdepotref();

                //获取参数集合
                string _id = self.Get("id").Value;
                self.CheckStringParams("单据id", _id, true, (int)CloudState.InvalidParameter);

                // The new id is chosen here rather than returned by the helper, so the same value
                // can be passed in for the insert and then used to read the items back.
                string _newid = self.NewId;

                Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc _datahelp = new Cloud.Public.BusinessLogic.refbill.BLFromRefPubilc();
                // The helper receives the open db, the new id, the source notice id and self, so
                // its writes belong to this transaction.
                _datahelp.OutdepotRefOutdepotPlan(_db, _newid, _id, self);

                System.Data.DataTable _array = _dataopreate.getOutindepotItem(_db, _newid);
                _result.Data = JsonHelper.ModelToJson(_array);

                _db.Commit();
            }
            return _result;
        }
    }
}
