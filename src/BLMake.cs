/*
 * Serves the production make-order API: each public method is registered under an ApiAttr key,
 * reads request values through this.self, opens a DbBase for the call and hands storage work to
 * DAMake. Methods that change an existing order first pass its id to
 * BLFormCheckPublic.CheckBillStates, then write inside a transaction. Detail-line changes also
 * call updatesummany so the header totals follow the lines. EditStates moves an order through
 * check, account, cancel-check and cancel-account steps, each guarded by the stored chk_sure and
 * sure flags. Add returns the code produced by DASystemFormBill.GetID.
 */
using System;
using System.Data;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using BRARINO.Produce.DataAccess;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.stylematching;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.BusinessLogic.tools;





namespace BRARINO.Produce.BusinessLogic
{
    [ApiAttr("生产管理-生产制造单业务")]
    public class BLMake : BaseBusiness
    {
        /// <summary>
        /// Returns the query-screen field list from DAFieldsProduce as JSON; unlike the other
        /// methods it opens no database connection.
        /// </summary>
        [ApiAttr("business.produce.make.qfields.get", "获取单据查询界面字段列表")]
        public CloudDataEntity QueryFields()
        {
            CloudDataEntity dataReturn = new CloudDataEntity();
            DAFieldsProduce daFields = new DAFieldsProduce();
            dataReturn.Data = daFields.GetQueryMakeFields().ModelToJson();
            return dataReturn;
        }

        /// <summary>
        /// Only the page index is read here; every other filter reaches DAMake.query through the
        /// whole Params object. RecordCount is copied separately so the client can page.
        /// </summary>
        [ApiAttr("business.produce.make.page.get", "分页查询生产制造单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity dataReturn = new CloudDataEntity();
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dA = new DAMake();
                DbPageTable page = new DbPageTable();
                page.PageIndex = this.self.Get("pageindex").ToInt32();
                page = dA.query(dbBase, page, this.self.Params);
                dataReturn.Data = page.ToJson();
                dataReturn.RecordCount = page.RecordCount;
            }
            return dataReturn;
        }

