/*
 * Serves the arrival-notice bill endpoints: the header query, add, edit and delete, the style and
 * item detail rows, state changes and batch delete. Each endpoint opens a DbBase from self, reads
 * request values from self.Params or the posted object, checks them, and hands the database work
 * to DAInDepotPlan. Methods that change an existing bill first run
 * BLFormCheckPublic.CheckBillStates on it. Multi-step writes run between BeginTransaction and
 * Commit on one DbBase, so detail rows and the updatesummany call change together. State
 * transitions go to BLFormSureDomain after guards on the stored chk_sure and sure flags.
 */
using System;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.BusinessLogic.form;
using Cloud.Domain.BusinessLogic;
using System.Data;
using Cloud.Public.BusinessLogic.refbill;

namespace BRARINO.Produce.BusinessLogic
{
    [ApiAttr("到货通知单业务处理")]
    public class BLInDepotPlan : BaseBusiness
    {
        /// <summary>
        /// Opens no database connection; the field list comes straight from DAFieldsProduce and is
        /// returned as JSON.
        /// </summary>
        [ApiAttr("business.producerz.qfields.get", "获取到货通知单查询字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            CloudDataEntity result = new CloudDataEntity();

            DAFieldsProduce fp = new DAFieldsProduce();
            result.Data = fp.GetQueryIndepotPlanFields().ModelToJson();

            return result;
        }

        [ApiAttr("business.producerz.page.get", "分页查询到货通知单")]
        public CloudDataEntity Query()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAInDepotPlan da = new DAInDepotPlan();

                // Only the page index is set here, from the pageindex parameter. The whole
                // parameter set goes to da.query, which returns the filled page, and its
                // RecordCount is copied into the result.
                DbPageTable page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();

                page = da.query(db, page, self.Params);

                result.Data = page.ToJson();
                result.RecordCount = page.RecordCount;
            }

            return result;
        }

        [ApiAttr("business.producerz.style.get", "查询到货通知单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                // The id is checked before the query, and the DataTable from querystyle is
                // serialized as it is.
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id);

                DAInDepotPlan da = new DAInDepotPlan();
                DataTable dt = da.querystyle(db, id);
                result.Data = dt.ModelToJson();
            }

