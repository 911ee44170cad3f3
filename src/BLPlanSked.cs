/*
 * Serves the cutting-order API: a field list and paged search, add, edit and delete of the header,
 * save, edit and delete of per-style detail, and status changes (confirm, post and their
 * reversals). Each endpoint opens a DbBase from self and reads request values through self.Get or
 * self.GetDbObject. It validates them with self.CheckStringParams and, for an existing bill,
 * BLFormCheckPublic.CheckBillStates, then hands the SQL work to DAPlanSked. Multi-step writes run
 * between db.BeginTransaction and db.Commit, and an exception thrown on the way skips the Commit.
 * Detail changes end with updatesummany so the header totals follow the detail rows.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.fields;

using BRARINO.Produce.DataAccess;

using Cloud.Public.BusinessLogic.stylematching;
using Cloud.Public.DataAccess.system;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Domain.BusinessLogic;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 商品裁床单模块，包括：商品裁床单
    /// </summary>
    [ApiAttr("生产裁床单业务处理")]
    public class BLPlanSked : BaseBusiness
    {
        #region 查询普通字段

        /// <summary>
        /// 查询主界面列表，返回格式(Data：查询结果)
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.qfields.get", "获取生产裁床单查询字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            // Returns the search field list as JSON in Data. No database connection is opened; the
            // inner braces only limit the scope of dal.
            CloudDataEntity obj = new CloudDataEntity();
            {
                DAFieldsProduce dal = new DAFieldsProduce();
                obj.Data = JsonHelper.ModelToJson<List<CloudFieldEntity>>(dal.GetQueryPlanskedFields());
            }
            return obj;
        }
        #endregion

        #region 查询普通数据

        /// <summary>
        /// Paged search. The page number comes from pageindex, and all request parameters go to
        /// dal.query as filters. The filled page is returned as JSON with RecordCount, so the
        /// client can work out how many pages there are.
        /// </summary>
        [ApiAttr("business.producecc.page.get", "分页查询生产裁床单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAPlanSked dal = new DAPlanSked();
                DbPageTable pageView = new DbPageTable();
                pageView.PageIndex = self.Get("pageindex").ToInt32();
                // dal.query returns the page object it fills, and pageView is reassigned to that
                // return value before Data and RecordCount are read from it.
                pageView = dal.query(db, pageView, self.Params);

                result.Data = pageView.ToJson();
                result.RecordCount = pageView.RecordCount;
            }
            return result;
        }
        #endregion

        #region 查询裁床单款式明细
        /// <summary>
        /// 查询生产裁床单款式明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.style.get", "查询生产裁床单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            // Returns the style rows of one bill, selected by the id request value, serialized as
            // a JSON DataTable.
            CloudDataEntity obj = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                // The id is checked as required, with InvalidParameter as the error state, before
                // querystyle runs.
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);

                DAPlanSked dal = new DAPlanSked();
                DataTable dt = dal.querystyle(db, id);
                obj.Data = JsonHelper.ModelToJson<DataTable>(dt);
            }
            return obj;
        }
        #endregion

        #region 查询裁床单明细数量
        /// <summary>
        /// 查询生产裁床单明细数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.sub.get", "查询生产裁床单明细数量")]
        public CloudDataEntity QuerySub()
        {
            // Returns the quantity detail rows for one id as a JSON DataTable, in the same pattern
            // as QueryStyle.
            CloudDataEntity obj = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAPlanSked dal = new DAPlanSked();

                string id = self.Get("id").Value;

                // The check labels the value as a style id (款式id), and the same value is passed
                // unchanged to querysub.
                self.CheckStringParams("款式id", id, true, (int)CloudState.InvalidParameter);

                obj.Data = JsonHelper.ModelToJson<DataTable>(
                    dal.querysub(db, id));
            }
            return obj;
        }
        #endregion

        #region 增加生产裁床单
        /// <summary>
        /// 增加商品裁床单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.item.add", "新增生产裁床单")]
        public CloudDataEntity Add()
        {
            // Creates a bill header and returns its generated bill code, not its id. The approval
            // flags chk_sure and sure and the total quantity znums all start at 0, and b_date and
            // create_date both take self.GetDate.
            CloudDataEntity obj = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAPlanSked dal = new DAPlanSked();

                DbObject para = self.GetDbObject;

                DASystemFormBill billDal = new DASystemFormBill();

                string id = para.GetString("id");

                // The bill code is fetched from billDal.GetID for the NS_PLANSKED form type, keyed
                // by user and id, while this object is being built, so the call runs before the
                // checks below.
                var item = new
                {
                    id = id,
                    states = para.GetValue("states"),
                    code = billDal.GetID(db, EnumFormType.NS_PLANSKED, self.UserId, id),
                    bill = para.GetValue("bill"),
                    cz_id = para.GetValue("cz_id"),
                    cz_code = para.GetValue("cz_code"),
                    selltype = para.GetValue("selltype"),
                    salestype = para.GetValue("salestype"),
                    d_type = para.GetValue("d_type"),
                    merchant_id = para.GetString("merchant_id"),
                    depot_id = para.GetString("depot_id"),
                    supplier_id = para.GetString("supplier_id"),
                    set_date = para.GetValue("set_date"),
                    get_date = para.GetValue("get_date"),
                    b_date = self.GetDate,
                    comment = para.GetValue("comment"),
                    chk_sure = 0,
                    sure = 0,
                    znums = 0,
                    create_date = self.GetDate,
                    create_userid = self.UserId,
                    create_user = self.UserName
                };

                #region 验证
                // Only id, warehouse (仓库) and supplier (供应商) are required; every other header
                // value may be empty.
                self.CheckStringParams("id", item.id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("仓库", item.depot_id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("供应商", item.supplier_id, true, (int)CloudState.InvalidParameter);
                #endregion

                // A single insert through dal.add; unlike the multi-step methods, no explicit
                // transaction is opened here.
                dal.add(db, item);

                obj.Data = item.code;
            }
            return obj;
        }
        #endregion

        #region 编辑生产裁床单
        /// <summary>
        /// 编辑生产裁床单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.item.edit", "编辑生产裁床单")]
        public void Edit()
        {
            // Updates the editable header fields of an existing bill. The bill code, the reference
            // fields (cz_id, cz_code), the status flags and the creation fields are not in item,
            // so this call leaves them as they are. upt_date and upt_user stamp the change.
            using (DbBase db = self.GetDbBase())
            {
                DAPlanSked dal = new DAPlanSked();

                DbObject para = self.GetDbObject;

                #region 验证
                string id = para.GetString("id");
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                // CheckBillStates runs on the bill id before any field is checked, so a bill in a
                // locked state is rejected first.
                blStatesCheck.CheckBillStates(db, id);

                // item does not carry the id; dal.edit receives it separately as its third
                // argument.
                var item = new
                {
                    bill = para.GetValue("bill"),
                    selltype = para.GetValue("selltype"),
                    salestype = para.GetValue("salestype"),
                    merchant_id = para.GetString("merchant_id"),
                    depot_id = para.GetString("depot_id"),
                    supplier_id = para.GetString("supplier_id"),
                    set_date = para.GetValue("set_date"),
                    get_date = para.GetValue("get_date"),
                    comment = para.GetValue("comment"),
                    upt_date = self.GetDate,
                    upt_user = self.UserName
                };

                self.CheckStringParams("id", para.GetString("id"), true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("仓库", item.depot_id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("供应商", item.supplier_id, true, (int)CloudState.InvalidParameter);
                #endregion

                dal.edit(db, item, para.GetString("id"));
            }
        }
        #endregion

        #region 删除生产裁床单
        /// <summary>
        /// 删除生产裁床单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.item.del", "删除生产裁床单")]
        public void Del()
        {
            // Deletes one bill by id, after the id check and the bill-state check.
            using (DbBase db = self.GetDbBase())
            {
                string id = self.Get("id").Value;

                #region 验证
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                blStatesCheck.CheckBillStates(db, id);
                #endregion

                DAPlanSked dal = new DAPlanSked();

                // The delete runs inside a transaction and receives the cutting-order form type
                // along with the id.
                db.BeginTransaction();

                dal.del(db, id, (int)EnumFormType.NS_PLANSKED);

                db.Commit();

            }
        }
        #endregion

        #region 保存生产裁床单明细数量
        /// <summary>
        /// 保存生产裁床单明细数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.sub.save", "保存生产裁床单明细表")]
        public void SaveSub()
        {
            // Replaces the detail of one style on a bill. data_style is a JSON object for the
            // style row, data_sub is a JSON array of per-item quantities, and code is the bill.
            // Everything is deleted and reinserted in one transaction, then the totals are
            // recomputed.
            using (DbBase db = self.GetDbBase())
            {
                DbObject style = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                
                DbArray lst = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);

                string code = self.Get("code").Value;

                #region 验证
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                // The bill-state check is keyed by code here, not by the style id.
                blStatesCheck.CheckBillStates(db, code); 

                string id = style.GetString("id");
                
                self.CheckStringParams("id", code, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("款式明细", id, true, (int)CloudState.InvalidParameter);
                #endregion

                DAPlanSked dal = new DAPlanSked();

                db.BeginTransaction();

                StringBuilder sql = new StringBuilder();
                // The style row and its sub rows are deleted before the insert, so saving the same
                // style id again replaces its rows instead of adding duplicates. @id is both the
                // style row key and the style_code of its sub rows.
                sql.AppendLine(@"delete from u_planskedstyle where id=@id;
delete from u_planskedsub where code = @code and style_code=@id;");

                sql.AppendLine(@"insert into u_planskedstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");

                // One Execute call sends the two deletes and the style insert as a single batch.
                db.Execute(sql.ToString(), new
                {
                    id = id,
                    code = code,
                    style_code = id,
                    boxid = style.GetString("boxid"),
                    style_id = style.GetString("style_id"),
                    x_price = style.GetValue("x_price"),
                    discount = style.GetValue("discount"),
                    s_price = style.GetValue("s_price"),
                    nums = style.GetValue("nums"),
                    j_price = style.GetValue("j_price"),
                    j_cost = style.GetValue("j_cost"),
                    comment = style.GetString("comment")
                });

                string subSql = @"insert into u_planskedsub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
@id,@code,@style_code,@clothing_id,@nums,@j_cost,@j_price,@x_price,@discount,@s_price,@comment);";

                // Each element of data_sub supplies only clothing_id and nums. Prices and comment
                // are copied from the style, so every sub row of a style carries the same prices.
                // For example, s_price 80 with subs of nums 3 and 5 gives two rows, both at 80. A
                // missing clothing_id is stored as an empty string. An empty array leaves only the
                // style row.
                foreach (DbObject sub in lst)
                {
                    db.Execute(subSql, new
                    {
                        id = self.NewId,
                        code = code,
                        style_code = id,
                        clothing_id = sub.GetString("clothing_id") ?? "",
                        nums = sub.GetInt32("nums"),
                        j_price = style.GetValue("j_price"),
                        j_cost = style.GetValue("j_cost"),
                        x_price = style.GetValue("x_price"),
                        discount = style.GetValue("discount"),
                        s_price = style.GetValue("s_price"),
                        comment = style.GetString("comment")
                    });
                }

                // The header totals are recomputed inside the same transaction, so the new detail
                // and the totals commit together.
                dal.updatesummany(db, code);

                db.Commit();
            }
        }
        #endregion

        #region 删除生产裁床单明细数量
        /// <summary>
        /// 删除生产裁床单明细数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.sub.del", "删除生产裁床单明细表")]
        public void DelSub()
        {
            // Deletes one detail row (id) of a bill (code). The bill state is checked by code, and
            // the totals are recomputed before the commit.
            using (DbBase db = self.GetDbBase())
            {
                DAPlanSked dal = new DAPlanSked();

                string id = self.Get("id").Value;
                string code = self.Get("code").Value;

                #region 验证
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                blStatesCheck.CheckBillStates(db, code); 
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                #endregion

                db.BeginTransaction();

                // delsub receives both the row id and the bill code, and updatesummany then
                // recomputes the totals of that bill.
                dal.delsub(db, id, code);
                dal.updatesummany(db, code);

                db.Commit();
            }

        }
        #endregion

        #region 编辑生产裁床单明细数据
        /// <summary>
        /// 编辑生产裁床单明细数据
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.sub.edit", "编辑生产裁床单明细")]
        public void EditSub()
        {
            // Changes the price fields and the comment of one detail row, then recomputes the bill
            // totals in the same transaction. The row id comes from the request body object, and
            // the bill code comes from a separate request value.
            using (DbBase db = self.GetDbBase())
            {
                DAPlanSked dal = new DAPlanSked();

                DbObject para = self.GetDbObject;

                string id = para.GetString("id");

                string code = self.Get("code").Value;

                #region 验证
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                blStatesCheck.CheckBillStates(db, code);
                // Quantity is not among the editable values here; nums changes go through SaveSub.
                var item = new
                {
                    x_price = para.GetValue("x_price"),
                    discount = para.GetValue("discount"),
                    s_price = para.GetValue("s_price"),
                    j_price = para.GetValue("j_price"),
                    j_cost = para.GetValue("j_cost"),
                    comment = para.GetValue("comment")
                };

                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("单据编号", code, true, (int)CloudState.InvalidParameter);
                #endregion

                db.BeginTransaction();

                dal.editsub(db, item, id, code);
                dal.updatesummany(db, code);

                db.Commit();
            }

        }
        #endregion

        #region 编辑生产裁床单状态
        /// <summary>
        /// 编辑生产裁床单状态
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.states.edit", "编辑生产裁床单状态")]
        public void EditStates()
        {
            // Applies one status change chosen by states, compared against EnumCheckState values.
            // A states value that matches no case does nothing and still commits.
            using (DbBase db = self.GetDbBase())
            {
                DbObject para = self.GetDbObject;

                string id = para.GetString("id");
                DateTime date = para.GetDateTime("date");
                string comment = para.GetString("comment");
                int states = para.GetInt32("states");

                #region 验证
                self.CheckIntParams("状态", states, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                #endregion

                db.BeginTransaction();

                DAPlanSked dal = new DAPlanSked();

                // The current bill row is read inside the transaction. It can be null, and every
                // case except EditState rejects a null row.
                DbObject skedDb = dal.check_status(db, id);

                switch (states)
                {
                    // EditState has no action of its own and only reaches the commit.
                    case (int)EnumCheckState.EditState://反确认
                        break;
                    case (int)EnumCheckState.ChkSure://确认
                        // A date is required for confirming and for posting, but not for the two
                        // reversals.
                        self.CheckDateTimeParams("日期", date, true, (int)CloudState.InvalidParameter);

                        #region 明细检查
                        // dal.check_chksure is called with the bill id before the existence and
                        // already-confirmed checks below.
                        dal.check_chksure(db, id);

                        if (skedDb == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }

                        // A bill whose chk_sure already equals Sure is rejected as already
                        // approved.
                        if (skedDb.GetInt32("chk_sure") == (int)EnumChkSuere.Sure)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }
                        #endregion 

                        #region 修改款式匹配关系
                        // The system switch P1002034 decides whether style matching, the price
                        // refresh and the summary refresh run. All three share this db and so run
                        // inside the open transaction.
                        if (self.SystemParams.GetBoolean("P1002034"))
                        {
                            BLStyleMatching matchBll = new BLStyleMatching();
                            matchBll.dpSaveSub(db, self.Params.MenuId, id);

                            //计算进货预警
                            BLStylePriceRefreshPublic styleRefreshBl = new BLStylePriceRefreshPublic(self.Params);
                            styleRefreshBl.RefreshPricePublic(db, id, self.Params.MenuId);

                            BLRefreshSummary refreshSummary = new BLRefreshSummary();
                            refreshSummary.RefreshPlansked(db, id);
                        }
                        #endregion
                        
                        BLFormSureDomain skedBl = new BLFormSureDomain(self.Params, db);
                        // The confirm itself is done by BLFormSureDomain with the CHECK form-sure
                        // type, the bill id, date and comment.
                        skedBl.ChkSureProducePlanSked(EnumFormSureType.CHECK, id, date, comment);

                        break;

                    // Posting (登帐) requires an existing bill that is confirmed and not yet posted.
                    case (int)EnumCheckState.Sure://登帐
                        self.CheckDateTimeParams("日期", date, true, (int)CloudState.InvalidParameter);

                        #region 检查
                        if (skedDb == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }

                        if (skedDb.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }

                        if (skedDb.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }
                        #endregion 

                        BLFormSureDomain saveBl = new BLFormSureDomain(self.Params, db);
                        saveBl.ChkSureProducePlanSked(EnumFormSureType.SURE, id, date, comment);

                        break;

                    // Un-confirming requires a bill that is confirmed and not posted, so a posted
                    // bill must first be un-posted.
                    case (int)EnumCheckState.ReChkSure://反审核

                        #region 检查
                        if (skedDb == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }

                        if (skedDb.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许反审核！");
                        }

                        if (skedDb.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登帐，不允许反审核！");
                        }
                        #endregion 

                        BLFormSureDomain unchkBl = new BLFormSureDomain(self.Params, db);
                        unchkBl.ChkSureProducePlanSked(EnumFormSureType.UNCHK, id, date, comment);

                        break;

                    // Un-posting requires a posted bill that no u_make row refers to through
                    // cz_id.
                    case (int)EnumCheckState.ReSure://反登帐
                        #region 检查
                        if (skedDb == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }

                        if (skedDb.GetInt32("sure") == (int)EnumSure.NoSure)
                        {
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        }

                        // Any u_make row whose cz_id equals this id counts as a reference and
                        // blocks the reversal.
                        if (db.ExistsSql(@"SELECT 1 FROM dbo.u_make a WHERE a.cz_id=@id",
                            new { id = id })
                            )
                        {
                            throw new ResultException("单据已被参照，不允许反登账！");
                        }
                        #endregion 

                        BLFormSureDomain unsaveBl = new BLFormSureDomain(self.Params, db);
                        unsaveBl.ChkSureProducePlanSked(EnumFormSureType.UNSAVE, id, date, comment);

                        break;
                }

                // Every failed check throws before this point, so the transaction commits only
                // when the chosen case finishes.
                db.Commit();

            }

        }
        #endregion

        #region 批量删除生产裁床单
        /// <summary>
        /// 批量删除生产裁床单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producecc.batch.item.del", "批量删除生产裁床单")]
        public void BatchDel()
        {
            // Deletes several bills in one transaction. The id value is passed to batchdel exactly
            // as received.
            using (DbBase db = self.GetDbBase())
            {
                string idLst = self.Get("id").Value;

                #region 验证
                // Only the presence of the id value is checked before batchdel runs.
                self.CheckStringParams("id", idLst, true, (int)CloudState.InvalidParameter);
                #endregion

                DAPlanSked dal = new DAPlanSked();

                db.BeginTransaction();

                dal.batchdel(db, idLst, (int)EnumFormType.NS_PLANSKED);

                db.Commit();

            }
        }
        #endregion
    }
}
