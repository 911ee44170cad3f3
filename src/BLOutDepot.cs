/*
 * Serves the API endpoints for defective-goods return-to-factory bills. It covers paged lists,
 * header add, edit and delete, style and detail rows, state transitions, the review (fh) flag and
 * review-time price changes. Each endpoint reads request values through self, opens a DbBase in a
 * using block and hands the SQL work to DAOutDepot. Writes first pass a guard: the shared
 * bill-state check, or for review actions an existence check plus a depot lock check. Multi-step
 * writes run between BeginTransaction and Commit, and detail changes end with updatesummany so the
 * header totals match the rows.
 */
using System;
using System.Linq;
using System.Text;

using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;

using Cloud.DataService.BusinessLogic;

using Cloud.Domain.BusinessLogic;

using Cloud.Public.DataAccess.fields;

using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.form;
using BRARINO.Produce.DataAccess;



namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// 次品退厂业务处理
    /// </summary>
    [ApiAttr("次品退厂业务处理")]
    public class BLOutDepot : BaseBusiness
    {
        /// <summary>
        /// 分页
        /// </summary>
        [ApiAttr("business.producetc.fhdata.page.get", "分页待复核的退厂单")]
        public CloudDataEntity QueryfhData()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbase = self.GetDbBase())
            {
                var dao = new DAOutDepot();

                // The page index comes from the pageindex parameter, and query2 receives the whole
                // parameter set. The returned page table supplies both the JSON rows and the total
                // count used for paging.
                DbPageTable mst = new DbPageTable { PageIndex = self.Get("pageindex").ToInt32() };
                mst = dao.query2(dbase, mst, self.Params);
                entity.Data = mst.ToJson();
                entity.RecordCount = mst.RecordCount;
            }

            return entity;
        }

        /// <summary>
        /// 复核
        /// </summary>
        [ApiAttr("business.producetc.fhdata.states.edit", "待复核的退厂单状态修改")]
        public void FhDataStatesEdit()
        {
            var id = self.Get("id").Value;
            // The id must pass the string check before any connection is opened.
            self.CheckStringParams("单据编号", id);
            using (DbBase dbase = self.GetDbBase())
            {
                var dao = new DAOutDepot();
                var data = dao.getItem(dbase, id);
                // The guards run in order: the bill must exist, it must not be in the
                // EnumSure.NoSure state, and its depot must not be locked.
                if (data.IsEmpty())
                    throw new ResultException("单据不存在，不允许此操作！");

                if (data.GetInt32("sure") == (int)EnumSure.NoSure)
                    throw new ResultException("单据没有登帐，不允许此操作！");

                BLFormCheckDomain blDepotLock = new BLFormCheckDomain();
                // CheckDepotLock is keyed on the bill's depot_id and its sure_date, so the lock is
                // judged against the date the bill was posted, not today.
                if (blDepotLock.CheckDepotLock(dbase, data.GetString("depot_id"), data.GetDateTime("sure_date")))
                    throw new ResultException("收货地已锁帐，不允许此操作！");

                // The states parameter is written into fh as sent, together with the current time
                // and user, matched on id.
                dao.updateItem(dbase, new
                {
                    fh = self.Get("states").AsInt32,
                    fhdate = self.GetDate,
                    fh_with = self.UserName
                },
                new
                {
                    id = id
                }
                );

            }

        }

        /// <summary>
        /// 复核单据的款式数据
        /// </summary>
        [ApiAttr("business.producetc.fhdata.sub.get", "获取复核退厂单明细")]
        public CloudDataEntity GetfhDataSub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbase = self.GetDbBase())
            {
                var dao = new BRARINO.Produce.DataAccess.DAOutDepot();

                string id = self.Get("id").Value;
                // The header is loaded only to reject unknown ids; the returned rows come from
                // getOutdepotSub.
                DbObject datah = dao.getItem(dbase, id);
                if (datah.IsEmpty())
                    throw new ResultException("单据不存在，不允许此操作！");
                entity.Data = JsonHelper.ModelToJson(dao.getOutdepotSub(dbase, id));
            }

            return entity;
        }

        /// <summary>
        /// 复核调价
        /// </summary>
        [ApiAttr("business.producetc.fhdata.price.edit", "复核单据修改价格")]
        public CloudDataEntity FhOutdepotPriceEdit()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbase = self.GetDbBase())
            {
                var dao = new BRARINO.Produce.DataAccess.DAOutDepot();

                var id = self.Get("id").Value;
                // Unlike FhDataStatesEdit, there is no sure check here; only existence and the
                // depot lock gate the price change.
                DbObject datah = dao.getItem(dbase, id);
                if (datah.IsEmpty())
                    throw new ResultException("单据不存在，不允许此操作！");

                //判断收货地锁帐锁帐
                BLFormCheckDomain blDepotLock = new BLFormCheckDomain();
                if (blDepotLock.CheckDepotLock(dbase, datah.GetString("depot_id"), datah.GetDateTime("sure_date")))
                    throw new ResultException("收货地已锁帐，不允许此操作！");               

                // Each array element is one style row with the new prices (x_price, discount,
                // s_price) and the log_ values sent alongside them.
                DbArray arr = self.GetDbArray;
                dbase.BeginTransaction();
                // One self_guid is shared by every row inserted in this call, so
                // update_u_finan_price can pick out exactly this batch of edits for the bill.
                var self_guid = self.NewId;
                foreach (DbObject item in arr)
                {
                    // Each edit row gets its own new id and records outdepotstyle_id from the
                    // element's id, plus the editing user and time.
                    dao.insertEdit(dbase, new
                    {
                        id = self.NewId,
                        self_guid = self_guid,
                        code = item.GetString("code"),
                        outdepotstyle_id = item.GetString("id"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price"),
                        nums = item.GetValue("nums"),
                        log_x_price = item.GetValue("log_x_price"),
                        log_discount = item.GetValue("log_discount"),
                        log_s_price = item.GetValue("log_s_price"),
                        fydate = self.GetDate,
                        fy_with = self.UserName
                    });
                }

                // The batch is applied to the bill and its summary refreshed inside the same
                // transaction as the inserts, so a failure before Commit leaves none of them in
                // place.
                dao.update_u_finan_price(dbase, self_guid, id);
                BLRefreshSummary refreshSummary = new BLRefreshSummary();
                refreshSummary.RefreshOutdepot(dbase, id);
                dbase.Commit();

                // main_data must arrive as an object; its selltype is written back to the
                // u_outdepot header row for this id.
                DbObject main_data = self.Get("main_data").AsDbObject;
                self.TableUpdate(dbase, "u_outdepot", new { selltype = main_data.GetString("selltype") }, new { id = id }); //必须更新main数据(dismain_data),表明指rt_outdepot已被修改，刷新缓存

                // The header is reloaded after the writes, so the caller receives the values as
                // refreshed.
                entity.Data = JsonHelper.ModelToJson(dao.getItem(dbase, id));
            }


            return entity;
        }

        /// <summary>
        /// 获取字段列表
        /// </summary>
        [ApiAttr("business.producetc.qfields.get", "获取退厂单查询字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            CloudDataEntity entity = new CloudDataEntity();
            // No connection is opened here; the field list comes straight from DAFieldsProduce.
            var dao = new DAFieldsProduce();


            entity.Data = JsonHelper.ModelToJson(dao.GetQueryOutdepotFields());

            return entity;

        }

        /// <summary>
        /// 分页
        /// </summary>
        [ApiAttr("business.producetc.page.get", "分页查询退厂单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbase = self.GetDbBase())
            {
                var dao = new DAOutDepot();

                // Same paging flow as QueryfhData, but through dao.query, which serves the general
                // bill list rather than the review list.
                DbPageTable mst = new DbPageTable { PageIndex = self.Get("pageindex").ToInt32() };
                mst = dao.query(dbase, mst, self.Params);
                entity.Data = mst.ToJson();
                entity.RecordCount = mst.RecordCount;
            }

            return entity;
        }

        [ApiAttr("business.producetc.style.get", "查询退厂单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbase = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                // The id is the bill id; querystyle returns that bill's style rows.
                self.CheckStringParams("id", id);
                var dao = new DAOutDepot();
                var dt = dao.querystyle(dbase, id);
                entity.Data = JsonHelper.ModelToJson(dt);
            }
            return entity;
        }

        [ApiAttr("business.producetc.sub.get", "查询退厂单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase dbase = self.GetDbBase())
            {
                var dao = new DAOutDepot();
                var id = self.Get("id").Value;
                // The validation message labels this id as a style id, and querysub returns the
                // detail rows for it.
                self.CheckStringParams("款式id", id);
                entity.Data = JsonHelper.ModelToJson(dao.querysub(dbase, id));
            }
            return entity;
        }


        /// <summary>
        /// 添加
        /// </summary>
        [ApiAttr("business.producetc.item.add", "新增退厂单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity entity = new CloudDataEntity();
            using (DbBase conn = self.GetDbBase())
            {
                var dao = new BRARINO.Produce.DataAccess.DAOutDepot();
                DbObject self_data = self.GetDbObject;
                //获取单据编号
                DASystemFormBill dabill = new DASystemFormBill();
                // GetID is called while the object is being built, so a number is requested before
                // the id, depot and supplier checks below run.
                var item = new
                {
                    id = self_data.GetString("id"),
                    states = self_data.GetValue("states"),
                    code = dabill.GetID(conn, EnumFormType.退厂单, self.UserId, self_data.GetString("id")),
                    bill = self_data.GetValue("bill"),
                    cz_id = self_data.GetValue("cz_id"),
                    cz_code = self_data.GetValue("cz_code"),
                    selltype = self_data.GetValue("selltype"),
                    salestype = self_data.GetValue("salestype"),
                    d_type = self_data.GetValue("d_type"),
                    merchant_id = self_data.GetString("merchant_id"),
                    depot_id = self_data.GetString("depot_id"),
                    supplier_id = self_data.GetString("supplier_id"),
                    set_date = self_data.GetValue("set_date"),
                    get_date = self_data.GetValue("get_date"),
                    make = self.GetDate,
                    comment = self_data.GetValue("comment"),
                    fh = 0,
                    fs = 0,
                    sure = 0,
                    mdate = self.GetDate,
                    with_guid = self.UserId,
                    with_name = self.UserName
                };

                self.CheckStringParams("id", item.id);
                self.CheckStringParams("仓库", item.depot_id);
                self.CheckStringParams("供应商", item.supplier_id);

                dao.add(conn, item);
                // Only the generated bill number is returned, for the caller to display or reuse.
                entity.Data = item.code;
            }
            return entity;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        [ApiAttr("business.producetc.item.edit", "编辑退厂单")]
        public void Edit()
        {
            using (DbBase conn = self.GetDbBase())
            {
                var dao = new BRARINO.Produce.DataAccess.DAOutDepot();
                DbObject self_data = self.GetDbObject;
                var id = self_data.GetString("id");
                //主表判断
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                // The shared state check runs against the stored bill before anything is built or
                // written.
                blStatesCheck.CheckBillStates(conn, id);

                // Only these header columns are handed to dao.edit; code, states, the cz fields,
                // d_type and the fh/fs/sure flags are not part of the update object.
                var item = new
                {
                    bill = self_data.GetValue("bill"),
                    selltype = self_data.GetValue("selltype"),
                    salestype = self_data.GetValue("salestype"),
                    merchant_id = self_data.GetString("merchant_id"),
                    depot_id = self_data.GetString("depot_id"),
                    supplier_id = self_data.GetString("supplier_id"),
                    set_date = self_data.GetValue("set_date"),
                    get_date = self_data.GetValue("get_date"),
                    comment = self_data.GetValue("comment"),
                    mdate = self.GetDate,
                    with_name = self.UserName
                };

                self.CheckStringParams("id", self_data.GetString("id"));
                self.CheckStringParams("仓库", item.depot_id);
                self.CheckStringParams("供应商", item.supplier_id);
                dao.edit(conn, item, self_data.GetString("id"));
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        [ApiAttr("business.producetc.item.del", "删除退厂单")]
        public void Del()
        {
            using (DbBase conn = self.GetDbBase())
            {
                var id = self.Get("id").Value;
                self.CheckStringParams("id", id);

                //主表判断
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                blStatesCheck.CheckBillStates(conn, id);
                DAOutDepot dao = new DAOutDepot();
                // The header is read before deletion so its code can still be written to the log
                // afterwards.
                DbObject main_data = dao.getItem(conn, id);
                conn.BeginTransaction();

                // The form type is passed so the DAO can clear rows tied to this form type along
                // with the bill.
                dao.del(conn, id, (int)EnumFormType.退厂单);

                //联动盒码单数据
                BLFormTmBoxPublic blTmBox = new BLFormTmBoxPublic();
                // Box-code data linked to the bill is removed in the same transaction as the bill
                // itself.
                blTmBox.Del(conn, id);
                //记日志
                LogHelper2.Add(self.UserName, self.MenuId, EnumLogType2.Delete, id, main_data.GetString("code"), self.GetDate, "", "");
                conn.Commit();
            }

        }

        /// <summary>
        /// 保存
        /// </summary>
        [ApiAttr("business.producetc.sub.save", "保存退厂单明细表")]
        public void SaveSub()
        {
            using (DbBase conn = self.GetDbBase())
            {
                // data_style is a single style row and data_sub its size/colour rows, both sent as
                // JSON strings.
                DbObject data_style = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                DbArray data_sub = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);

                var code = self.Get("code").Value;
                //主表判断
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                // Here the code parameter carries the bill id, and the state check is keyed on it.
                blStatesCheck.CheckBillStates(conn, code);
                //保存时号码，可以重新输入
                string styleguid = data_style.GetString("id");
                self.CheckStringParams("id", code);
                self.CheckStringParams("款式明细", styleguid);

                var dao = new DAOutDepot();
                conn.BeginTransaction();
                StringBuilder sbSql = new StringBuilder();
                // Saving a style replaces it: the old style row and its detail rows are deleted,
                // then reinserted. For example, a style with 3 detail rows becomes one delete
                // batch, 1 style insert and 3 detail inserts, all sent in one Execute.
                sbSql.AppendLine(@"
delete from u_outdepotstyle where id=@id;
delete from u_outdepotsub where code = @code and style_code=@id;");
                sbSql.AppendLine(@"insert into u_outdepotstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");

                foreach (DbObject sub in data_sub)
                {
                    // A clothing_id of "0" or empty means the item number was not resolved; the
                    // not-found message goes through ShowRaiseMessage.
                    if (sub.GetString("clothing_id").Equals("0") || sub.GetString("clothing_id").Equals(""))
                    {
                      self.ShowRaiseMessage("未找到此货号，请重新输入！");
                    }
                    
                   
                    // The row id, clothing_id and nums are formatted into the text; quotes in
                    // clothing_id are doubled so the value stays inside its literal, and nums goes
                    // through GetInt32. The remaining columns are bound parameters taken from
                    // data_style, so every detail row carries the style's prices and comment.
                    sbSql.AppendLine(string.Format(@"insert into u_outdepotsub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'{0}',@code,@style_code,'{1}',{2},@j_cost,@j_price,@x_price,@discount,@s_price,@comment);",
                        self.NewId,
                        sub.GetString("clothing_id").Replace("'", "''"),
                        sub.GetInt32("nums")));
                }




                // id and style_code are both bound to styleguid, which links the detail rows to
                // the style row inserted above.
                conn.Execute(sbSql.ToString(), new
                {
                    id = styleguid,
                    code = code,
                    style_code = styleguid,
                    boxid = data_style.GetString("boxid"),
                    style_id = data_style.GetString("style_id"),
                    x_price = data_style.GetValue("x_price"),
                    discount = data_style.GetValue("discount"),
                    s_price = data_style.GetValue("s_price"),
                    nums = data_style.GetValue("nums"),
                    j_price = data_style.GetValue("j_price"),
                    j_cost = data_style.GetValue("j_cost"),
                    comment = data_style.GetString("comment"),
                });

                //刷新表头
                dao.updatesummany(conn, code);

                conn.Commit();
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        [ApiAttr("business.producetc.sub.del", "删除退厂单明细表")]
        public void DelSub()
        {
            using (DbBase conn = self.GetDbBase())
            {
                var dao = new BRARINO.Produce.DataAccess.DAOutDepot();
                var id = self.Get("id").Value;
                var code = self.Get("code").Value;

                //主表判断
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                // The bill-state check is keyed on code; the detail id is validated afterwards.
                blStatesCheck.CheckBillStates(conn, code);
                self.CheckStringParams("id", id);

                conn.BeginTransaction();
                // The order is form list rows, then detail rows, then the header summary, all in
                // one transaction.
                dao.delformlist(conn, id, code);
                dao.delsub(conn, id, code);
                dao.updatesummany(conn, code);
                conn.Commit();
            }
        }

        /// <summary>
        /// 编辑款式
        /// </summary>
        [ApiAttr("business.producetc.sub.edit", "编辑退厂单明细")]
        public void EditSub()
        {
            using (DbBase conn = self.GetDbBase())
            {
                var dao = new BRARINO.Produce.DataAccess.DAOutDepot();
                DbObject self_data = self.GetDbObject;
                var id = self_data.GetString("id");
                var code = self.Get("code").Value;

                //主表判断
                BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                blStatesCheck.CheckBillStates(conn, code);

                // Only prices, costs and comment can change here; quantities are handled through
                // SaveSub.
                var item = new
                {
                    x_price = self_data.GetValue("x_price"),
                    discount = self_data.GetValue("discount"),
                    s_price = self_data.GetValue("s_price"),
                    j_price = self_data.GetValue("j_price"),
                    j_cost = self_data.GetValue("j_cost"),
                    comment = self_data.GetValue("comment")
                };
                self.CheckStringParams("id", id);
                self.CheckStringParams("单据编号", code);

                conn.BeginTransaction();
                // editsub matches on both the style id and the bill code, and the header summary
                // is refreshed right after.
                dao.editsub(conn, item, id, code);
                dao.updatesummany(conn, code);
                conn.Commit();
            }
        }

        /// <summary>
        /// 编辑状态
        /// </summary>
        [ApiAttr("business.producetc.states.edit", "编辑退厂单状态")]
        public void EditStates()
        {
            using (DbBase conn = self.GetDbBase())
            {
                var self_data = self.GetDbObject;
                var id = self_data.GetString("id");
                var date = self_data.GetDateTime("date");
                var comment = self_data.GetString("comment");
                int states = self_data.GetInt32("states");

                // The state integer and the id are both validated before the transaction opens.
                self.CheckIntParams("状态", states);
                self.CheckStringParams("id", id);
                conn.BeginTransaction();
                DSOutdepot ds = new DSOutdepot(self.Params);
                // The requested state picks one DSOutdepot operation. ChkSure and Sure also take
                // the date and comment, while the two reversals take only the id. EditState, or
                // any value not listed, runs no operation and commits an empty transaction.
                switch (states)
                {
                    case (int)EnumCheckState.EditState:
                        break;
                    case (int)EnumCheckState.ChkSure:
                        ds.Chksure(conn, id, date, comment);
                        break;
                    case (int)EnumCheckState.Sure:
                        ds.Sure(conn, id, date, comment);
                        break;
                    case (int)EnumCheckState.ReChkSure:
                        ds.UnChksure(conn, id);
                        break;
                    case (int)EnumCheckState.ReSure:
                        ds.Unsure(conn, id);
                        break;
                }

                conn.Commit();
            }

        }

        /// <summary>
        /// 批量删除
        /// </summary>
        [ApiAttr("business.producetc.batch.item.del", "批量删除退厂单")]
        public void BatchDel()
        {
            using (DbBase conn = self.GetDbBase())
            {
                // The id parameter is a JSON array of objects, each with an id field.
                DbArray ids = JsonHelper.JsonToDbArray(self.Get("id").Value);
                var idstr = JoinIdList(ids);
                // The joined string must pass the string check, so an empty array is rejected
                // before any bill is examined.
                self.CheckStringParams("单据编号", idstr);

                //主表判断
                foreach (DbObject item in ids)
                {
                    BLFormCheckPublic blStatesCheck = new BLFormCheckPublic(self.Params);
                    blStatesCheck.CheckBillStates(conn, item.GetString("id"));
                }
                var dao = new BRARINO.Produce.DataAccess.DAOutDepot();
                conn.BeginTransaction();

                // batchdel receives the pre-joined id string rather than the array.
                dao.batchdel(conn, idstr, (int)EnumFormType.退厂单);
                //联动盒码单数据
                BLFormTmBoxPublic blTmBox = new BLFormTmBoxPublic();
                // Box-code data for all the listed bills is removed within the same transaction.
                blTmBox.BatchDel(conn, idstr);

                conn.Commit();
            }

        }

        /// <summary>
        /// Joins the ids with ',' between them and doubles any quote inside an id. For example, ids
        /// A and B'C give A','B''C, with no leading or trailing quote. An empty array yields an
        /// empty string.
        /// </summary>
        private static string JoinIdList(DbArray ids)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (DbObject item in ids)
            {
                if (!first)
                    sb.Append("','");
                sb.Append(item.GetString("id").Replace("'", "''"));
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 检查款式供应商是否与单据一致
        /// </summary>
        [ApiAttr("business.producetc.stylesupp.sub.check", "检查款式供应商是否与单据一致")]
        public CloudDataEntity CheckStyleSupplier()
        {
            CloudDataEntity entity = new CloudDataEntity();
            var code = self.Get("id").Value;
            self.CheckStringParams("单据编号", code);
            using (DbBase dbase = self.GetDbBase())
            {
                var dao = new DAOutDepot();
                // queryStyleSupplier returns the style rows of this bill whose supplier is flagged
                // by the query.
                DbArray arr = dao.queryStyleSupplier(dbase,code);
                // A non-empty result sets Tag to -1 and returns the rows; otherwise the entity
                // keeps its default Tag and carries no data.
                if (!arr.IsEmpty())
                {
                    entity.Tag =-1;
                    entity.Data = JsonHelper.ModelToJson(arr);
                }
            }
            return entity;

        }
      
    }
}