            return result;
        }

        [ApiAttr("business.producerz.sub.get", "查询到货通知单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAInDepotPlan da = new DAInDepotPlan();
                string id = self.Get("id").Value;
                // The check is labelled as a style id, and the same value is the key passed to
                // querysub, whose rows are returned as JSON.
                self.CheckStringParams("款式id", id);

                result.Data = da.querysub(db, id).ModelToJson();
            }

            return result;
        }

        [ApiAttr("business.producerz.item.add", "新增到货通知单")]
        public CloudDataEntity Add()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAInDepotPlan da = new DAInDepotPlan();
                DbObject obj = self.GetDbObject;

                // A new bill starts with chk_sure, sure and print at 0. The audit fields sfver,
                // sfuser and sfuser_name come from the caller's session, not the posted object.
                // The client supplies the id, while code is a separate number from
                // DASystemFormBill.GetID for the FWldEst form type; that call runs while the model
                // is built, before the checks below.
                var model = new
                {
                    id = obj.GetString("id"),
                    states = obj.GetValue("states"),
                    code = new DASystemFormBill().GetID(db, EnumFormType.FWldEst, self.UserId, obj.GetString("id")),
                    bill = obj.GetValue("bill"),
                    cz_id = obj.GetValue("cz_id"),
                    cz_code = obj.GetValue("cz_code"),
                    selltype = obj.GetValue("selltype"),
                    salestype = obj.GetValue("salestype"),
                    d_type = obj.GetValue("d_type"),
                    merchant_id = obj.GetString("merchant_id"),
                    depot_id = obj.GetString("depot_id"),
                    supplier_id = obj.GetString("supplier_id"),
                    set_date = obj.GetValue("set_date"),
                    get_date = obj.GetValue("get_date"),
                    check_id = self.GetDate,
                    comment = obj.GetValue("comment"),
                    chk_sure = 0,
                    sure = 0,
                    print = 0,
                    sfver = self.GetDate,
                    sfuser = self.UserId,
                    sfuser_name = self.UserName
                };

                self.CheckStringParams("id", model.id);
                self.CheckStringParams("仓库", model.depot_id);
                self.CheckStringParams("供应商", model.supplier_id);

                da.add(db, model);
                // The generated code, not the id, is returned.
                result.Data = model.code;
            }

            return result;
        }

        [ApiAttr("business.producerz.item.edit", "编辑到货通知单")]
        public void Edit()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAInDepotPlan da = new DAInDepotPlan();
                DbObject obj = self.GetDbObject;

                string id = obj.GetString("id");

                // The state check runs on the raw posted id, before the CheckStringParams calls
                // below.
                var bl = new BLFormCheckPublic(self.Params);
                bl.CheckBillStates(db, id);

                // Only these header fields are updated. states, code, cz_id, cz_code and d_type
                // from Add are left out, and the id goes to da.edit as a separate argument.
                var model = new
                {
                    bill = obj.GetValue("bill"),
                    selltype = obj.GetValue("selltype"),
                    salestype = obj.GetValue("salestype"),
                    merchant_id = obj.GetString("merchant_id"),
                    depot_id = obj.GetString("depot_id"),
                    supplier_id = obj.GetString("supplier_id"),
                    set_date = obj.GetValue("set_date"),
                    get_date = obj.GetValue("get_date"),
                    comment = obj.GetValue("comment"),
                    check_id = self.GetDate,
                    sfuser_name = self.UserName
                };

                self.CheckStringParams("id", obj.GetString("id"));
                self.CheckStringParams("仓库", model.depot_id);
                self.CheckStringParams("供应商", model.supplier_id);

                da.edit(db, model, obj.GetString("id"));
            }
        }

        [ApiAttr("business.producerz.item.del", "删除到货通知单")]
        public void Del()
        {
            using (DbBase dbase = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id);

                // The state check runs outside the transaction; only the delete, keyed by the id
                // and the FWldEst form type, is committed as one unit.
                var blform = new BLFormCheckPublic(self.Params);
                blform.CheckBillStates(dbase, id);

                DAInDepotPlan da = new DAInDepotPlan();
                dbase.BeginTransaction();
                da.del(dbase, id, (int)EnumFormType.FWldEst);
                dbase.Commit();
            }
        }

        [ApiAttr("business.producerz.sub.save", "保存到货通知单明细表")]
        public void SaveSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                // data_style and data_sub both arrive as JSON strings: data_style is one style row
                // and data_sub is its item rows.
                DbObject style = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                DbArray sub = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);
                string code = self.Get("code").Value;

                var blform = new BLFormCheckPublic(self.Params);
                blform.CheckBillStates(db, code);

                // The style row's id also serves as the style_code that links item rows to it.
                string id = style.GetString("id");
                self.CheckStringParams("id", code);
                self.CheckStringParams("款式明细", id);

                DAInDepotPlan da = new DAInDepotPlan();
                db.BeginTransaction();

                // The whole save is one SQL batch. It removes the style row and its item rows,
                // inserts the style row again, then adds one insert per item, so a save replaces
                // the style's detail instead of merging it. For two items the batch holds two
                // deletes, one style insert and two item inserts.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("delete from u_indepotplanstyle where id=@id;\r\ndelete from u_indepotplansub where code = @code and style_code=@id and code=@code;");

                sb.AppendLine("insert into u_indepotplanstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)\r\nvalues(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");
                foreach (DbObject o in sub)
                {
                    // Values that differ per item are written into the SQL text: a fresh
                    // self.NewId as the row id, clothing_id with each single quote doubled (a'b
                    // becomes a''b, and null becomes empty), and nums from GetInt32. The price,
                    // discount and comment parameters are shared, so every item row takes the
                    // style row's values.
                    string clothingId = (o.GetString("clothing_id") ?? string.Empty).Replace("'", "''");
                    sb.AppendLine(@"insert into u_indepotplansub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'" + self.NewId + @"',@code,@style_code,'" + clothingId + "'," + o.GetInt32("nums") + @",@j_cost,@j_price,@x_price,@discount,@s_price,@comment);");
                }

                // One parameter object serves the whole batch; id and style_code carry the same
                // value.
                var parm0 = new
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
                };
                db.Execute(sb.ToString(), parm0);

                // updatesummany runs after the batch, inside the same transaction, with the bill
                // code.
                da.updatesummany(db, code);

                db.Commit();
            }
        }

        [ApiAttr("business.producerz.sub.del", "删除到货通知单明细表")]
        public void DelSub()
        {
            using (DbBase db = self.GetDbBase())
            {
                DAInDepotPlan da = new DAInDepotPlan();
                string id = self.Get("id").Value;
                string code = self.Get("code").Value;

                var blform = new BLFormCheckPublic(self.Params);
                blform.CheckBillStates(db, code);

                self.CheckStringParams("id", id);

                db.BeginTransaction();
                // delformlist, delsub and updatesummany all get the same id and code and run in
                // one transaction.
                da.delformlist(db, id, code);
                da.delsub(db, id, code);
                da.updatesummany(db, code);
                db.Commit();

            }
        }

        [ApiAttr("business.producerz.sub.edit", "编辑到货通知单明细")]
        public void EditSub()
        {
            using (DbBase dbase = self.GetDbBase())
            {
                DAInDepotPlan da = new DAInDepotPlan();
                DbObject obj = self.GetDbObject;
                string id = obj.GetString("id");
                string code = self.Get("code").Value;

                var blform = new BLFormCheckPublic(self.Params);
                blform.CheckBillStates(dbase, code);

                // Only prices, discount and comment can be edited here; quantities are not in the
                // model. The row is found from the posted id together with the code request
                // parameter.
                var model = new
                {
                    x_price = obj.GetValue("x_price"),
                    discount = obj.GetValue("discount"),
                    s_price = obj.GetValue("s_price"),
                    j_price = obj.GetValue("j_price"),
                    j_cost = obj.GetValue("j_cost"),
                    comment = obj.GetValue("comment")
                };

                self.CheckStringParams("id", id);
                self.CheckStringParams("单据编号", code);

                dbase.BeginTransaction();

                da.editsub(dbase, model, id, code);
                da.updatesummany(dbase, code);

                dbase.Commit();
            }
        }

        [ApiAttr("business.producerz.states.edit", "编辑到货通知单状态")]
        public void EditStates()
        {
            using (DbBase db = self.GetDbBase())
            {
                DbObject obj = self.GetDbObject;

                string id = obj.GetString("id");
                DateTime date = obj.GetDateTime("date");
                string comment = obj.GetString("comment");

                int state = obj.GetInt32("states");
                self.CheckIntParams("状态", state);
                self.CheckStringParams("id", id);


                // The transaction starts before the stored bill is read, so check_status, the
                // guards and the domain call all share it. Commit is reached only if no guard
                // throws.
                db.BeginTransaction();
                DAInDepotPlan da = new DAInDepotPlan();
                // bil is the stored row whose chk_sure and sure flags drive the guards below; the
                // guards treat null as a missing bill.
                var bil = da.check_status(db, id);


                switch (state)
                {
                    // The edit state changes nothing and commits an empty transaction. Unknown
                    // state values go to default and do the same.
                    case (int)EnumCheckState.EditState://未审核 / 未登账 / 未参照 

                        break;
                    case (int)EnumCheckState.ChkSure://审核  
                        // Auditing needs a valid date. da.check_chksure is called before the
                        // existence and already-audited guards.
                        self.CheckDateTimeParams("日期", date);
                        da.check_chksure(db, id);
                        if (bil == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (bil.GetInt32("chk_sure") == (int)EnumChkSuere.Sure)
                        {
                            throw new ResultException("此单据已审核，不允许再次审核！");
                        }
                        //审核的时候，将款式、颜色汇总数=0的数据删除
                        da.DeleteInDepotPlanSubByNumsInZero(db, id);

                        // A bill whose chk_sure equals EnumChkSuere.Sure is stopped by the guard
                        // above. One with chk_sure at NoSure passes, loses its zero-quantity item
                        // rows, and is audited with the posted date and comment.
                        var bl = new BLFormSureDomain(self.Params, db);
                        bl.ChkSureIndepotPlan(EnumFormSureType.ChkSure, id, date, comment);
                        break;
                    case (int)EnumCheckState.Sure://登账
                        // Posting is checked in this order: a valid date, an existing bill, sure
                        // not yet set, and chk_sure already set.
                        self.CheckDateTimeParams("日期", date);
                        if (bil == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (bil.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登账，不允许再次登账！");
                        }
                        if (bil.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许登账！");
                        }

                        var sale_sure = new BLFormSureDomain(self.Params, db);
                        sale_sure.ChkSureIndepotPlan(EnumFormSureType.Sure, id, date, comment);

                        #region 登账的时候显示到货管理
                        // When system parameter P1003009 is true, posting also sets filter_ref_sub
                        // to True in the request parameters and calls IndepotRefIndepotPlan with a
                        // fresh id and this bill's id, inside the same transaction.
                        if (self.SystemParams.GetBoolean("P1003009"))
                        {
                            self.Params.Set("filter_ref_sub", "True");
                            string newid = self.NewId;
                            var blFromRef = new BLFromRefPubilc();
                            blFromRef.IndepotRefIndepotPlan(db, newid, id, self);
                        }
                        #endregion
                        break;
                    case (int)EnumCheckState.ReChkSure://反审核
                        // Un-auditing needs an audited bill that is not posted. No date check is
                        // made on this path or on un-posting.
                        if (bil == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (bil.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure)
                        {
                            throw new ResultException("此单据没有审核，不允许反审核！");
                        }
                        if (bil.GetInt32("sure") == (int)EnumSure.Sure)
                        {
                            throw new ResultException("此单据已登帐，不允许反审核！");
                        }

                        var cancel_sure = new BLFormSureDomain(self.Params, db);
                        cancel_sure.ChkSureIndepotPlan(EnumFormSureType.CancelChkSure, id, date, comment);
                        break;
                    case (int)EnumCheckState.ReSure://反登账                      
                        if (bil == null)
                        {
                            throw new ResultException("此单不存在，不允许审核！");
                        }
                        if (bil.GetInt32("sure") == (int)EnumSure.NoSure)
                        {
                            throw new ResultException("此单据没有登账，不允许反登账！");
                        }
                        // Un-posting is refused while any u_indepot row holds this bill's id in
                        // cz_id.
                        if (db.ExistsSql("SELECT 1 FROM dbo.u_indepot a WHERE a.cz_id=@id", new { id = id }))
                        {
                            throw new ResultException("单据已被参照，不允许反登账！");
                        }
                        var cancel_sale = new BLFormSureDomain(self.Params, db);
                        cancel_sale.ChkSureIndepotPlan(EnumFormSureType.CancelSure, id, date, comment);

                        break;
                    default:
                        break;
                }

                db.Commit();
            }
        }

        [ApiAttr("business.producerz.batch.item.del", "批量删除生产裁床单")]
        public void BatchDel()
        {
            using (DbBase db = self.GetDbBase())
            {
                // The id parameter holds a JSON array of objects, each with an id.
                DbArray ary = JsonHelper.JsonToDbArray(self.Get("id").Value);

                // The ids are joined with ',' between them and each single quote doubled, with no
                // outer quotes: ids a and b'c give a','b''c. An empty array gives an empty string,
                // and that is what CheckStringParams then sees.
                StringBuilder ids = new StringBuilder();
                foreach (DbObject o in ary)
                {
                    if (ids.Length > 0)
                    {
                        ids.Append("','");
                    }
                    ids.Append((o.GetString("id") ?? string.Empty).Replace("'", "''"));
                }
                string id = ids.ToString();
                self.CheckStringParams("单据编号", id);
                // Each bill's state is checked with its unescaped id before the transaction
                // starts, so if any check throws, nothing has been deleted yet.
                foreach (DbObject dobj in ary)
                {
                    var bl = new BLFormCheckPublic(self.Params);
                    bl.CheckBillStates(db, dobj.GetString("id"));
                }
                DAInDepotPlan da = new DAInDepotPlan();
                db.BeginTransaction();
                // All bills are deleted by one batchdel call with the joined string and the
                // FWldEst form type, and they are committed together.
                da.batchdel(db, id, (int)EnumFormType.FWldEst);
                db.Commit();
            }
        }
    }
}
