/*
 * Serves the API endpoints for return-to-factory notice bills. These cover the paged list, the
 * header, the style and size detail lines, state changes (audit, post and their reversals) and
 * batch delete. Each endpoint opens its own DbBase from self.GetDbBase inside a using block and
 * reads request values from self.Get or self.GetDbObject. Before changing an existing bill, it
 * runs BLFormCheckPublic.CheckBillStates. Writes to detail lines go in one transaction with
 * da.updatesummany, so the header totals are recomputed before Commit.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Cloud.Public;
using Cloud.Public.BusinessLogic.tools;
using Cloud.Public.Entity;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.fields;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic;
using Cloud.DataService.BusinessLogic.WeChatAssistant;
using Cloud.DataService.BusinessLogic.WeChatAssistant.Entity;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.stylematching;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic.refbill;
using Cloud.Public.BusinessLogic.form;
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
	/// <summary>
	/// 退厂通知通知单业务处理
	/// </summary>
	[ApiAttr("退厂通知通知单业务处理")]
	public class BLOutDepotPlan : BaseBusiness
	{
        /// <summary>
        /// 获取单据查询字段
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producetz.qfields.get", "获取退厂通知单查询字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            var result = new CloudDataEntity();
            
            // The field list comes from DAFieldsProduce, not DAOutDepotPlan; it is serialised
            // as-is and needs no database connection.
            var fields = new DAFieldsProduce();
            result.Data = JsonHelper.ModelToJson(fields.GetQueryOutdepotPlanFields());
            
            return result;
        }

		/// <summary>
		/// 分页查询退厂通知单
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.producetz.page.get", "分页查询退厂通知单")]
		public CloudDataEntity Query()
		{
			CloudDataEntity result = new CloudDataEntity();

			using (DbBase dataFactory = self.GetDbBase())
		    {
                var da = new DAOutDepotPlan();

				DbPageTable pt = new DbPageTable();
				// Only the page index is set here; da.query receives all request parameters
				// through self.Params and returns the filled page.
				pt.PageIndex = self.Get("pageindex").ToInt32();
				pt = da.query(dataFactory, pt, self.Params);

				result.Data = pt.ToJson();

				// RecordCount is the total that da.query reports, so the client can work out the
				// page count alongside the current page's rows.
				result.RecordCount = pt.RecordCount;
			}

			return result;
		}

        /// <summary>
        /// 退厂通知单款式明细查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producetz.style.get", "查询退厂通知单款式明细")]
        public CloudDataEntity QueryStyle()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase dataFactory = self.GetDbBase())
            {
                string id = self.Get("id").Value;
                // The id is read before it is checked, but it is only used after this required
                // check has passed.
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);

                var da = new DAOutDepotPlan();
                DataTable dt = da.querystyle(dataFactory,id);
                result.Data = JsonHelper.ModelToJson(dt);
            }

            return result;
        }

        /// <summary>
        /// 查询退厂通知单单个款式配色明细数量
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producetz.sub.get", "查询退厂通知单明细数量")]
        public CloudDataEntity QuerySub()
        {
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase dataFactory = self.GetDbBase())
            {
                var da = new DAOutDepotPlan();

                string id = self.Get("id").Value;
                // The id is labelled as a style id in the error message; it is passed to
                // da.querysub unchanged.
                self.CheckStringParams("款式id", id, true, (int)CloudState.InvalidParameter);

                result.Data = JsonHelper.ModelToJson(da.querysub(dataFactory, id));
            }

            return result;
        }

		/// <summary>
		/// 添加退厂通知单
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.producetz.item.add", "新增退厂通知单")]
		public CloudDataEntity Add()
		{
			var result = new CloudDataEntity();

			using (DbBase dataFactory = self.GetDbBase())
			{
                var da = new DAOutDepotPlan();
                // Every header value below comes from this one posted object; the server supplies
                // the code, make/sure dates and the user fields.
                DbObject dbo = self.GetDbObject;

                var form = new DASystemFormBill();

				// The bill code is generated by DASystemFormBill.GetID for the ftStylePlanRef form
				// type and the current user. This code is what the caller gets back in
				// result.Data.
				var ns = new
				{
					id = dbo.GetString("id"),
                    states = dbo.GetValue("states"),
					code = form.GetID(dataFactory,EnumFormType.ftStylePlanRef,self.UserId,dbo.GetString("id")),
					bill = dbo.GetValue("bill"),
                    cz_id = dbo.GetValue("cz_id"),
                    cz_code = dbo.GetValue("cz_code"),
                    selltype = dbo.GetValue("selltype"),
                    salestype = dbo.GetValue("salestype"),
                    d_type = dbo.GetValue("d_type"),
					merchant_id = dbo.GetString("merchant_id"),
					depot_id = dbo.GetString("depot_id"),
                    supplier_id = dbo.GetString("supplier_id"),
					set_date = dbo.GetValue("set_date"),
					get_date = dbo.GetValue("get_date"),
					make_date = self.GetDate,
					comment = dbo.GetValue("comment"),
					chk_sure = (int)EnumCheckState.EditState,
					sure = (int)EnumCheckState.EditState,
					sure_date = self.GetDate,
					sure_user = self.UserId,
					sure_user_name = self.UserName
				};

				self.CheckStringParams("id", ns.id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("仓库", ns.depot_id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("供应商", ns.supplier_id, true, (int)CloudState.InvalidParameter);

				da.add(dataFactory, ns);

				// The generated code is returned, not the id; the caller needs it for later detail
				// calls, which look up bills by code.
				result.Data = ns.code;
			}

			return result;
		}

		/// <summary>
		/// 编辑退厂通知单
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.producetz.item.edit", "编辑退厂通知单")]
		public void Edit()
		{
			using (DbBase dataFactory = self.GetDbBase())
		    {
                var da = new DAOutDepotPlan();

                DbObject dbo = self.GetDbObject;

                //检查单据状态
                string id = dbo.GetString("id");
                BLFormCheckPublic chk = new BLFormCheckPublic(self.Params);
                // CheckBillStates runs before the new values are read, so a bill whose state
                // forbids changes is rejected before anything is written.
                chk.CheckBillStates(dataFactory, id);

                // Edit updates fewer columns than Add: the code, states, cz fields and audit
                // fields are left as they are. make_date and make_user_name are refreshed on every
                // edit.
                var ns = new
				{
					bill = dbo.GetValue("bill"),
					selltype = dbo.GetValue("selltype"),
					salestype = dbo.GetValue("salestype"),
					merchant_id = dbo.GetString("merchant_id"),
					depot_id = dbo.GetString("depot_id"),
					supplier_id = dbo.GetString("supplier_id"),
					set_date = dbo.GetValue("set_date"),
					get_date = dbo.GetValue("get_date"),
					comment = dbo.GetValue("comment"),
					make_date = self.GetDate,
					make_user_name = self.UserName
				};

                self.CheckStringParams("id", dbo.GetString("id"), true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("仓库", ns.depot_id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("供应商", ns.supplier_id, true, (int)CloudState.InvalidParameter);

                // The id goes to da.edit separately because the anonymous object holds only the
                // columns to update.
                da.edit(dataFactory, ns, dbo.GetString("id"));
			}
		}

		/// <summary>
		/// 删除退厂通知单
		/// </summary>
		/// <returns></returns>
		[ApiAttr("business.producetz.item.del", "删除退厂通知单")]
		public void Del()
		{
			using (DbBase dataFactory = self.GetDbBase())
		    {
                string id = self.Get("id").Value;
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);

                //检查单据状态
                BLFormCheckPublic chk = new BLFormCheckPublic(self.Params);
                // The state check comes before the transaction, so a blocked bill fails without
                // opening one.
                chk.CheckBillStates(dataFactory, id); 

                var da = new DAOutDepotPlan();

                dataFactory.BeginTransaction();

                // The form type is passed along with the id, matching the type Add used to
                // generate the code.
                da.del(dataFactory, id, (int)EnumFormType.ftStylePlanRef);
                
                dataFactory.Commit();
			}
		}

        #region 款式配色配码明细
        /// <summary>
        /// 保存退厂通知单明细表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producetz.sub.save", "保存退厂通知单明细表")]
        public void SaveSub()
        {
            using (DbBase dataFactory = self.GetDbBase())
            {
                // The request carries two JSON values: data_style is the single style line and
                // data_sub is an array of its size lines.
                DbObject dbo = JsonHelper.JsonToDbObject(self.Get("data_style").Value);
                DbArray dba = JsonHelper.JsonToDbArray(self.Get("data_sub").Value);

                string code = self.Get("code").Value;

                //检查单据状态
                BLFormCheckPublic chk = new BLFormCheckPublic(self.Params);
                // Bill state is checked by code here, because detail rows belong to the bill
                // through their code column.
                chk.CheckBillStates(dataFactory, code);

                string style_id = dbo.GetString("id");

                self.CheckStringParams("id", code, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("款式明细", style_id, true, (int)CloudState.InvalidParameter);

                var da = new DAOutDepotPlan();

                dataFactory.BeginTransaction();

                StringBuilder sbSql = new StringBuilder();
                // Saving is delete-then-insert. The style row with this id and all its sub rows
                // (matched by code and style_code) are removed first, so resaving a style replaces
                // its sizes instead of duplicating them.
                sbSql.AppendLine(@"delete from u_outdepotplanstyle where id=@id;
delete from u_outdepotplansub where code = @code and style_code=@id;");

                sbSql.AppendLine(@"insert into u_outdepotplanstyle(id,code,boxid,style_id,x_price,discount,s_price,nums,j_price,j_cost,comment)
values(@id,@code,@boxid,@style_id,@x_price,@discount,@s_price,@nums,@j_price,@j_cost,@comment);");

                // One insert is added per size entry; only id, clothing_id and nums differ per
                // row, while prices and comment are shared parameters from the style object. For
                // example, two size entries produce one batch of two deletes, one style insert and
                // two sub inserts.
                foreach (DbObject item in dba)
                {
                    // Quotes in clothing_id are doubled so the value fits inside its quoted
                    // literal. nums goes through GetInt32, so a number is written into the SQL.
                    sbSql.AppendLine(string.Format(@"insert into u_outdepotplansub(id,code,style_code,clothing_id,
nums,j_cost,j_price,x_price,discount,s_price,comment)values(
'{0}',@code,@style_code,'{1}',{2},@j_cost,@j_price,@x_price,@discount,@s_price,@comment);", self.NewId, (item.GetString("clothing_id") ?? string.Empty).Replace("'", "''"), item.GetInt32("nums")));
                }

                //执行保存
                dataFactory.Execute(sbSql.ToString(), new
                {
                    id = style_id,
                    code = code,
                    style_code = style_id,
                    boxid = dbo.GetString("boxid"),
                    style_id = dbo.GetString("style_id"),
                    x_price = dbo.GetValue("x_price"),
                    discount = dbo.GetValue("discount"),
                    s_price = dbo.GetValue("s_price"),
                    nums = dbo.GetValue("nums"),
                    j_price = dbo.GetValue("j_price"),
                    j_cost = dbo.GetValue("j_cost"),
                    comment = dbo.GetString("comment")
                });

                // Header totals are recomputed inside the same transaction, so they match the
                // replaced detail rows when Commit runs.
                da.updatesummany(dataFactory, code);

                dataFactory.Commit();
            }
        }

        /// <summary>
        /// 删除退厂通知单明细表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producetz.sub.del", "删除退厂通知单明细表")]
        public void DelSub()
        {
            using (DbBase dataFactory = self.GetDbBase())
            {
                var da = new DAOutDepotPlan();

                string id = self.Get("id").Value;
                string code = self.Get("code").Value;

                //检查单据状态
                BLFormCheckPublic chk = new BLFormCheckPublic(self.Params);
                // The bill state is checked before the id is checked, so a locked bill is reported
                // before a missing id.
                chk.CheckBillStates(dataFactory, code);

                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);

                dataFactory.BeginTransaction();

                // After removing the line, updatesummany recomputes the header totals from the
                // remaining rows in the same transaction.
                da.delsub(dataFactory, id, code);

                da.updatesummany(dataFactory, code);

                dataFactory.Commit();
            }
        }

        /// <summary>
        /// 编辑退厂通知单明细
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producetz.sub.edit", "编辑退厂通知单明细")]
        public void EditSub()
        {
            using (DbBase dataFactory = self.GetDbBase())
            {
                var da = new DAOutDepotPlan();

                DbObject dbo = self.GetDbObject;

                string id = dbo.GetString("id");
                string code = self.Get("code").Value;

                //检查单据状态
                BLFormCheckPublic chk = new BLFormCheckPublic(self.Params);
                chk.CheckBillStates(dataFactory, code);

                // Only price fields and the comment can change here; quantities are changed
                // through SaveSub.
                var ns = new
                {
                    x_price = dbo.GetValue("x_price"), //吊牌价格
                    discount = dbo.GetValue("discount"), //折扣
                    s_price = dbo.GetValue("s_price"), //零售价
                    j_price = dbo.GetValue("j_price"), //加工费
                    j_cost = dbo.GetValue("j_cost"), //工本费
                    comment = dbo.GetValue("comment") //备注
                };
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("单据编号", code, true, (int)CloudState.InvalidParameter);

                dataFactory.BeginTransaction();

                da.editsub(dataFactory, ns, id, code);

                // Prices feed the totals, so the header is recomputed after editing a line and
                // before Commit.
                da.updatesummany(dataFactory, code);

                dataFactory.Commit();

            }
        }
        #endregion

        #region 状态
        /// <summary>
        /// 审核/登账/反审核/反登账
        /// </summary>
        [ApiAttr("business.producetz.states.edit", "编辑退厂通知单状态")]
        public void EditStates()
        {
            using (DbBase dataFactory = self.GetDbBase())
            {
                DbObject dbo = self.GetDbObject;

                var id = dbo.GetString("id");
                // The date is required only for audit and posting; the reversals pass it along
                // without checking it.
                DateTime date = dbo.GetDateTime("date");
                var comment = dbo.GetString("comment");
                int states = dbo.GetInt32("states");

                self.CheckIntParams("状态", states, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("id", id, true, (int)CloudState.InvalidParameter);

                var da = new DAOutDepotPlan();
                var blStyleMatching = new BLStyleMatching();
                // The bill's current chk_sure and sure flags are read once here, before the
                // switch. Each branch checks these values before it changes state.
                var bill = da.check_status(dataFactory, id);
                                
                // The posted states value chooses the action: EditState does nothing, ChkSure
                // audits, Sure posts, ReChkSure undoes audit and ReSure undoes posting.
                switch ((EnumCheckState)states)
                {
                    case EnumCheckState.EditState: //重新编辑
                        
                        break;
                    case EnumCheckState.ChkSure: //审核

                        self.CheckDateTimeParams("日期", date, true, (int)CloudState.InvalidParameter);

                        da.check_chksure(dataFactory, id);//检查状态

                        if (bill == null) { throw new ResultException("此单不存在，不允许审核！"); }
                        if (bill.GetInt32("chk_sure") == (int)EnumChkSuere.Sure) { throw new ResultException("此单据已审核，不允许再次审核！"); }

                        //更新配色配码明细
                        if (self.SystemParams.GetBoolean("P1002034"))
                        {
                            blStyleMatching.dpSaveSub(dataFactory, self.Params.MenuId, id);
							
                            var mod_price = new BLStylePriceRefreshPublic(self.Params);
                            mod_price.RefreshPricePublic(dataFactory, id, self.Params.MenuId);

                            var stockrefresh = new BLRefreshSummary();
                            stockrefresh.RefreshPlan(dataFactory, id);
                        }

                        dataFactory.BeginTransaction();

                        // Detail rows whose quantity is zero are dropped in the audit transaction,
                        // before BLFormSureDomain records the audit.
                        da.DeleteOutDepotPlanSubByNumsInZero(dataFactory, id);

                        BLFormSureDomain bfsd = new BLFormSureDomain(self.Params, dataFactory);
                        bfsd.ChkSureOutdepotPlan(EnumFormSureType.stChkSure, id, date, comment);

                        break;
                    case EnumCheckState.Sure: //登账

                        self.CheckDateTimeParams("日期", date, true, (int)CloudState.InvalidParameter);

                        if (bill == null) { throw new ResultException("此单不存在，不允许审核！"); }
                        if (bill.GetInt32("sure") == (int)EnumSure.Sure) { throw new ResultException("此单据已登账，不允许再次登账！"); }
                        // Posting requires a prior audit: a bill with chk_sure still NoSure is
                        // rejected, as is one already posted.
                        if (bill.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure) { throw new ResultException("此单据没有审核，不允许登账！"); }

                        dataFactory.BeginTransaction();

                        BLFormSureDomain blfd = new BLFormSureDomain(self.Params, dataFactory);
                        blfd.ChkSureOutdepotPlan(EnumFormSureType.stSure, id, date, comment);

                        //退厂通知单生成退厂单
                        if (self.SystemParams.GetBoolean("P1003010"))
                        {
                            // The filter_ref_sub flag is set on the shared request parameters
                            // before OutdepotRefOutdepotPlan runs. This flag is still set for any
                            // code that reads self.Params later in this request.
                            self.Params.Set("filter_ref_sub", "True", CloudDataType.DB_Bool);

                            var new_id = self.NewId;

                            BLFromRefPubilc blf = new BLFromRefPubilc();
                            // A return-to-factory bill is generated under a fresh id that
                            // references this plan, inside the posting transaction.
                            blf.OutdepotRefOutdepotPlan(dataFactory, new_id, id, self);
                        }

                        //退厂通知单下发PC采购退货单
                        if (self.SystemParams.GetBoolean("P1022055"))
                        {
                            var paramsHelper = new Cloud.Public.BusinessLogic.tools.PostHelper();

                            // With P1022055 on, the bill id is posted to the purchase-return data
                            // sync API through PostHelper, still before the final Commit.
                            paramsHelper.AddItem("id", bill.GetString("id"));

                            paramsHelper.Invoke(self, "business.outdepotplan.datasync.purchaseout");

                        }

                        break;
                    case EnumCheckState.ReChkSure: //反审核

                        if (bill == null) { throw new ResultException("此单不存在，不允许审核！"); }
                        if (bill.GetInt32("chk_sure") == (int)EnumChkSuere.NoSure) { throw new ResultException("此单据没有审核，不允许反审核！"); }
                        // Undoing an audit is allowed only on an audited bill that has not been
                        // posted; a posted bill must first be unposted through ReSure.
                        if (bill.GetInt32("sure") == (int)EnumSure.Sure) { throw new ResultException("此单据已登帐，不允许反审核！"); }

                        BLFormSureDomain blfd1 = new BLFormSureDomain(self.Params, dataFactory);
                        blfd1.ChkSureOutdepotPlan(EnumFormSureType.st_ReChkSure, id, date, comment);

                        break;
                    case EnumCheckState.ReSure: //反登账

                        if (bill == null) { throw new ResultException("此单不存在，不允许审核！"); }
                        if (bill.GetInt32("sure") == (int)EnumSure.NoSure) { throw new ResultException("此单据没有登账，不允许反登账！"); }

                        // Undoing a posting is refused once any u_outdepot row has this plan's id
                        // in cz_id, so a bill that another bill references keeps its posted state.
                        if (dataFactory.ExistsSql(@"SELECT 1 FROM dbo.u_outdepot a WHERE a.cz_id=@id", new { id = id }))
                        {
                            throw new ResultException("单据已被参照，不允许反登账！");
                        }

                        BLFormSureDomain blfd2 = new BLFormSureDomain(self.Params, dataFactory);
                        blfd2.ChkSureOutdepotPlan(EnumFormSureType.st_ReSure, id, date, comment);

                        break;
                    default:
                        break;
                }

                // One Commit closes every branch, including those that did not call
                // BeginTransaction above.
                dataFactory.Commit();
            }
        }
        #endregion

        /// <summary>
        /// 批量删除退厂通知单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.producetz.batch.item.del", "批量删除入库单")]
        public void BatchDel()
        {
            using (DbBase dataFactory = self.GetDbBase())
            {
                // The id parameter holds a JSON array of objects, each with an id property, not a
                // single id.
                DbArray dba = JsonHelper.JsonToDbArray(self.Get("id").Value);

                var sbId = new StringBuilder();
                foreach (DbObject item in dba)
                {
                    // Ids are joined with quote-comma-quote, and quotes inside an id are doubled.
                    // For example, ids a and b'x become a','b''x; da.batchdel receives that one
                    // string. An empty array leaves the string empty before the required check.
                    if (sbId.Length > 0) { sbId.Append("','"); }
                    sbId.Append((item.GetString("id") ?? string.Empty).Replace("'", "''"));
                }
                var id = sbId.ToString();

                self.CheckStringParams("单据编号", id, true, (int)CloudState.InvalidParameter);

                // Every bill in the batch is checked before the transaction, so one locked bill
                // stops the whole delete and nothing is removed.
                foreach (var item in dba)
                {
                    //检查单据状态
                    BLFormCheckPublic chk = new BLFormCheckPublic(self.Params);
                    chk.CheckBillStates(dataFactory, item.GetString("id")); 
                }

                var dao = new DAOutDepotPlan();
     
                dataFactory.BeginTransaction();

                // All listed bills are deleted in one call and one transaction, using the same
                // form type that Add and Del use.
                dao.batchdel(dataFactory, id, (int)EnumFormType.ftStylePlanRef );

                dataFactory.Commit();
            }
        }
	}
}