        [ApiAttr("business.produce.make.style.get", "查询生产制造单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity dataReturn = new CloudDataEntity();
            using (DbBase dbBase = this.self.GetDbBase())
            {
                // The id is checked with the required flag and ExceptionLevel.Throw, so a failed
                // check raises before querystyle runs.
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("id", id, true, ExceptionLevel.Throw);

                DAMake dA = new DAMake();
                DataTable ds = dA.querystyle(dbBase, id);
                dataReturn.Data = ds.ModelToJson();
            }
            return dataReturn;
        }

        [ApiAttr("business.produce.make.sub.get", "查询生产制造单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity dataReturn = new CloudDataEntity();
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dA = new DAMake();
                // The request's "id" value is treated here as a style id and passed to querysub,
                // not as an order id.
                string style_id = this.self.Get("id").Value;
                this.self.CheckStringParams("款式id", style_id, true, ExceptionLevel.Throw);

                dataReturn.Data = dA.querysub(dbBase, style_id).ModelToJson();

            }
            return dataReturn;
        }

        /// <summary>
        /// Creates a make-order header from the posted JSON object and returns its generated code
        /// rather than its id.
        /// </summary>
        [ApiAttr("business.produce.make.item.add", "新增生产制造单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity dataReturn = new CloudDataEntity();
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dbMake = new DAMake();
                DbObject dbJson = this.self.GetDbObject;

                DASystemFormBill daForm = new DASystemFormBill();
                string idstr = dbJson.GetString("id");

                // print and sure start at 0, while sure_date, sure_user and sure_username are
                // already filled with the current date and user at creation.
                var make = new
                {
                    id = dbJson.GetString("id"),
                    states = dbJson.GetValue("states"),
                    code = daForm.GetID(dbBase, EnumFormType.ft_make, this.self.UserId, idstr),
                    bill = dbJson.GetValue("bill"),
                    cz_id = dbJson.GetValue("cz_id"),
                    cz_code = dbJson.GetValue("cz_code"),
                    selltype = dbJson.GetValue("selltype"),
                    salestype = dbJson.GetValue("salestype"),
                    d_type = dbJson.GetValue("d_type"),
                    merchant_id = dbJson.GetString("merchant_id"),
                    depot_id = dbJson.GetString("depot_id"),
                    supplier_id = dbJson.GetString("supplier_id"),
                    set_date = dbJson.GetValue("set_date"),
                    get_date = dbJson.GetValue("get_date"),
                    add_date = this.self.GetDate,
                    comment = dbJson.GetValue("comment"),
                    print = 0,
                    sure = 0,
                    sure_date = this.self.GetDate,
                    sure_user = this.self.UserId,
                    sure_username = this.self.UserName
                };


                // All three checks raise on failure, so dbMake.add runs only when id, depot and
                // supplier pass.
                this.self.CheckStringParams("单据编号", make.id, true, ExceptionLevel.Throw);
                this.self.CheckStringParams("仓库", make.depot_id, true, ExceptionLevel.Throw);
                this.self.CheckStringParams("供应商", make.supplier_id, true, ExceptionLevel.Throw);

                dbMake.add(dbBase, make);
                dataReturn.Data = make.code;
            }
            return dataReturn;
        }

        /// <summary>
        /// Updates only the editable header fields; the id is kept out of the object and passed to
        /// edit separately as the key.
        /// </summary>
        [ApiAttr("business.produce.make.item.edit", "编辑生产制造单")]
        public void Edit()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dbMake = new DAMake();
                DbObject dbJson = this.self.GetDbObject;
                string id = dbJson.GetString("id");

                BLFormCheckPublic blCheckBill = new BLFormCheckPublic(this.self.Params);
                // The state check runs before anything is read or written, so an order in a
                // non-editable state raises here.
                blCheckBill.CheckBillStates(dbBase, id);

                var make = new
                {
                    bill = dbJson.GetValue("bill"),
                    selltype = dbJson.GetValue("selltype"),
                    salestype = dbJson.GetValue("salestype"),
                    merchant_id = dbJson.GetString("merchant_id"),
                    depot_id = dbJson.GetString("depot_id"),
                    supplier_id = dbJson.GetString("supplier_id"),
                    set_date = dbJson.GetValue("set_date"),
                    get_date = dbJson.GetValue("get_date"),
                    comment = dbJson.GetValue("comment"),
                    edit_date = this.self.GetDate,
                    edit_user = this.self.UserName
                };

                this.self.CheckStringParams("单据编号", dbJson.GetString("id"), true, ExceptionLevel.Throw);
                this.self.CheckStringParams("仓库", make.depot_id, true, ExceptionLevel.Throw);
                this.self.CheckStringParams("供应商", make.supplier_id, true, ExceptionLevel.Throw);

                dbMake.edit(dbBase, make, dbJson.GetString("id"));
            }
        }

