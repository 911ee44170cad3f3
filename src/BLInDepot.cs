/*
 * Serves the production inbound API: paged lookups of inbound documents and their style and item
 * lines, create, edit and delete of headers and lines, state changes, and the company and branch
 * surplus-stock inbound and stock-adjustment flows. Each endpoint opens its own database handle
 * with self.GetDbBase in a using block. It reads request values through self.Get, GetDbObject or
 * GetDbArray, checks them with the self.Check*Params helpers, and hands the SQL work to DAInDepot
 * or to the DA, BL and DS helpers. Most methods that write several related rows run between
 * db.BeginTransaction and db.Commit. Line-level edits check the bill state first and end by
 * calling updatesummany, so header totals are recomputed in the same transaction.
 */
using BRARINO.Produce.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.BusinessLogic.form;
using Cloud.Public.Entity;
using Cloud.Domain.BusinessLogic;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.domain;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// Each public method below carries an ApiAttr key and description, and works on the request
    /// context through the inherited self member.
    /// </summary>
    [ApiAttr("生产入库业务处理")]
    public class BLInDepot : BaseBusiness
    {
        [ApiAttr("business.producerk.qfields.get", "获取入库单查询字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            CloudDataEntity result = new CloudDataEntity();
            DAFieldsProduce da = new DAFieldsProduce();
            // No database handle is opened here. The field list comes from DAFieldsProduce,
            // filtered by the caller's menu permission flag byViewpirce, and is serialized to
            // JSON.
            result.Data = JsonHelper.ModelToJson(da.GetQueryPowerIndepotFields(self.GetMenuPower.byViewpirce));
            return result;
        }

        [ApiAttr("business.producerk.page.get", "分页查询入库单")]
        public CloudDataEntity Query()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                // The whole request parameter set goes to query as filters, and the filled page
                // comes back. RecordCount is returned beside the JSON so the client can work out
                // the page count.
                page = da.query(db, page, self.Params);
                result.Data = page.ToJson();
                result.RecordCount = page.RecordCount;
            }
            return result;
        }

        /// <summary>
        /// 查询待复核的入库表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producerk.page.sure.get", "分页查询待复核入库单")]
        public CloudDataEntity QuerySure()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var page = new DbPageTable();
                page.PageIndex = self.Get("pageindex").ToInt32();
                // Follows the same paging contract as Query, but uses query2, which serves the
                // documents waiting for review.
                page = da.query2(db, page, self.Params);
                result.Data = page.ToJson();
                result.RecordCount = page.RecordCount;
            }
            return result;
        }

        [ApiAttr("business.producerk.style.get", "查询入库单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var key = self.Get("id").Value;
                // The id is checked with CheckStringParams before querystyle runs against it.
                self.CheckStringParams("id", key);
                var da = new DAInDepot();
                var dt = da.querystyle(db, key);
                result.Data = JsonHelper.ModelToJson(dt);
            }
            return result;
        }

        [ApiAttr("business.producerk.sub.get", "查询入库单明细数量")]
        public CloudDataEntity QuerySub()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var id = self.Get("id").Value;
                // The check label calls this id a style id, and querysub receives it unchanged.
                self.CheckStringParams("款式id", id);
                result.Data = JsonHelper.ModelToJson(da.querysub(db, id));
            }
            return result;
        }

        [ApiAttr("business.producerk.item.add", "新增入库单")]
        public CloudDataEntity Add()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var obj = self.GetDbObject;
                var sbill = new DASystemFormBill();
                // The anonymous object is handed to da.add column by column. code comes from GetID
                // for form type 生产入库, the user and the client-supplied id, and GetID runs while
                // the object is built, before the id checks below. chk_sure, chk_chksure and
                // is_zero start at 0, sure_date and chg_date take the server date, users holds
                // UserId and usertxt holds UserName.
                var fields = new
                {
                    id = obj.GetString("id"),
                    states = obj.GetValue("states"),
                    code = sbill.GetID(db, EnumFormType.生产入库, self.UserId, obj.GetString("id")),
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
                    chg_date = self.GetDate,
                    comment = obj.GetValue("comment"),
                    chk_sure = 0,
                    chk_chksure = 0,
                    is_zero = 0,
                    sure_date = self.GetDate,
                    users = self.UserId,
                    usertxt = self.UserName,
                };
                //开始收据编码检查
                self.CheckStringParams("id", fields.id);
                // Only id, depot and supplier are checked here; merchant_id and the dates pass
                // through unchecked.
                self.CheckStringParams("仓库", fields.depot_id);
                self.CheckStringParams("供应商", fields.supplier_id);
                //开始更新数据库
                da.add(db, fields);
                //开始记录日志
                LogHelper2.Add(self.UserName, self.MenuId,
                    EnumLogType2.新增单据, fields.id, fields.code, "", "");
                // The generated document code is returned so the client can show the new number.
                result.Data = fields.code;
            }
            return result;
        }

        [ApiAttr("business.producerk.item.edit", "编辑入库单")]
        public void Edit()
        {
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var obj = self.GetDbObject;
                var id = obj.GetString("id");

                // CheckBillStates runs on the header id before any field is read for the update.
                var ck = new BLFormCheckPublic(self.Params);
                ck.CheckBillStates(db, id);

                // id, code, states, cz_id, cz_code, d_type and the review flags are left out, so
                // an edit does not change those columns. chg_users stores the user name.
                var fields = new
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
                    chg_date = self.GetDate,
                    chg_users = self.UserName
                };
                //开始收据编码检查

                self.CheckStringParams("id", obj.GetString("id"));
                self.CheckStringParams("仓库", fields.depot_id);
                self.CheckStringParams("供应商", fields.supplier_id);

                // The header id goes to edit as a separate argument that identifies the row to
                // update.
                da.edit(db, fields, obj.GetString("id"));
            }
        }

        [ApiAttr("business.producerk.item.del", "删除入库单")]
        public void Del()
        {
            using (var db = self.GetDbBase())
            {
                // Del takes the id as a plain request value. Edit reads it from the posted object
                // instead.
                var id = self.Get("id").Value;
                self.CheckStringParams("id", id);

                //检查单据状态
                var ck = new BLFormCheckPublic(self.Params);
                ck.CheckBillStates(db, id);

                var da = new DAInDepot();
                var item = da.getItem(db, id);
                // On top of the state check, a document whose chk_sure is above 0 is rejected
                // through ShowRaiseMessage.
                if (item.GetInt32("chk_sure") > 0)
                {
                    self.ShowRaiseMessage("单据已审核，不允许此操作！");
                }
                // The header delete and the box-code delete share one transaction, so they commit
                // together. The log entry below is written after Commit, outside the transaction.
                db.BeginTransaction();

                //删除数据库
                da.del(db, id, (int)EnumFormType.生产入库);

                //删除盒码
                var _BLFormTmBoxPublic = new BLFormTmBoxPublic();
                _BLFormTmBoxPublic.Del(db, id);

                db.Commit();

                //开始记录日志
                LogHelper2.Add(self.UserName, self.MenuId,
                    EnumLogType2.删除单据, id, item.GetString("code"), "", "");
            }
        }

        [ApiAttr("business.producerk.sub.save", "保存入库单明细表")]
        public void SaveSub()
        {
            using (var db = self.GetDbBase())
            {
                // Three request values drive this method: data_style (a JSON object for one style
                // line), data_sub (a JSON array of its item rows) and code (the header id).
                var style = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                var subs = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);
                var code = self.Get("code").Value;

                //检查单据状态
                var ck = new BLFormCheckPublic(self.Params);
                // The bill state is checked on the header code, not on the style line id.
                ck.CheckBillStates(db, code);

                var styleid = style.GetString("id");
                self.CheckStringParams("id", code);
                self.CheckStringParams("款式明细", styleid);
                var da = new DAInDepot();
                db.BeginTransaction();

                var sql = new StringBuilder();
                // Saving replaces the line. The style row with this id and every item row under
                // this code whose style_code is that id are deleted, then inserted again. Each
                // item row therefore gets a new id on every save.
                sql.AppendLine(@"delete from u_indepotstyle where id=@id;
delete from u_indepotsub where code = @code and style_code=@id;");
                //插入款式信息
                sql.AppendLine(@"insert into u_indepotstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");
                // An item row whose clothing_id is empty or "0" is rejected through
                // ShowRaiseMessage while the script is still being built, before anything is
                // executed.
                foreach (DbObject item in subs)
                {
                    if (item.GetString("clothing_id").Equals("0") || item.GetString("clothing_id").Equals(""))
                    {
                        self.ShowRaiseMessage("未找到此货号，请重新输入！");
                    }
                    // Each item row gets a new id from NewId. Its clothing_id, with single quotes
                    // doubled, and its nums are written into the SQL text. Price, discount and
                    // comment are bound parameters taken from the style object, so every item row
                    // shares the style line's pricing.
                    sql.AppendLine($@"insert into u_indepotsub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'{self.NewId}',@code,@style_code,'{item.GetString("clothing_id").Replace("'", "''")}',{item.GetInt32("nums")},@j_cost,@j_price,@x_price,@discount,@s_price,@comment);");
                }
                // The whole script runs in one Execute. With two item rows it holds two deletes,
                // one style insert and two item inserts. id and style_code are both bound to the
                // style line id.
                db.Execute(sql.ToString(), new
                {
                    id = styleid,
                    code = code,
                    style_code = styleid,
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
                //更新单据数量与金额
                da.updatesummany(db, code);
                // updatesummany has already recomputed the header quantity and amount inside the
                // transaction, so the new lines and the new totals commit together.
                db.Commit();
            }
        }

        [ApiAttr("business.producerk.sub.del", "删除入库单明细表")]
        public void DelSub()
        {
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var id = self.Get("id").Value;
                var code = self.Get("code").Value;

                // The state check uses the header code, and the line id is checked first.
                self.CheckStringParams("id", id);
                //检查单据状态
                var ck = new BLFormCheckPublic(self.Params);
                ck.CheckBillStates(db, code);

                db.BeginTransaction();
                // delformlist and delsub both take the style line id and the header code. The
                // header totals are recomputed afterwards in the same transaction.
                da.delformlist(db, id, code);
                da.delsub(db, id, code);
                //更新单据数量与金额
                da.updatesummany(db, code);
                db.Commit();
            }
        }

        [ApiAttr("business.producerk.sub.edit", "编辑入库单明细")]
        public void EditSub()
        {
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var obj = self.GetDbObject;
                var id = obj.GetString("id");
                var code = self.Get("code").Value;
                //检查单据状态
                var ck = new BLFormCheckPublic(self.Params);
                ck.CheckBillStates(db, code);
                // Only the pricing fields and the comment can change here, keyed by the line id
                // and header code. Quantities are not part of this edit, but the totals are still
                // recomputed after it.
                var filed = new
                {
                    x_price = obj.GetValue("x_price"),
                    discount = obj.GetValue("discount"),
                    s_price = obj.GetValue("s_price"),
                    j_price = obj.GetValue("j_price"),
                    j_cost = obj.GetValue("j_cost"),
                    comment = obj.GetValue("comment")
                };
                // These parameter checks run after CheckBillStates has already used code.
                self.CheckStringParams("id", id);
                self.CheckStringParams("单据编号", code);

                db.BeginTransaction();
                da.editsub(db, filed, id, code);
                //更新单据数量与金额
                da.updatesummany(db, code);
                db.Commit();
            }
        }

        [ApiAttr("business.producerk.states.edit", "编辑入库单状态")]
        public void EditStates()
        {
            using (var db = self.GetDbBase())
            {
                var item = self.GetDbObject;
                // In this payload the id field carries the document code passed to the DSIndepot
                // state operations.
                var code = item.GetString("id");
                var date = item.GetDateTime("date");
                var comment = item.GetString("comment");
                var states = item.GetInt32("states");
                self.CheckIntParams("状态", states);
                self.CheckStringParams("单据编号", code);
                // The transaction opens before the switch, so each state change made through
                // DSIndepot commits as a unit.
                db.BeginTransaction();
                var _DSIndepot = new DSIndepot(self.Params);
                // Review (ChkSure) and approval (Sure) take the posted date and comment. Their
                // reversals take only the code. EditState, and any value not listed, changes
                // nothing, and the empty transaction is committed.
                switch (states)
                {
                    case (int)EnumCheckState.EditState:
                        //新建
                        break;
                    case (int)EnumCheckState.ChkSure:
                        //复核
                        _DSIndepot.Chksure(db, code, date, comment);
                        break;
                    case (int)EnumCheckState.Sure:
                        //审核
                        _DSIndepot.Sure(db, code, date, comment);
                        break;
                    case (int)EnumCheckState.ReChkSure:
                        //反复核
                        _DSIndepot.UnChksure(db, code);
                        break;
                    case (int)EnumCheckState.ReSure:
                        //反审核
                        _DSIndepot.Unsure(db, code);
                        break;
                }
                db.Commit();
            }
        }

        [ApiAttr("business.producerk.batch.item.del", "批量删除入库单")]
        public void BatchDel()
        {
            using (var db = self.GetDbBase())
            {
                // The id value is a JSON array of objects that each carry an id. GetArrayJoinStr
                // joins them with "','", so ids A and B become A','B, and batchdel and BatchDel
                // receive that string.
                var ids = JsonHelper.JsonToDbArray(self.Get("id").Value);
                var id = sfStringHelper.GetArrayJoinStr(ids, "id", "','");

                self.CheckStringParams("单据编号", id);
                // Every document's state is checked before the transaction opens and before any
                // row is deleted.
                foreach (var item in ids)
                {
                    //检查单据状态
                    var ck = new BLFormCheckPublic(self.Params);
                    ck.CheckBillStates(db, item.GetString("id"));
                }

                var da = new DAInDepot();

                db.BeginTransaction();

                //删除数据库
                da.batchdel(db, id, (int)EnumFormType.生产入库);
                //删除盒码
                var _BLFormTmBoxPublic = new BLFormTmBoxPublic();
                _BLFormTmBoxPublic.BatchDel(db, id);
                db.Commit();
            }
        }

        [ApiAttr("business.producerk.item.fhstates.edit", "复核入库单")]
        public void EditfhStates()
        {
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var id = self.Get("id").Value;
                // The posted states value is written as is to chk_sure.
                var states = self.Get("states").AsInt32;
                var item = da.getItem(db, id);
                // getItem returns an empty object when no document has this id, and that case is
                // rejected.
                if (item.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                // A document whose sure flag equals NoSure has not been posted, so its review flag
                // cannot be set.
                if (item.GetInt32("sure") == (int)EnumSure.NoSure)
                {
                    throw new ResultException("单据没有登帐，不允许此操作！");
                }
                var _BLFormCheckDomain = new BLFormCheckDomain();
                // CheckDepotLock takes the document's depot and its sure_date. A true result means
                // that period is locked for the depot, and the change is refused.
                if (_BLFormCheckDomain.CheckDepotLock(db, item.GetString("depot_id"), item.GetDateTime("sure_date")))
                {
                    throw new ResultException("收货地已锁帐，不允许此操作！");
                }
                // A single update with no explicit transaction sets chk_sure, stamps sure_date
                // with the server date and writes the user name to users.
                da.updateItem(db, new
                {
                    chk_sure = states,
                    sure_date = self.GetDate,
                    users = self.UserName
                }, new { id = id });
            }
        }

        [ApiAttr("business.producerk.item.list.get", "查询待复核入库单明细")]
        public CloudDataEntity GetIndepotSub()
        {
            var result = new CloudDataEntity();
            using (var db = self.GetDbBase())
            {
                var da = new DAInDepot();
                var id = self.Get("id").Value;
                // The existence check keeps an unknown id from returning an empty detail list as
                // if it were valid.
                var dbitem = da.getItem(db, id);
                if (dbitem.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }
                result.Data = JsonHelper.ModelToJson(da.getIndepotSub(db, id));
            }
            return result;
        }

        /// <summary>
        /// 生产入库单复核修改价格
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producerk.fhindepot.price.edit", "复核入库单修改价格")]
        public CloudDataEntity FhIndepotPriceEdit()
        {
            CloudDataEntity result = new CloudDataEntity();
            using (DbBase db = self.GetDbBase())
            {
                DAInDepot da = new DAInDepot();
                string id = self.Get("id").Value;

                DbObject item = da.getItem(db, id);
                if (item.IsEmpty())
                {
                    throw new ResultException("单据不存在，不允许此操作！");
                }

                BLFormCheckDomain _BLFormCheckDomain = new BLFormCheckDomain();
                // The same depot lock check as the review endpoint, applied before any price row
                // is logged.
                if (_BLFormCheckDomain.CheckDepotLock(db, item.GetString("depot_id"), item.GetDateTime("sure_date")))
                {
                    throw new ResultException("收货地已锁帐，不允许此操作！");
                }
                // The body array carries one object per style line: code, style line id, the
                // x_price, discount, s_price and nums fields, and the matching log_ fields.
                var sub_data = this.self.GetDbArray;
                // A single logid groups every row written by this call, so update_u_finan_price
                // can apply this edit as one set for the document.
                var logid = self.NewId;

                db.BeginTransaction();
                foreach (var item1 in sub_data)
                {
                    // Each logged row gets its own NewId but shares log_id. The f_ columns take
                    // the plain fields and the f_log_ columns take the log_ fields, with the
                    // current date and user name.
                    da.insertEdit(db, new
                    {
                        id = self.NewId,
                        log_id= logid,
                        code = item1.GetString("code"),
                        styleid = item1.GetString("id"),
                        f_x_price = item1.GetValue("x_price"),
                        f_discount = item1.GetValue("discount"),
                        f_s_price = item1.GetValue("s_price"),
                        f_nums = item1.GetValue("nums"),
                        f_log_x_price = item1.GetValue("log_x_price"),
                        f_log_discount = item1.GetValue("log_discount"),
                        f_log_s_price = item1.GetValue("log_s_price"),
                        u_date=self.GetDate,
                        u_user=self.UserName
                    });
                }
                // The logged prices are applied and RefreshIndepot recomputes the document
                // summary, both before Commit.
                da.update_u_finan_price(db, logid, id);
                var _BLRefreshSummary = new BLRefreshSummary();
                _BLRefreshSummary.RefreshIndepot(db, id);

                db.Commit();
                // The selltype update from main_data runs after Commit, outside the transaction
                // that changed the prices.
                var main_data = this.self.Get("main_data").AsDbObject;
                self.TableUpdate(db, "u_indepot", new
                {
                    selltype = main_data.GetString("selltype")
                }, new { id=id});

                // The header is read again after both writes, so the response reflects the
                // refreshed totals and selltype.
                result.Data = JsonHelper.ModelToJson(da.getItem(db, id));
            }
            return result;
        }

        /// <summary>
        /// 总公司尾货入库
        /// </summary>
        [ApiAttr("business.producerk.company.indepot", "总公司尾货入库流程")]
        public CloudDataEntity CompanyIndepot()
        {
            using (var db = this.self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var da = new DAInDepot();
                // BLFormSureDomain is built with the same db handle, so the review calls at the
                // end run on this connection.
                BLFormSureDomain bllFormSureDomain = new BLFormSureDomain(self.Params, db);
                var packs = this.self.GetDbArray;
                db.BeginTransaction();
                // skiplist maps supplier_id to the inbound plan id created for it in this call.
                // Rows from the same supplier are gathered into one document.
                Dictionary<string, string> skiplist = new Dictionary<string, string>();
                foreach (var item in packs)
                {
                    var depot_id = item.GetString("depot_id"); //入库仓库
                    var brand_id = item.GetString("brand_id"); //品牌
                    var supplier_id = item.GetString("supplier_id"); //供应商
                    var stylename = item.GetString("stylename"); //款式名称
                    var year_id = item.GetString("year_id"); //年份
                    var season_id = item.GetString("season_id"); //季节
                    var xl_id = item.GetString("xl_id"); //小类
                    var color_id = item.GetString("color_id"); //颜色
                    var size_id = item.GetString("size_id"); //尺码
                    var nums = item.GetInt32("nums"); //入库数量
                    var price = item.GetDecimal("price"); //进货价
                    var sell_price = item.GetDecimal("sell_price"); //发货价
                    var st_buyer = item.GetString("st_buyer"); //买手
                    var st_dl = item.GetString("st_dl"); //档领
                    this.self.CheckStringParams("入库仓库", depot_id);
                    this.self.CheckStringParams("品牌", brand_id);
                    this.self.CheckStringParams("供应商", supplier_id);
                    this.self.CheckStringParams("款式名称", stylename);
                    this.self.CheckStringParams("年份", year_id);
                    this.self.CheckStringParams("季节", season_id);
                    this.self.CheckStringParams("小类", xl_id);
                    this.self.CheckStringParams("颜色", color_id);
                    this.self.CheckStringParams("尺码", size_id);
                    this.self.CheckIntParams("入库数量", nums);
                    this.self.CheckDecimalParams("进货价", price);
                    this.self.CheckDecimalParams("发货价", sell_price);
                    // year_id is tested again here. An empty value throws a plain Exception
                    // instead of going through the parameter helper.
                    if (string.IsNullOrEmpty(year_id))
                        throw new Exception("没有年份");
                    // GenerateStyle takes the style attributes, prices, buyer and st_dl, with 0 as
                    // the last argument (the branch adjustment passes 1). It returns a row holding
                    // style_id and clothing_id, and null is treated as failure.
                    var stockitem = da.GenerateStyle(db, supplier_id, brand_id, stylename, year_id, season_id, xl_id, color_id, size_id, price, this.UserName, "总公司尾货库存调整", sell_price, st_buyer,st_dl, 0);
                    if (stockitem == null)
                        throw new Exception("生成款式档案失败");
                    var _DASystemFormBill = new DASystemFormBill();
                    // A new id and bill code are generated for every row. For rows, say, from
                    // suppliers S1, S2 and S1, this makes three codes but only two documents,
                    // because the third row reuses S1's id.
                    var indepotfplaneid = this.self.NewId;
                    var indepotfplancode = _DASystemFormBill.GetID(db, EnumFormType.总公司尾货入库, this.self.UserId, indepotfplaneid);
                    //按照供应商生成入库单
                    if (skiplist.ContainsKey(supplier_id))
                    {
                        indepotfplaneid = skiplist[supplier_id];
                        // The first argument is true only when the id came from skiplist, meaning
                        // the document was already started earlier in this call.
                        da.CompanyIndepot(true,db, indepotfplaneid, indepotfplancode, depot_id, supplier_id, this.self.UserName, nums, price, "总公司尾货入库", stockitem.GetString("style_id"), stockitem.GetString("clothing_id"), sell_price);
                    }
                    else
                    {
                        skiplist.Add(supplier_id, indepotfplaneid);
                        da.CompanyIndepot(false,db, indepotfplaneid, indepotfplancode, depot_id, supplier_id, this.self.UserName, nums, price, "总公司尾货入库", stockitem.GetString("style_id"), stockitem.GetString("clothing_id"), sell_price);
                    }
                }
                // After all rows are added, each supplier's document is reviewed once through
                // ChkSureIndepotPlan, still inside the transaction.
                foreach (var item in skiplist.Keys)
                {
                    var indepotplanid = skiplist[item];
                    bllFormSureDomain.ChkSureIndepotPlan(EnumFormSureType.总公司尾货入库, indepotplanid, self.GetDate, "总公司尾货入库");
                }
                db.Commit();
                result.Success = true;
                return result;
            }
        }

        /// <summary>
        /// 分公司尾货入库
        /// </summary>
        [ApiAttr("business.producerk.branch.indepot", "分公司尾货入库流程")]
        public CloudDataEntity BranchIndepot()
        {
            using (var db = self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var da = new DAInDepot();
                var pb = new DASystemFormBill();
                var bllFormSureDomain = new BLFormSureDomain(self.Params, db);
                var packs = self.GetDbArray;

                #region 停用
                // This endpoint throws on every call, so nothing is read from the payload or
                // written.
                throw new Exception("功能已停用！");
                #endregion
            }
        }

        /// <summary>
        /// 总公司尾货库存调整
        /// </summary>
        [ApiAttr("business.company.inventory.change", "总公司尾货库存调整流程")]
        public CloudDataEntity CompanyInventoryChange()
        {
            using (var db = this.self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var da = new DAInDepot();
                var packs = this.self.GetDbArray;
                var dsysbill = new DASystemFormBill();
                var blspricerefresh = new BLStylePriceRefreshPublic(this.self.Params);
                BLFormSureDomain bllFormSureDomain = new BLFormSureDomain(self.Params, db);
                // One uuid and one 数量调整 bill code cover the whole batch, so every posted row lands
                // on a single adjustment document.
                var uuid = this.self.NewId;
                var billcode = dsysbill.GetID(db, EnumFormType.数量调整, this.self.UserId, uuid);
                db.BeginTransaction();
                foreach (var item in packs)
                {
                    var depot_id = item.GetString("depot_id"); //入库仓库
                    var supplier_id = item.GetString("supplier_id"); //供应商
                    var brand_id = item.GetString("brand_id"); //品牌
                    var stylename = item.GetString("stylename"); //款式名称
                    var year_id = item.GetString("year_id"); //年份
                    var season_id = item.GetString("season_id"); //季节
                    var xl_id = item.GetString("xl_id"); //小类
                    var color_id = item.GetString("color_id"); //颜色
                    var size_id = item.GetString("size_id"); //尺码
                    var nums = item.GetInt32("nums"); //入库数量
                    var price = item.GetDecimal("price"); //进货价
                    var sell_price = item.GetDecimal("sell_price"); //发货价
                    var st_buyer = item.GetString("st_buyer"); //买手
                    var st_dl = item.GetString("st_dl"); //档领
                    this.self.CheckStringParams("调整仓库", depot_id);
                    this.self.CheckStringParams("供应商", supplier_id);
                    this.self.CheckStringParams("品牌", brand_id);
                    this.self.CheckStringParams("款式名称", stylename);
                    this.self.CheckStringParams("年份", year_id);
                    this.self.CheckStringParams("季节", season_id);
                    this.self.CheckStringParams("小类", xl_id);
                    this.self.CheckStringParams("颜色", color_id);
                    this.self.CheckStringParams("尺码", size_id);
                    this.self.CheckIntParams("调整数量", nums);
                    this.self.CheckDecimalParams("进货价", price);
                    this.self.CheckDecimalParams("发货价", sell_price);
                    // The style is generated with the purchase price and the delivery price, flag
                    // 0, the same call the company inbound flow makes.
                    var styleitem = da.GenerateStyle(db, supplier_id, brand_id, stylename, year_id, season_id, xl_id, color_id, size_id, price, this.UserName, "总公司尾货库存调整", sell_price,st_buyer,st_dl, 0);
                    if (styleitem == null)
                        throw new Exception("生成款式档案失败");
                    // Each row adds its clothing, quantity and purchase price to the shared
                    // adjustment, with the delivery price as the last argument.
                    da.GenerateInventoryChange(db, uuid, billcode, "", depot_id, styleitem.GetString("style_id"), styleitem.GetString("clothing_id"), nums, price, this.UserName, "总公司尾货库存调整", sell_price);
                }
                // DSInventory.Sure approves the finished adjustment once, inside the transaction,
                // so the stock change commits with the rows.
                DSInventory _dsinventory = new DSInventory(self.Params);
                _dsinventory.Sure(db, uuid, self.GetDate, "总公司尾货库存调整");
                db.Commit();
                result.Success = true;
                return result;
            }
        }

        /// <summary>
        /// 分公司尾货库存调整
        /// </summary>
        [ApiAttr("business.branch.inventory.change", "分公司尾货库存调整流程")]
        public CloudDataEntity BranchInventoryChange()
        {
            using (var db = this.self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var da = new DAInDepot();
                var packs = this.self.GetDbArray;
                var dsysbill = new DASystemFormBill();
                var blspricerefresh = new BLStylePriceRefreshPublic(this.self.Params);
                BLFormSureDomain bllFormSureDomain = new BLFormSureDomain(self.Params, db);
                var uuid = this.self.NewId;
                var billcode = dsysbill.GetID(db, EnumFormType.数量调整, this.self.UserId, uuid);
                db.BeginTransaction();
                foreach (var item in packs)
                {
                    var depot_id = item.GetString("depot_id"); //入库仓库
                    var supplier_id = item.GetString("supplier_id"); //供应商
                    var brand_id = item.GetString("brand_id"); //品牌
                    var stylename = item.GetString("stylename"); //款式名称
                    var year_id = item.GetString("year_id"); //年份
                    var season_id = item.GetString("season_id"); //季节
                    var xl_id = item.GetString("xl_id"); //小类
                    var color_id = item.GetString("color_id"); //颜色
                    var size_id = item.GetString("size_id"); //尺码
                    var nums = item.GetInt32("nums"); //入库数量
                    // cost_price and sell_price are both read from the price field, so they always
                    // match. A posted price of 59.00 gives 59.00 for both.
                    var cost_price = item.GetDecimal("price"); //成本价
                    var sell_price = item.GetDecimal("price"); //销售价
                    var st_buyer = item.GetString("st_buyer"); //买手
                    var st_dl = item.GetString("st_dl"); //档领
                    this.self.CheckStringParams("调整仓库", depot_id);
                    this.self.CheckStringParams("供应商", supplier_id);
                    this.self.CheckStringParams("品牌", brand_id);
                    this.self.CheckStringParams("款式名称", stylename);
                    this.self.CheckStringParams("年份", year_id);
                    this.self.CheckStringParams("季节", season_id);
                    this.self.CheckStringParams("小类", xl_id);
                    this.self.CheckStringParams("颜色", color_id);
                    this.self.CheckStringParams("尺码", size_id);
                    this.self.CheckIntParams("调整数量", nums);
                    this.self.CheckDecimalParams("销售价", sell_price);
                    // Unlike the company flow, sell_price is passed where the purchase price goes
                    // and the last argument is 1.
                    var styleitem = da.GenerateStyle(db, supplier_id, brand_id, stylename, year_id, season_id, xl_id, color_id, size_id, sell_price, this.UserName, "分公司尾货库存调整", sell_price, st_buyer,st_dl, 1);
                    if (styleitem == null)
                        throw new Exception("生成款式档案失败");
                    // sell_price fills the price slot and cost_price fills the trailing slot, the
                    // reverse of the company call's order. The values are equal, so the rows get
                    // the same number either way.
                    da.GenerateInventoryChange(db, uuid, billcode, "", depot_id, styleitem.GetString("style_id"), styleitem.GetString("clothing_id"), nums, sell_price, this.UserName, "分公司尾货库存调整", cost_price);
                }
                var _DSInventory = new DSInventory(self.Params);
                _DSInventory.Sure(db, uuid, self.GetDate, "分公司尾货库存调整");
                db.Commit();
                result.Success = true;
                return result;
            }
        }

        [ApiAttr("business.wh.price.edit", "总公司尾货入库输入款式查询历史到货通知-修改进货价发货价")]
        public CloudDataEntity WHEditPrice()
        {
            using (var db = self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var _DAInDepot = new DAInDepot();
                var styleid = this.self.Get("style_id").Value;
                // Both prices are converted with ToDecimal and are not range-checked. Only the
                // style id is validated.
                var costprice = this.self.Get("costprice").ToDecimal();
                var sellprice = this.self.Get("sellprice").ToDecimal();
                this.self.CheckStringParams("款式id", styleid);
                db.BeginTransaction();
                _DAInDepot.UpdatePrice(db, styleid, costprice, sellprice, self.UserName);
                db.Commit();
                return result;
            }
        }
        [ApiAttr("business.wh.indepotplan.get", "总公司尾货入库输入款式查询历史到货通知")]
        public CloudDataEntity CompanyGetIndepotPlanByStyle()
        {
            using (var db = this.self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var _DAInDepot = new DAInDepot();
                // This value is matched against b_style.styleid (the style number), not against
                // the internal id returned as style_id.
                var styleid = this.self.Get("styleid").Value;
                this.self.CheckStringParams("款式编号", styleid);
                var dt = _DAInDepot.GetHisIndepotPlan(db, styleid);
                // The LEFT JOIN keeps a style that has no b_style_sellprice row, and sellprice
                // then comes from the missing join side.
                var temp = db.QueryItem(@"
select a.id as style_id,a.s_name as stylename,a.j_cost as costprice,b.s_price as sellprice
from b_style a LEFT JOIN b_style_sellprice b on a.id=b.style_id
where a.styleid=@styleid;
", new { styleid = styleid });
                // If no style matches, the style fields fall back to empty strings and zero prices
                // instead of an error. data still carries the history list from GetHisIndepotPlan.
                var result0 = new DbObject();
                result0.Set("data", JsonHelper.ModelToJson(dt));//到货通知单
                result0.Set("style_id", temp.IsEmpty() ? "" : temp.GetString("style_id"));//款式编号
                result0.Set("stylename", temp.IsEmpty() ? "" : temp.GetString("stylename"));//款式名称
                result0.Set("costprice", temp.IsEmpty() ? 0 : temp.GetDecimal("costprice"));//进货价
                result0.Set("sellprice", temp.IsEmpty() ? 0 : temp.GetDecimal("sellprice"));//发货价
                result.Data = JsonHelper.ModelToJson(result0);
                return result;
            }
        }

        [ApiAttr("business.wh.indepotplansub.get", "总公司尾货入库输入款式查询历史到货通知明细")]
        public CloudDataEntity CompanyGetIndepotPlanSubByStyle()
        {
            using (var db = this.self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var _DAInDepot = new DAInDepot();
                var id = this.self.Get("id").Value;
                var styleid = this.self.Get("style_id").Value;
                this.self.CheckStringParams("单据id", id);
                this.self.CheckStringParams("款式id", styleid);
                // Three datasets are returned for one style: its clothings, its sizes, and the
                // existing plan item rows for this document and style.
                var clothings = _DAInDepot.GetStyleClothings(db, styleid);
                var sizes = _DAInDepot.GetStyleSizes(db, styleid);
                var indepotfplan_dt = _DAInDepot.GetHisIndepotPlansub(db, id, styleid);
                var result0 = new DbObject();
                result0.Set("clothings", JsonHelper.ModelToJson(clothings));//款式颜色
                result0.Set("sizes", JsonHelper.ModelToJson(sizes));//款式尺码
                result0.Set("datas", JsonHelper.ModelToJson(indepotfplan_dt));
                result.Data = JsonHelper.ModelToJson(result0);
                return result;
            }
        }

        [ApiAttr("business.wh.indepotplansub.save", "总公司尾货入库输入款式保存历史到货通知明细")]
        public CloudDataEntity CompanySaveIndepotPlanSubByStyle()
        {
            using (var db = this.self.GetDbBase())
            {
                var result = new CloudDataEntity();
                var _DAInDepot = new DAInDepot();
                var styleid = this.self.Get("style_id").Value;
                var depotid = this.self.Get("depot_id").Value;
                var supplierid = this.self.Get("supplier_id").Value;
                var in_price = this.self.Get("in_price").ToDecimal();
                var out_price = this.self.Get("out_price").ToDecimal();
                var znums = this.self.Get("znums").ToInt32();
                var subs = JsonHelper.JsonToDbArray(this.self.Get("subs").Value);
                this.self.CheckStringParams("款式编号", styleid);
                this.self.CheckStringParams("入库仓店", depotid);
                this.self.CheckStringParams("供应商编号", supplierid);
                // The raw subs string must be non-empty, and the parsed array must also hold at
                // least one row (checked below).
                this.self.CheckStringParams("明细", this.self.Get("subs").Value);
                var sql = new StringBuilder();
                var _DASystemFormBill = new DASystemFormBill();
                if (subs.Count == 0)
                {
                    throw new Exception("没有明细不允许此操作！");
                }
                // The merchant is taken from the chosen depot's B_DEPOT row.
                var merchurt_id = db.QueryItem("SELECT merchant_id FROM B_DEPOT WHERE id=@id", new { id = depotid }).GetString("merchant_id");
                var uuid = this.self.NewId;

                // The new plan header starts with bill 0, chk_sure 0, sure_date 0 and is_zero 0,
                // with all three dates set to the server date. users holds UserId and usertxt
                // holds UserName.
                var main = new
                {
                    id = uuid,
                    bill = 0,
                    code = _DASystemFormBill.GetID(db, EnumFormType.总公司尾货入库, this.self.UserId, uuid),
                    chk_sure = 0,
                    merchant_id = merchurt_id,
                    depot_id = depotid,
                    supplier_id = supplierid,
                    set_date = self.GetDate,
                    get_date = self.GetDate,
                    date = self.GetDate,
                    comment = "总公司尾货入库选款生成到货通知单",
                    chk_chksure = 0,
                    sure_date = 0,
                    is_zero = 0,
                    is_fh = self.GetDate,
                    users = this.self.UserId,
                    usertxt = this.self.UserName
                };
                // The discount is in_price divided by out_price, and 0 when out_price is 0. For
                // example, in 80 and out 100 give 0.8.
                var discount = out_price == 0 ? 0 : in_price / out_price;//折扣
                var uuid1 = this.self.NewId;
                // One style line is created under box L00001 with nums taken from znums as posted,
                // not summed from subs. j_price, s_price and f_x_price take in_price and x_price
                // takes out_price.
                var sty = new
                {
                    id = uuid1,
                    code = uuid,
                    boxid = "L00001",
                    style_id = styleid,
                    nums = znums,
                    j_price = in_price,
                    x_price = out_price,
                    discount,
                    s_price = in_price,
                    f_x_price = in_price
                };
                // Each item row is written into the SQL text with dbo.func_newid for its id, a
                // clothing_id with quotes doubled, and the prices as literals: j_cost and s_price
                // take in_price, j_price and x_price take out_price.
                foreach (var item in subs)
                {
                    var clothing_id = item.GetString("clothing_id");
                    var nums = item.GetInt32("nums");
                    sql.Append($@"
INSERT INTO u_indepotplansub(id,code,style_code,clothing_id,nums,j_cost,j_price,x_price,discount,s_price)
VALUES(dbo.func_newid(),'{uuid}','{uuid1}','{clothing_id.Replace("'", "''")}',{nums},{in_price},{out_price},{out_price},{discount},{in_price})
");
                }
                var _BLRefreshSummary = new BLRefreshSummary();

                // The script is fully built before the transaction opens. Header, style line and
                // item rows are then inserted and RefreshIndepotplan recomputes the plan summary,
                // all committed together.
                db.BeginTransaction();

                _DAInDepot.InsertIndepotPlan(db, main);
                _DAInDepot.InsertIndepotPlanSty(db, sty);
                _DAInDepot.InsertIndepotPlanSub(db, sql.ToString());
                _BLRefreshSummary.RefreshIndepotplan(db, uuid);

                db.Commit();
                // The result carries no data; the client gets only the default success state.
                return result;
            }
        }


    }
}
