/*
 * Serves the reference screen that builds an arrival notice (outdepot plan) from a production make
 * order. GetMakeFields and QueryMakeData only read: the first returns the screen's columns, the
 * second one page of matching make orders. Ref_Add does the writing inside one transaction. It
 * copies the make order header into a new plan, records or updates the bill link, and, when the
 * request has filter_ref_sub, copies the order's items. From those items it builds per-style box
 * rows, writes totals and refreshes prices. The single id taken from self.NewId ties these rows
 * together through pid.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 到货通知单参照业务处理
    /// </summary>
    [ApiAttr("到货通知单参照业务处理")]
    public class BLOutDepotPlanRef : BaseBusiness
    {
        /// <summary>
        /// 查询生产制造单表头字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.outdentplan.makefields.ref", "参照界面查询生产制造单字段")]
        public CloudDataEntity GetMakeFields()
        {
            Cloud.Public.DataAccess.fields.DAFieldsRefbill _dataoperate = new Cloud.Public.DataAccess.fields.DAFieldsRefbill();
            var _mfields = new Cloud.Public.DataAccess.fields.DAMemTableFields();

            CloudDataEntity _result = new CloudDataEntity();

            // The same pattern as the other reference screens: Fields comes from the shared
            // reference-product columns, Data from the make order header column list.
            _result.Fields = _mfields.GetRefProductFields();

            //展示生产制造单单据标头列
            _result.Data = JsonHelper.ModelToJson(_dataoperate.GetOutDepotPlanFromMake());

            return _result;
        }
        /// <summary>
        /// 对参照界面的生产制造单进行模糊匹配查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.outdentplan.makedata.ref", "参照界面查询生产制造单")]
        public CloudDataEntity QueryMakeData()
        {
            var _result = new CloudDataEntity();
            DAOutDepotPlanRef _dataoperate = new DAOutDepotPlanRef();
            using (var _db = self.GetDbBase())
            {
                DbPageTable _pagetable = new DbPageTable();
                // pageindex picks the page. QueryMakeData filters by the request params and
                // returns a filled page table; RecordCount is kept apart from Data so the pager
                // knows the full match count.
                _pagetable.PageIndex = self.Get("pageindex").ToInt32();
                _pagetable = _dataoperate.QueryMakeData(_db, _pagetable, self.Params);
                _result.Data = _pagetable.ToJson();
                _result.RecordCount = _pagetable.RecordCount;
            }
            return _result;
        }

        /// <summary>
        /// 根据生产制造单生成到货通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.outdentplan.tomake.ref", "参照生产制造单生成到货通知单")]
        public CloudDataEntity Ref_Add()
        {
            var _result = new CloudDataEntity();

            using (var _db = self.GetDbBase())
            {
                // The transaction is opened before the first read so that header, link, item, box
                // and total writes are committed together. An exception anywhere before Commit
                // skips it.
                _db.BeginTransaction();
                DAOutDepotPlanRef _dataopreate = new DAOutDepotPlanRef();

                //获取参数集合
                string _id = self.Get("id").Value;
                self.CheckStringParams("单据id", _id, true, (int)CloudState.InvalidParameter);

                Cloud.Public.DataAccess.system.DASystemFormBill _systemfomr = new Cloud.Public.DataAccess.system.DASystemFormBill();

                // _newid is taken once and reused as the plan's id, as the pid of every item and
                // box row, as the key for the total update, and for the final item read.
                string _newid = self.NewId;

                //创建到货通知单
                var _make = _dataopreate.GetMake(_db, _id);
                // The header copies its dates, parties and comment from the make order. style_prop
                // takes the source's salestype column, while bill_date and makedate take
                // self.GetDate. The backref id is requested for the POutdepotPlan form type, the
                // current user and _newid.
                var _obj = new
                {
                    id = _newid,
                    supplier_bill_id = 0,
                    bill_backref_id = _systemfomr.GetID(_db, EnumFormType.POutdepotPlan, this.self.UserId, _newid),
                    setbill_id = _make.GetValue("id"),
                    code = _make.GetValue("code"),
                    bill_status = 0,
                    merchant_id = _make.GetString("merchant_id"),
                    depot_id = _make.GetString("depot_id"),
                    supplier_id = _make.GetString("supplier_id"),
                    set_date = _make.GetValue("set_date"),
                    get_date = _make.GetValue("get_date"),
                    bill_date = this.self.GetDate,
                    comment = _make.GetValue("comment"),
                    selltype = _make.GetValue("selltype"),
                    style_prop = _make.GetValue("salestype"),

                    quotestatus = 0,
                    fidcheck = 0,

                    makedate = this.self.GetDate,
                    userfid = this.self.UserId,
                    useralias = this.self.UserName,
                    foldercount = 1,
                    filecount = 1
                };
                _dataopreate.AddOutdepotPlan(_db, _obj);

                //单据关联关系
                var _formcommobj = _dataopreate.FormRefBill(_db, _make.GetString("id"), (int)EnumFormType.POutdepotPlan, (int)EnumFormType.POrderMake);
                // FormRefBill looks up an existing link for the make order id and these two form
                // types. When it finds none, a new link row is inserted with its own id and
                // fidcheck and checkstatus set to 1. Otherwise UptFromRef updates the existing
                // link.
                if (_formcommobj == null)
                {
                    var _commobj = new
                    {
                        id = this.self.NewId,
                        fidcheck = 1,
                        frombillid = _make.GetValue("id"),
                        frombilltype = (int)EnumFormType.POutdepotPlan,
                        tobillid = (int)EnumFormType.POrderMake,
                        checkstatus = 1
                    };
                    _dataopreate.AddFromRef(_db, _commobj);
                }
                else
                {
                    _dataopreate.UptFromRef(_db, _make.GetString("id"), (int)EnumFormType.POutdepotPlan);
                }

                //插入明细及其派生
                if (self.Params.CheckParameter("filter_ref_sub"))
                {
                    //从参照单据的明细中插入
                    DbArray _subarray = _dataopreate.GetMakeSub(_db, _id, _obj.depot_id, self.Params);

                    //生成主表字典
                    DbObject _fidarray = new DbObject();
                    // This first pass maps each source style_id to one fresh id. The second loop
                    // reads a single value per key, so every item of one style gets the same
                    // style_id. Example: items A-red, A-blue and B-red give the map A→x and B→y,
                    // and the item rows get x, x and y.
                    foreach (var _subrecord in _subarray)
                    {
                        _fidarray.Set(_subrecord.GetString("style_id"), this.self.NewId);//新建一个主表记录对应参照单据某款式的明细
                    }

                    //insert明细记录
                    foreach (var _subrecord in _subarray)
                    {
                        // Each item gets its own new id and points at the new plan through pid.
                        // style_id here holds the mapped id from the first pass, not the source
                        // style id. The source items were read by _id, by the header's depot_id
                        // and by the request params.
                        var _objsub = new
                        {
                            id = this.self.NewId,
                            pid = _newid,
                            style_id = _fidarray.GetValue(_subrecord.GetString("style_id")),
                            clothing_id = _subrecord.GetValue("clothing_id"),
                            nums = _subrecord.GetValue("nums"),
                            j_cost = _subrecord.GetValue("j_cost"),
                            j_price = _subrecord.GetValue("j_price"),
                            x_price = _subrecord.GetValue("x_price"),
                            discount = _subrecord.GetValue("discount"),
                            s_price = _subrecord.GetValue("s_price"),
                            comment = _subrecord.GetValue("comment")
                        };
                        _dataopreate.AddOutDepotPlanSub(_db, _objsub);
                    }

                    //insert订单箱数记录
                    DbArray _subboldarray = _dataopreate.GetOutDepotPlanStyle(_db, _newid);
                    // The style rows are read back by _newid, so this must run after the item
                    // inserts. Each row keeps the id it was read with.
                    foreach (var _subboldrecord in _subboldarray)
                    {
                        // boxid is left-padded with zeros to five characters and prefixed with L:
                        // "7" becomes "L00007", while a value of five or more characters is only
                        // prefixed.
                        var _objsubbold = new
                        {
                            id = _subboldrecord.GetString("id"),
                            pid = _newid,
                            boxid = "L" + _subboldrecord.GetString("boxid").PadLeft(5, '0'),
                            style_id = _subboldrecord.GetValue("style_id"),
                            nums = _subboldrecord.GetValue("nums"),
                            j_cost = _subboldrecord.GetValue("j_cost"),
                            j_price = _subboldrecord.GetValue("j_price"),
                            x_price = _subboldrecord.GetValue("x_price"),
                            discount = _subboldrecord.GetValue("discount"),
                            s_price = _subboldrecord.GetValue("s_price"),
                            comment = _subboldrecord.GetValue("comment")
                        };
                        _dataopreate.AddOutDepotPlanStyle(_db, _objsubbold);
                    }

                    //更新汇总数据
                    DbObject _objsummany = _dataopreate.GetOutDepotPlanSummany(_db, _newid);
                    // Totals are read from the rows just inserted for _newid and written onto the
                    // header, so this step has to follow both insert loops.
                    var _objupt = new
                    {
                        znums = _objsummany.GetValue("znums"),
                        spsums = _objsummany.GetValue("spsums"),
                        jcsums = _objsummany.GetValue("jcsums"),
                        xpsums = _objsummany.GetValue("xpsums"),
                        jpsums = _objsummany.GetValue("jpsums")
                    };
                    _dataopreate.UpdateSummany(_db, _objupt, _newid);

                    //根据明细表的更新结果更新价格
                    Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic _pricehelper = new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(this.self.Params);
                    // Prices are refreshed last, after items and totals exist. The refresh gets
                    // the request params, the menu id and the new plan id (_obj.id is _newid).
                    _pricehelper.RefreshPricePublic(_db, _obj.id, base.MenuId);
                }

                _db.Commit();
                // The items are read after Commit but on the same open connection. When
                // filter_ref_sub is absent, this method wrote no item rows for the new plan.
                _result.Data = JsonHelper.ModelToJson(_dataopreate.GetOutDepotPlanItem(_db, _newid));
            }
            return _result;
        }
    }
}