        /// <summary>
        /// Deletes a single order after its state check; the deletion itself runs in a transaction
        /// and passes ft_make as the form type.
        /// </summary>
        [ApiAttr("business.produce.make.item.del", "删除生产制造单")]
        public void Del()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {
                string id = this.self.Get("id").Value;
                this.self.CheckStringParams("id", id, true, ExceptionLevel.Throw);

                BLFormCheckPublic blCheckBill = new BLFormCheckPublic(this.self.Params);
                blCheckBill.CheckBillStates(dbBase, id);

                DAMake dbMake = new DAMake();
                DbObject make = dbMake.getMake(dbBase, id);
                dbBase.BeginTransaction();
                dbMake.del(dbBase, id, (int)EnumFormType.ft_make);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Replaces one style detail and all its size lines in one SQL batch: the old style row and
        /// its u_makesub rows are deleted, then the header and one line per data_sub element are
        /// inserted, and totals are refreshed before commit.
        /// </summary>
        [ApiAttr("business.produce.make.sub.save", "保存生产制造单明细表")]
        public void SaveSub()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DbObject objstyle = JsonHelper.JsonToDbObject(this.self.Get("data_style").Value); //款式明细表头信息
                DbArray arrsub = JsonHelper.JsonToDbArray(this.self.Get("data_sub").Value);  //款式明细表体信息  
                string pid = this.self.Get("code").Value;  // 主表ID
                BLFormCheckPublic blCheckBill = new BLFormCheckPublic(this.self.Params);
                // The parent order's state is checked before the ids are validated, so a locked
                // order fails first.
                blCheckBill.CheckBillStates(dbBase, pid);
                string id = objstyle.GetString("id");  //明细ID
                this.self.CheckStringParams("id", pid, true, ExceptionLevel.Throw);
                this.self.CheckStringParams("款式明细", id, true, ExceptionLevel.Throw);

                DAMake dbMake = new DAMake();

                dbBase.BeginTransaction();
                StringBuilder strSql = new StringBuilder();
                // Deleting first lets the same style detail id be saved repeatedly without
                // duplicates; u_makesub rows belong to it through code and style_code.
                strSql.AppendLine("delete from u_makestyle where id=@id;\r\ndelete from u_makesub where code = @code and style_code=@id;");
                strSql.AppendLine("insert into u_makestyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)\r\nvalues(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");
                // Each line gets a fresh NewId, its clothing_id as a literal with single quotes
                // doubled, and nums as an integer. For two data_sub items the batch holds two
                // deletes, one style insert and two line inserts.
                foreach (DbObject item in arrsub)
                {
                    // Price, discount, cost and comment are shared parameters, so every line
                    // copies the style header's values; only id, clothing_id and nums differ per
                    // line.
                    strSql.AppendLine(string.Format(@"insert into u_makesub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'{0}',@code,@style_code,'{1}',{2},@j_cost,@j_price,@x_price,@discount,@s_price,@comment);", this.self.NewId, (item.GetString("clothing_id") ?? "").Replace("'", "''"), item.GetInt32("nums")));
                }


                // One parameter object serves the whole batch; id and style_code both carry the
                // style detail id.
                dbBase.Execute(strSql.ToString(), new
                {
                    id = id,
                    code = pid,
                    style_code = id,
                    boxid = objstyle.GetString("boxid"),
                    style_id = objstyle.GetString("style_id"),
                    x_price = objstyle.GetValue("x_price"),
                    discount = objstyle.GetValue("discount"),
                    s_price = objstyle.GetValue("s_price"),
                    nums = objstyle.GetValue("nums"),
                    j_price = objstyle.GetValue("j_price"),
                    j_cost = objstyle.GetValue("j_cost"),
                    comment = objstyle.GetString("comment")
                });

                // Totals are recomputed inside the same transaction, so they commit together with
                // the new lines.
                dbMake.updatesummany(dbBase, pid);

                dbBase.Commit();
            }
        }

        [ApiAttr("business.produce.make.sub.del", "删除生产制造单明细表")]
        public void DelSub()
        {
            // Deletes one detail by id under order code; delsub and updatesummany share one
            // transaction.
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dbMake = new DAMake();
                string id = this.self.Get("id").Value;
                string code = this.self.Get("code").Value;

                BLFormCheckPublic blCheckBill = new BLFormCheckPublic(this.self.Params);
                // The state check uses the parent code, so lines of a locked order cannot be
                // removed.
                blCheckBill.CheckBillStates(dbBase, code);
                this.self.CheckStringParams("id", id, true, ExceptionLevel.Throw);
                dbBase.BeginTransaction();
                dbMake.delsub(dbBase, id, code);
                dbMake.updatesummany(dbBase, code);
                dbBase.Commit();
            }
        }

        //保存生产制造单明细
        [ApiAttr("business.produce.make.sub.edit", "编辑生产制造单明细")]
        public void EditSub()
        {
            // Changes prices, discount, cost and comment of one style detail. nums is not part of
            // the update, though totals are still refreshed afterwards.
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dbMake = new DAMake();
                DbObject dbJson = this.self.GetDbObject;
                string id = dbJson.GetString("id");
                string code = this.self.Get("code").Value;

                BLFormCheckPublic blCheckBill = new BLFormCheckPublic(this.self.Params);
                blCheckBill.CheckBillStates(dbBase, code);

                var makeStyle = new
                {
                    x_price = dbJson.GetValue("x_price"),
                    discount = dbJson.GetValue("discount"),
                    s_price = dbJson.GetValue("s_price"),
                    j_price = dbJson.GetValue("j_price"),
                    j_cost = dbJson.GetValue("j_cost"),
                    comment = dbJson.GetValue("comment")
                };

                this.self.CheckStringParams("id", id, true, ExceptionLevel.Throw);
                this.self.CheckStringParams("单据编号", code, true, ExceptionLevel.Throw);
                dbBase.BeginTransaction();

                dbMake.editsub(dbBase, makeStyle, id, code);
                dbMake.updatesummany(dbBase, code);
                dbBase.Commit();
            }

        }


        /// <summary>
        /// Applies the state transition named by "states". The order is loaded once before the
        /// switch, and every branch tests that loaded row.
        /// </summary>
        [ApiAttr("business.produce.make.states.edit", "编辑生产制造单状态")]
        public void EditStates()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DbObject dbJson = this.self.GetDbObject;
                string id = dbJson.GetString("id");
                DateTime date = dbJson.GetDateTime("date");
                string comment = dbJson.GetString("comment");
                int states = dbJson.GetInt32("states");

                // states is checked as a required integer and id as a required string before any
                // state logic runs.
                this.self.CheckIntParams("状态", states, true, ExceptionLevel.Throw);
                this.self.CheckStringParams("id", id, true, ExceptionLevel.Throw);

                DAMake dbMake = new DAMake();
                DbObject make = dbMake.getMake(dbBase, id);
                switch (states)
                {
                    // EditState is accepted but changes nothing.
                    case (int)EnumCheckState.EditState:
                        break;
                    // Check: the date is required; the order must exist and not already be
                    // checked.
                    case (int)EnumCheckState.ChkSure:

                        this.self.CheckDateTimeParams("日期", date, true, ExceptionLevel.Throw);

                        dbMake.check_chksure(dbBase, id);
                        if (make == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        else if (make.GetInt32("chk_sure") == (int)EnumChkSuere.Sure)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }

                        //系统参数（款式明细保存时，做款式配色尺码处理）
                        if (this.self.SystemParams.GetBoolean("P1002034"))
                        {
                            BLStyleMatching blStyleMatching = new BLStyleMatching();
                            blStyleMatching.dpSaveSub(dbBase, this.self.Params.MenuId, id);
                            BLStylePriceRefreshPublic stylePriceRefresh = new BLStylePriceRefreshPublic(this.self.Params);
                            stylePriceRefresh.RefreshPricePublic(dbBase, id, this.self.Params.MenuId);
                            BLRefreshSummary blRefreshSummary = new BLRefreshSummary();
                            blRefreshSummary.RefreshMake(dbBase, id);
                        }
                        dbBase.BeginTransaction();
                        //添加创建审核人
                        BLFormSureDomain bLFormDomain = new BLFormSureDomain(this.self.Params, dbBase);
                        bLFormDomain.ChkSureMake(EnumFormSureType.FormSure, id, date, comment);

                        dbBase.Commit();
                        break;
                    // Account: checks run in this order, missing order, already accounted, then
                    // not yet checked.
                    case (int)EnumCheckState.Sure:

                        this.self.CheckDateTimeParams("日期", date, true, ExceptionLevel.Throw);

                        if (make == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        else if (make.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }
                        else if (make.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }
                        // The account record and the optional indent-plan reference are written in
                        // one transaction.
                        dbBase.BeginTransaction();
                        BLFormSureDomain bLFormSureDomain = new BLFormSureDomain(this.self.Params, dbBase);
                        bLFormSureDomain.ChkSureMake(EnumFormSureType.FormAccount, id, date, comment);


                        //系统参数（参照指令单，过滤明细）
                        if (this.self.SystemParams.GetBoolean("P1003017"))
                        {
                            // filter_ref_sub is set in Params before IndentplanRefMake is called,
                            // so that call receives it; the new id is generated for the reference
                            // it creates.
                            this.self.Params.Set("filter_ref_sub", "True", CloudDataType.EditText);
                            string newid = this.self.NewId;

                            BLFromRefPubilc blfromref = new BLFromRefPubilc();
                            blfromref.IndentplanRefMake(dbBase, newid, id, this.self);
                        }
                        dbBase.Commit();

                        // When P1022055 is on, the order id is posted to the purchase sync API
                        // only after commit, so the sync sees the committed state.
                        if (this.self.SystemParams.GetBoolean("P1022055"))
                        {
                            PostHelper posthelper = new PostHelper();
                            posthelper.AddItem("id", make.GetString("id"));
                            posthelper.Invoke(this.self, "business.make.datasync.purchase");
                        }
                        break;
                    // Cancel check: allowed only when the order is checked and not yet accounted.
                    case (int)EnumCheckState.ReChkSure:
                        if (make == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        else if (make.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许反审核！");
                        }
                        else if (make.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登帐，不允许反审核！");
                        }
                        dbBase.BeginTransaction();
                        BLFormSureDomain BLFormSureDomain = new BLFormSureDomain(this.self.Params, dbBase);
                        BLFormSureDomain.ChkSureMake(EnumFormSureType.FormCancelSure, id, date, comment);
                        dbBase.Commit();
                        break;
                    // Cancel account: refused when the order is not accounted or when a
                    // u_plansked, u_indepotplan or u_outdepotplan row has cz_id equal to this id.
                    case (int)EnumCheckState.ReSure:
                        if (make == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        else if (make.GetInt32("sure") == (int)EnumSure.NoSure)
                        {
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        }
                        else if (dbBase.ExistsSql(@"SELECT 1 FROM dbo.u_plansked a WHERE a.cz_id=@id", new { id = id }))
                        {
                            throw new ResultException("单据已被参照，不允许反登账！");
                        }
                        else if (dbBase.ExistsSql(@"SELECT 1 FROM dbo.u_indepotplan a WHERE a.cz_id=@id", new { id = id }))
                        {
                            throw new ResultException("单据已被参照，不允许反登账！");
                        }
                        else if (dbBase.ExistsSql(@"SELECT 1 FROM dbo.u_outdepotplan a WHERE a.cz_id=@id", new { id = id }))
                        {
                            throw new ResultException("单据已被参照，不允许反登账！");
                        }

                        dbBase.BeginTransaction();
                        BLFormSureDomain blFormDomain = new BLFormSureDomain(this.self.Params, dbBase);
                        blFormDomain.ChkSureMake(EnumFormSureType.FormCancelAccount, id, date, comment);
                        dbBase.Commit();

                        // The cancel counterpart of the sync post runs after the commit, under the
                        // same P1022055 switch.
                        if (this.self.SystemParams.GetBoolean("P1022055"))
                        {
                            PostHelper posthelper = new PostHelper();
                            posthelper.AddItem("id", make.GetString("id"));
                            posthelper.Invoke(this.self, "business.make.datasync.purchase.cancel");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// "id" holds a JSON array of objects with an id property. The ids are joined with ',' and
        /// their quotes doubled, so [{"id":"A"},{"id":"B'1"}] gives A','B''1 for batchdel. An empty
        /// array yields an empty string for the required check.
        /// </summary>
        [ApiAttr("business.produce.make.batch.item.del", "批量删除生产制造单")]
        public void BatchDel()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DbArray dbJson = JsonHelper.JsonToDbArray(this.self.Get("id").Value);
                StringBuilder sbId = new StringBuilder();
                foreach (DbObject item in dbJson)
                {
                    if (sbId.Length > 0)
                    {
                        sbId.Append("','");
                    }
                    sbId.Append((item.GetString("id") ?? "").Replace("'", "''"));
                }
                string id = sbId.ToString();
                this.self.CheckStringParams("单据编号", id, true, ExceptionLevel.Throw);

                // Each order is state-checked before the transaction begins, so one locked order
                // stops the whole batch before anything is deleted.
                foreach (DbObject obj in dbJson)
                {
                    BLFormCheckPublic blCheckBill = new BLFormCheckPublic(this.self.Params);
                    blCheckBill.CheckBillStates(dbBase, obj.GetString("id"));
                }

                DAMake dbMake = new DAMake();

                dbBase.BeginTransaction();
                dbMake.batchdel(dbBase, id, (int)EnumFormType.ft_make);
                dbBase.Commit();
            }
        }

        /// <summary>
        /// Returns the arrival-date rows that DAMake.edit_date builds from id and Params,
        /// serialized with ModelTofastJSON.
        /// </summary>
        [ApiAttr("business.produce.make.batch.Editdate", "设置到货日期")]
        public CloudDataEntity Editdate()
        {
            CloudDataEntity dataReturn = new CloudDataEntity();
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dbMake = new DAMake();
                string id = this.self.Get("id").Value;
                DbArray dbArray = dbMake.edit_date(dbBase, id, this.self.Params);
                dataReturn.Data = dbArray.ModelTofastJSON<DbArray>();
            }
            return dataReturn;
        }
        /// <summary>
        /// Forwards id, date, isall and boxid as raw strings to updateedit_date; how isall and
        /// boxid narrow the update is decided there.
        /// </summary>
        [ApiAttr("business.produce.make.batch.Editdate.edit", "编辑到货日期")]
        public void Editdate_edit()
        {
            using (DbBase dbBase = this.self.GetDbBase())
            {
                DAMake dbMake = new DAMake();
                string id = this.self.Get("id").Value;
                string date = this.self.Get("date").Value;
                string isall = this.self.Get("isall").Value;
                string boxid = this.self.Get("boxid").Value;
                dbMake.updateedit_date(dbBase, id, date, isall, boxid, this.self.Params);
                dbBase.Commit();
            }
        }

    }
}
