/*
 * Serves the product plan bill (商品计划单): it lists query fields and pages of bills, creates, edits
 * and deletes bill headers, maintains each bill's style lines and their per-item quantity rows,
 * and moves a bill through audit and posting. Each method opens its own DbBase through
 * self.GetDbBase inside a using block and reads request values from self. Every write to an
 * existing bill first calls BLFormCheckPublic.CheckBillStates with that bill's id or code.
 * Multi-step writes run between BeginTransaction and Commit on the same dbbase. Every detail
 * change is followed by DAPlan.updatesummany on the bill code inside that transaction.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using BRARINO.Produce.DataAccess;
using Cloud.Public.Entity;
using System.Data.SqlClient;
using Cloud.Public.DataAccess.product;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.main;
using Cloud.Public.BusinessLogic.refbill;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 商品计划单
    /// </summary>
    [ApiAttr("商品计划单业务处理")]
    public class BLPlan : BaseBusiness
    {
        /// <summary>
        /// Needs no database connection: the plan query field definitions come from DAFieldsProduce
        /// and are returned to the caller serialised as JSON.
        /// </summary>
        [ApiAttr("business.producejh.qfields.get", "获取商品计划单查询字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAFieldsProduce producedal = new DAFieldsProduce();
            result.Data = JsonHelper.ModelToJson(producedal.GetQueryPlanFields());
            return result;
        }

        /// <summary>
        /// Only pageindex is copied into DbPageTable here. Every other filter reaches DAPlan.query
        /// through self.Params. RecordCount is returned beside the page rows so the caller can work
        /// out the page count.
        /// </summary>
        [ApiAttr("business.producejh.page.get", "分页查询商品计划单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DAPlan da = new DAPlan();
                DbPageTable pagettable = new DbPageTable();
                pagettable.PageIndex = self.Get("pageindex").ToInt32();
                DbPageTable table = da.query(dbbase, pagettable, self.Params);
                result.Data = table.ToJson();
                result.RecordCount = table.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// Returns the style lines of one bill, with the request's id serving as the bill key.
        /// </summary>
        [ApiAttr("business.producejh.style.get", "查询商品计划单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                DAPlan da = new DAPlan();
                DataTable table = da.querystyle(dbbase, id);
                result.Data = JsonHelper.ModelToJson(table);
            }
            return result;
        }

        /// <summary>
        /// Here the request's "id" is a single style line id, as the 款式id label shows, so only that
        /// line's quantity rows are returned.
        /// </summary>
        [ApiAttr("business.producejh.sub.get", "查询商品计划单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DAPlan da = new DAPlan();
                string styleId = self.Get("id").Value;
                self.CheckStringParams("款式id", styleId, true, (int)CloudState.InvalidParameter);
                result.Data = JsonHelper.ModelToJson(da.querysub(dbbase, styleId));  
            }
            return result;
        }

        /// <summary>
        /// Creates a bill header from request fields and returns the generated code to the caller.
        /// nums and sums start at 0 because a new bill has no detail lines yet. create_date,
        /// mod_time and the modifying user come from the current session, not from the request.
        /// </summary>
        [ApiAttr("business.producejh.item.add", "新增商品计划单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase dbbase = self.GetDbBase())
            {
                DAPlan dal = new DAPlan();
                DbObject para = self.GetDbObject;
                DASystemFormBill formbilldal = new DASystemFormBill();
                var tableObj = new
                {
                    id = para.GetString("id"),
                    states = para.GetValue("states"),
                    //如果编码是手动输入，则使用手动输入的编码
                    code = formbilldal.GetID(dbbase, EnumFormType.frmProducePlan, self.UserId, para.GetString("id")),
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
                    create_date = self.GetDate,
                    comment = para.GetValue("comment"),
                    nums = 0,
                    sums = 0,
                    mod_time = self.GetDate,
                    mod_user = self.UserId,
                    mod_user_name = self.UserName
                };
                // Only the bill id, depot and supplier are checked; every other header field is
                // stored exactly as the request sent it.
                self.CheckStringParams("单据编号", tableObj.id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("仓库", tableObj.depot_id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("供应商", tableObj.supplier_id, true, (int)CloudState.InvalidParameter);
                Cloud.DataService.BusinessLogic.DSPlan dsdal = new Cloud.DataService.BusinessLogic.DSPlan(self.Params);
                // The anonymous object goes through AsJson and then JsonToDbObject, which turns it
                // into the DbObject that DSPlan.Add takes.
                dsdal.Add(dbbase, JsonHelper.JsonToDbObject(JsonHelper.AsJson(tableObj)));
                result.Data = tableObj.code;
            }
            return result;
        }

        /// <summary>
        /// Updates the editable header fields of an existing bill. Only the fields listed in
        /// tableObj are written; the second anonymous object, holding id, is the key. code, states,
        /// create_date, nums and sums are left out, so their stored values stay as they are.
        /// </summary>
        [ApiAttr("business.producejh.item.edit", "编辑商品计划单")]
        public void Edit()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DbObject para = self.GetDbObject;
                string id = para.GetString("id");
                // The bill's state is checked before the new header values are built.
                BLFormCheckPublic checkBillStates = new BLFormCheckPublic(self.Params);
                checkBillStates.CheckBillStates(dbbase, id);
                var tableObj = new
                {
                    bill = para.GetValue("bill"),
                    selltype =para.GetValue("selltype"),
                    salestype=para.GetValue("salestype"),
                    merchant_id = para.GetString("merchant_id"),
                    depot_id = para.GetString("depot_id"),
                    supplier_id = para.GetString("supplier_id"),
                    set_date = para.GetValue("set_date"),
                    get_date = para.GetValue("get_date"),
                    comment = para.GetValue("comment"),
                    mod_time = self.GetDate,
                    mod_user_name = self.UserName
                };
                self.CheckStringParams("单据编辑", para.GetString("id"), true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("仓库", tableObj.depot_id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("供应商", tableObj.supplier_id, true, (int)CloudState.InvalidParameter);
                Cloud.DataService.BusinessLogic.DSPlan dsdal = new Cloud.DataService.BusinessLogic.DSPlan(self.Params);
                dsdal.Edit(dbbase, tableObj, new
                {
                    id = para.GetString("id")
                });
            }
        }

        /// <summary>
        /// Deletes one bill after its state check. The delete runs inside a transaction opened only
        /// after the checks have run.
        /// </summary>
        [ApiAttr("business.producejh.item.del", "删除商品计划单")]
        public void Del()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                BLFormCheckPublic checkBillStates = new BLFormCheckPublic(self.Params);
                checkBillStates.CheckBillStates(dbbase, id);
                DAPlan da = new DAPlan();
                DbObject planObj = da.getPlan(dbbase, id);
                dbbase.BeginTransaction();
                da.del(dbbase, id);
                dbbase.Commit();
            }
        }

        /// <summary>
        /// Replaces one style line of a bill in a single SQL batch: it deletes the old u_planstyle
        /// row and its u_plansub rows, reinserts the style row, and inserts one sub row per entry
        /// in data_sub. "code" is the bill code and data_style.id is the style line id.
        /// </summary>
        [ApiAttr("business.producejh.sub.save", "保存商品计划单明细表")]
        public void SaveSub()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                var tableObj = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                DbArray table = (JsonHelper.JsonToDbArray(self.Get("data_sub").Value));
                string id = self.Get("code").Value;
                BLFormCheckPublic checkBillStates = new BLFormCheckPublic(self.Params);
                checkBillStates.CheckBillStates(dbbase, id);
                string detailID = tableObj.GetString("id");
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("款式明细", detailID, true, (int)CloudState.InvalidParameter);
                DAPlan da = new DAPlan();
                // The transaction covers both the batch and the updatesummany call, so the line
                // rows and the bill totals are committed together.
                dbbase.BeginTransaction();
                StringBuilder strSql = new StringBuilder();
                // Deleting before inserting makes a repeated save of the same line replace its
                // rows rather than add to them. The sub rows are matched by style_code, which
                // receives the same value as the style line id.
                strSql.AppendLine("delete from u_planstyle where id=@id;\r\ndelete from u_plansub where code = @code and style_code=@id;");
                strSql.AppendLine(@"insert into u_planstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");
                // Example: data_sub [{clothing_id:"A",nums:3},{clothing_id:"B",nums:5}] appends
                // two inserts. Each gets its own self.NewId, with nums and y_nums set to 3 and to
                // 5.
                foreach (DbObject item in table)
                {
                    // Values that change from row to row are written into the SQL text. A null
                    // clothing_id becomes an empty string and single quotes in it are doubled;
                    // nums comes from GetInt32 and fills both nums and y_nums. Prices, discount
                    // and comment are shared parameters, so every sub row takes the style line's
                    // values.
                    strSql.AppendLine(string.Format(@"insert into u_plansub(id,code,style_code,clothing_id,
nums,y_nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'{0}',@code,@style_code,'{1}',{2},{2},@j_cost,@j_price,@x_price,@discount,@s_price,@comment);", self.NewId, (item.GetString("clothing_id") ?? "").Replace("'", "''"), item.GetInt32("nums")));
                }
                // A single Execute runs the whole batch with one parameter set. id and style_code
                // are both bound to the style line id, and code is bound to the bill code.
                dbbase.Execute(strSql.ToString(), new
                {
                    id = detailID,
                    code = id,
                    style_code = detailID,
                    boxid = tableObj.GetString("boxid"),
                    style_id = tableObj.GetString("style_id"),
                    x_price = tableObj.GetValue("x_price"),
                    discount = tableObj.GetValue("discount"),
                    s_price = tableObj.GetValue("s_price"),
                    nums = tableObj.GetValue("nums"),
                    j_price = tableObj.GetValue("j_price"),
                    j_cost = tableObj.GetValue("j_cost"),
                    comment = tableObj.GetString("comment")
                });
                // Runs after the batch, inside the same transaction, so it reads the rows just
                // inserted.
                da.updatesummany(dbbase, id);
                dbbase.Commit();
            }
        }

        /// <summary>
        /// Removes one style line (request id) from a bill (request code) and calls updatesummany
        /// in the same transaction, so the bill totals drop with the removed line.
        /// </summary>
        [ApiAttr("business.producejh.sub.del", "删除商品计划单明细表")]
        public void DelSub()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DAPlan da = new DAPlan();
                string styleId = self.Get("id").Value;
                string id = self.Get("code").Value;
                BLFormCheckPublic checkBillStates = new BLFormCheckPublic(self.Params);
                checkBillStates.CheckBillStates(dbbase, id);
                self.CheckStringParams("id", styleId, true, (int)CloudState.InvalidParameter);
                dbbase.BeginTransaction();
                da.delsub(dbbase, styleId, id);
                da.updatesummany(dbbase, id);
                dbbase.Commit();
            }
        }

        /// <summary>
        /// Changes only the prices, discount and comment of one style line; the quantity rows are
        /// left alone. The line id is read from the posted DbObject, while the bill code comes from
        /// the "code" request value.
        /// </summary>
        [ApiAttr("business.producejh.sub.edit", "编辑商品计划单明细")]
        public void EditSub()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DAPlan da = new DAPlan();
                DbObject para = self.GetDbObject;
                string styleId = para.GetString("id");
                string id = self.Get("code").Value;
                BLFormCheckPublic checkBillStates = new BLFormCheckPublic(self.Params);
                checkBillStates.CheckBillStates(dbbase, id);
                var tableObj = new
                {
                    x_price = para.GetValue("x_price"),
                    discount = para.GetValue("discount"),
                    s_price = para.GetValue("s_price"),
                    j_price = para.GetValue("j_price"),
                    j_cost = para.GetValue("j_cost"),
                    comment = para.GetValue("comment")
                };
                self.CheckStringParams("id", styleId, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("单据编号", id, true, (int)CloudState.InvalidParameter);
                // editsub and updatesummany are committed together, so the bill totals are
                // refreshed from the new prices.
                dbbase.BeginTransaction();
                da.editsub(dbbase, tableObj, styleId, id);
                da.updatesummany(dbbase, id);
                dbbase.Commit();
            }
        }

        /// <summary>
        /// Switches on the requested state. EditState does nothing; ChkSure audits; Sure posts
        /// (登账); ReChkSure reverses the audit; ReSure reverses the posting. Any other value falls
        /// through without any action. The bill is loaded once before the switch, so every check
        /// sees the bill as it was before this request.
        /// </summary>
        [ApiAttr("business.producejh.states.edit", "编辑商品计划单状态")]
        public void EditStates()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DbObject para = self.GetDbObject;
                string id = para.GetString("id");
                DateTime date = para.GetDateTime("date");
                string comment = para.GetString("comment");
                int states = para.GetInt32("states");
                self.CheckIntParams("状态", states, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("单据编号", id, true, (int)CloudState.InvalidParameter);
                DAPlan da = new DAPlan();
                Cloud.Public.BusinessLogic.stylematching.BLStyleMatching styleDal = new Cloud.Public.BusinessLogic.stylematching.BLStyleMatching();
                DbObject model = da.getPlan(dbbase, id);
                switch (states)
                {
                    case (int)EnumCheckState.EditState:
                        break;
                    case (int)EnumCheckState.ChkSure:
                        // A date is required only for audit and posting; the two reversing cases
                        // pass date on unchecked.
                        self.CheckDateTimeParams("日期", date, true, (int)CloudState.InvalidParameter);
                        da.check_chksure(dbbase, id);
                        if (model == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        // Guards against auditing the same bill twice.
                        if (model.GetInt32("chk_sure") == (int)EnumChkSuere.Sure)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }
                        // When system parameter P1002034 is on, style matching, price refresh and
                        // the plan summary refresh all run before BeginTransaction below, so they
                        // are outside the audit transaction.
                        if (self.SystemParams.GetBoolean("P1002034"))
                        {
                            styleDal.dpSaveSub(dbbase, self.Params.MenuId, id); 
                            
                            BLStylePriceRefreshPublic stylePricePublicDal = new BLStylePriceRefreshPublic(self.Params);
                            stylePricePublicDal.RefreshPricePublic(dbbase, id, self.Params.MenuId);
                            //刷新统计表
                            BLRefreshSummary refreshSummary = new BLRefreshSummary();
                            refreshSummary.RefreshPlan(dbbase, id);
                        }
                        // The audit itself is done by BLFormSureDomain with EnumFormSureType.Sure,
                        // inside its own transaction.
                        dbbase.BeginTransaction();
                        Cloud.Domain.BusinessLogic.BLFormSureDomain chkSureCommon1 = new Cloud.Domain.BusinessLogic.BLFormSureDomain(self.Params, dbbase);
                        chkSureCommon1.ChkSureProducePlan(EnumFormSureType.Sure, id, date, comment);
                        dbbase.Commit();
                        break;
                    // Posting requires a bill that exists, is not yet posted and is audited,
                    // checked in that order.
                    case (int)EnumCheckState.Sure:
                        self.CheckDateTimeParams("日期", date, true, (int)CloudState.InvalidParameter);
                        if (model == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (model.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }
                        if (model.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }
                        dbbase.BeginTransaction();
                        Cloud.Domain.BusinessLogic.BLFormSureDomain chkSureCommon2 = new Cloud.Domain.BusinessLogic.BLFormSureDomain(self.Params, dbbase);
                        // Posting uses EnumFormSureType.Makeing with the user's date and comment.
                        chkSureCommon2.ChkSureProducePlan(EnumFormSureType.Makeing, id, date, comment);
                        // When P1003022 is on, a make bill is generated from this plan and then
                        // audited and posted, all inside the posting transaction. It therefore
                        // commits at the same time as the plan posting.
                        if (self.SystemParams.GetBoolean("P1003022"))
                        {
                            BLFromRefPubilc refFromDal = new BLFromRefPubilc();
                            // This value is written into the shared self.Params, so it remains set
                            // for the rest of the request, including MakeRefPlan.
                            self.Params.Set("filter_ref_sub", "True");
                            string makeCode = refFromDal.MakeRefPlan(dbbase, id, self);
                            DbObject makeObj = da.GetMake(dbbase, makeCode);
                            da.CheckMakeSub(dbbase, makeCode);

                            if (makeObj == null)
                            {
                                throw new ResultException("此制单不存在，不允许审核！");
                            }
                            // From here on, comment holds this fixed text and is used only for the
                            // make bill steps; the plan posting above already used the user's
                            // comment. The make bill steps use GetDate rather than the request
                            // date.
                            comment = "P1003002自动登账";
                            if (makeObj.GetInt32("chk_sure") == (int)EnumChkSuere.Sure)
                            {
                                throw new ResultException("此单据已审核，不允许再次审核！");
                            }
                            Cloud.Domain.BusinessLogic.BLFormSureDomain chkSureCommon3 = new Cloud.Domain.BusinessLogic.BLFormSureDomain(self.Params, dbbase);
                            chkSureCommon3.ChkSureMake(EnumFormSureType.Sure, makeCode, GetDate, comment);
                            // The make bill is read again so that its sure and chk_sure values
                            // reflect the audit just done before posting is attempted.
                            makeObj = da.GetMake(dbbase, makeCode);
                            if (makeObj.GetInt32("sure") == (int)EnumSure.Sure)
                            {
                                throw new ResultException("此单据已登账，不允许再次登账！");
                            }
                            if (makeObj.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                            {
                                throw new ResultException("此单据没有审核，不允许登账！");
                            }
                            Cloud.Domain.BusinessLogic.BLFormSureDomain chkSureCommon4 = new Cloud.Domain.BusinessLogic.BLFormSureDomain(self.Params, dbbase);
                            chkSureCommon4.ChkSureMake(EnumFormSureType.Makeing, makeCode, GetDate, comment);
                        }
                        dbbase.Commit();
                        break;
                    // A bill can be unaudited only if it is audited and not posted; a posted bill
                    // must be unposted first.
                    case (int)EnumCheckState.ReChkSure:
                        if (model == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (model.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许反审核！");
                        }
                        if (model.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登帐，不允许反审核！");
                        }
                        dbbase.BeginTransaction();
                        Cloud.Domain.BusinessLogic.BLFormSureDomain chkUnSureCommon = new Cloud.Domain.BusinessLogic.BLFormSureDomain(self.Params, dbbase);
                        chkUnSureCommon.ChkSureProducePlan(EnumFormSureType.UnSure, id, date, comment);
                        dbbase.Commit();
                        break;
                    // A bill can be unposted only if it is posted. A true result from CheckMakeUse
                    // also blocks the reversal.
                    case (int)EnumCheckState.ReSure:
                        if (model == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (model.GetInt32("sure") == (int)EnumSure.NoSure)
                        {
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        }
                        //检查源单的制单是否有被引用
                        if (da.CheckMakeUse(dbbase, id))
                        {
                            throw new ResultException("单据已被参照，不允许反登账！");
                        }
                        dbbase.BeginTransaction();
                        Cloud.Domain.BusinessLogic.BLFormSureDomain chkUnSureCommon2 = new Cloud.Domain.BusinessLogic.BLFormSureDomain(self.Params, dbbase);
                        chkUnSureCommon2.ChkSureProducePlan(EnumFormSureType.UnMake, id, date, comment);
                        dbbase.Commit();
                        break;
                }
            }
        }
        /// <summary>
        /// The "id" request value is a JSON array of objects, each carrying an id. Every bill's
        /// state is checked one by one before the transaction opens. All the ids are then passed to
        /// batchdel as one joined string, with "','" as the separator.
        /// </summary>
        [ApiAttr("business.producejh.batch.item.del", "批量删除商品计划单")]
        public void BatchDel()
        {
            using (DbBase dbbase = self.GetDbBase())
            {
                DbArray table = JsonHelper.JsonToDbArray(self.Get("id").Value);
                string ids = sfStringHelper.GetArrayJoinStr(table, "id", "','");
                self.CheckStringParams("单据编号", ids, true, (int)CloudState.InvalidParameter);
                foreach (DbObject item in table)
                {
                    BLFormCheckPublic checkBillStates = new BLFormCheckPublic(self.Params);
                    checkBillStates.CheckBillStates(dbbase, item.GetString("id"));
                }
                DAPlan da = new DAPlan();
                dbbase.BeginTransaction();
                da.batchdel(dbbase, ids);
                dbbase.Commit();
            }
        }
    }
}
