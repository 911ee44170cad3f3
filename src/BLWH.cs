/*
 * Exposes API endpoints for a tail-goods workflow: querying inbound bills, building wholesale
 * shipments and boxes, reading stock and setting branch retail prices. Every endpoint follows the
 * same path. It reads request values from self.GetDbObject, self.GetDbArray or self.Get, opens a
 * DbBase (plus a DbPower where two databases are involved), delegates the SQL work to a DAWH
 * instance and returns the result as JSON text in a CloudDataEntity. Write endpoints open a
 * transaction, perform several inserts and refreshes in a fixed order, and reach Commit only if no
 * step throws. The only state shared between calls is the static lock that serializes box-number
 * generation.
 */
using BRARINO.Produce.DataAccess;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.finance;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;

namespace BRARINO.Produce.BusinessLogic
{
    /// <summary>
    /// The class has no instance fields of its own. Each endpoint creates a fresh DAWH and fresh
    /// connections, and the using blocks dispose them even when a method returns early or throws.
    /// </summary>
    [ApiAttr("尾货流程")]
    public class BLWH : BaseBusiness
    {
        #region 一、尾货入库关联
        /// <summary>
        /// Returns the inbound bills for one supplier and depot within a date range. The start date
        /// is padded to 00:00:00 and the end date to 23:59:59, so both boundary days are covered in
        /// full.
        /// </summary>
        [ApiAttr("business.wh.indepot.query", "查询尾货入库单")]
        public CloudDataEntity QueryIndepotBill()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAWH dawh = new DAWH();

                //参数
                DbObject par = self.GetDbObject;
                string supplier_id = par.GetString("supplier_id");
                string depot_id = par.GetString("depot_id");
                // DateTime.Parse runs before CheckDateTimeParams, so a date string it cannot read
                // throws a FormatException here rather than producing the parameter-check error.
                DateTime beg = DateTime.Parse(par.GetString("startdate") + " 00:00:00");
                DateTime end = DateTime.Parse(par.GetString("enddate") + " 23:59:59");

                //检查参数
                self.CheckStringParams("供应商", supplier_id, true, (int)CloudState.InvalidParameter);
                // All four checks pass true as the third argument, the same as the supplier check
                // above, so none of the four values may be left empty.
                self.CheckStringParams("入库仓库", depot_id, true, (int)CloudState.InvalidParameter);
                self.CheckDateTimeParams("开始日期", beg, true, (int)CloudState.InvalidParameter);
                self.CheckDateTimeParams("结束日期", end, true, (int)CloudState.InvalidParameter);

                //查询
                DbArray dba = dawh.GetIndepotBill(db, supplier_id, depot_id, beg, end);

                // Success is set only after the query returns. An exception from the checks or
                // from DAWH leaves data unreturned.
                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }

            return data;
        }

        /// <summary>
        /// Looks up one inbound bill by its id. DAWH returns the result as an array, and it is
        /// serialized as-is, even when it holds a single row or none.
        /// </summary>
        [ApiAttr("business.wh.indepotinfo.query", "根据id查询尾货入库单")]
        public CloudDataEntity GetIndepotBillInfoById()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAWH dawh = new DAWH();

                //参数
                DbObject par = self.GetDbObject;
                string id = par.GetString("id");

                //检查参数
                self.CheckStringParams("单据id", id, true, (int)CloudState.InvalidParameter);

                //查询
                DbArray dba = dawh.GetIndepotBillInfoById(db, id);

                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }

            return data;
        }

        /// <summary>
        /// Fetches the detail rows of several inbound bills in one call. The ids travel as a single
        /// string that DAWH interprets. setdepot_id is passed through without a check, so it may be
        /// empty.
        /// </summary>
        [ApiAttr("business.wh.indepotsubs.query", "根据ids查询尾货入库单的subs（合并）")]
        public CloudDataEntity GetIndepotSubsByIds()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAWH dawh = new DAWH();

                //参数
                DbObject par = self.GetDbObject;
                string ids = par.GetString("ids");
                string setdepot_id = par.GetString("setdepot_id");

                //检查参数
                self.CheckStringParams("单据ids", ids, true, (int)CloudState.InvalidParameter);

                //查询
                DbArray dba = dawh.GetIndepotSubsByIds(db, ids, setdepot_id);

                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }

            return data;
        }
        #endregion

        #region 二、批发发单
        /// <summary>
        /// Returns SKU data for the styles the current user has selected, limited to one shipping
        /// depot. DAWH receives the DbPower connection, both database names and the user id, so it
        /// can resolve the selection against both databases.
        /// </summary>
        [ApiAttr("business.wh.skus.query", "根据已选择的款式和发货地获取sku信息")]
        public CloudDataEntity GetskusBySelectedStyle()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                // The DbPower connection is nested inside the DbBase block, so both stay open for
                // the whole query and are disposed in reverse order.
                using (DbPower pdb = self.GetDbPower())
                {
                    DAWH dawh = new DAWH();

                    //参数
                    DbObject dbo = self.GetDbObject;
                    string depot_id = dbo.GetString("setdepot_id");

                    //检查参数
                    self.CheckStringParams("发货地", depot_id, true, (int)CloudState.InvalidParameter);

                    //查询
                    DbArray dba = dawh.GetskusBySelectedStyle(pdb, db.Database, pdb.Database, self.UserId, depot_id);

                    data.Success = true;
                    data.Data = JsonHelper.ModelToJson(dba);
                }
            }

            return data;
        }

        /// <summary>
        /// Returns the depots or stores the current user has selected, filtered by the request's
        /// d_type. d_type is read as an integer and passed on without a check.
        /// </summary>
        [ApiAttr("business.wh.selectdpts.query", "查询已选择的仓店")]
        public CloudDataEntity GetSelectdps()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                using (DbPower pdb = self.GetDbPower())
                {
                    DAWH dawh = new DAWH();

                    //返回
                    DbArray dba = new DbArray();
                    // The empty DbArray created above is replaced by the DAWH result, so it only
                    // matters if that call throws.
                    int d_type = self.GetDbObject.GetInt32("d_type");

                    //查询
                    dba = dawh.GetSelectdps(pdb, db.Database, pdb.Database, self.UserId, d_type);

                    data.Success = true;
                    data.Data = JsonHelper.ModelToJson(dba);
                }
            }

            return data;
        }

        //查询已选择的款式
        [ApiAttr("business.wh.selectstyles.query", "查询已选择的款式")]
        public CloudDataEntity GetSelectStyles()
        {
            // Lists the current user's selected styles with stock for a depot taken from the
            // request. When flag equals "nodisplay0", rows whose nums is exactly zero are removed.
            // For example, rows with nums 3, 0 and -2 come back as 3 and -2, because negative
            // stock is kept.
            CloudDataEntity data = new CloudDataEntity();

            string depot_id = self.GetDbObject.GetString("depot_id");
            string flag = self.GetDbObject.GetString("flag");

            using (DbBase db = self.GetDbBase())
            {
                using (DbPower pdb = self.GetDbPower())
                {
                    DAWH dawh = new DAWH();
                    DbArray dba = dawh.GetSelectStyles(pdb, db.Database, pdb.Database, self.UserId, depot_id);

                    // Any other flag value, including an empty one, returns the unfiltered array.
                    if (flag == "nodisplay0")
                    {
                        //剔除库存为0的记录
                        DbArray dba_new = new DbArray();
                        foreach (DbObject item in dba)
                        {
                            if (item.GetInt32("nums") == 0)
                            {
                                continue;
                            }
                            dba_new.Add(item);
                        }

                        data.Success = true;
                        data.Data = JsonHelper.ModelToJson(dba_new);
                        // This early return runs inside both using blocks, so pdb and db are still
                        // disposed.
                        return data;
                    }
                    else
                    {
                        data.Success = true;
                        data.Data = JsonHelper.ModelToJson(dba);
                    }
                }
            }

            return data;
        }

        //查询已选择的款式(没有库存数据)
        [ApiAttr("business.wh.selstyles.query", "查询已选择的款式(没有库存数据)")]
        public CloudDataEntity GetSelectStylesOnly()
        {
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                using (DbPower pdb = self.GetDbPower())
                {
                    DAWH dawh = new DAWH();
                    // Calls the GetSelectStyles overload that takes no depot, so the selected
                    // styles come back without the stock figures of the endpoint above.
                    DbArray dba = dawh.GetSelectStyles(pdb, db.Database, pdb.Database, self.UserId);

                    data.Success = true;
                    data.Data = JsonHelper.ModelToJson(dba);
                }
            }

            return data;
        }

        [ApiAttr("business.wh.exceldepot.get", "总公司按入库单发货-获取导入的分公司收货地信息和数量")]
        public CloudDataEntity GetExcelDepot()
        {
            // Merges imported spreadsheet rows by branch depot and sums their nums. The branch
            // details come from the GetAllFGS list. For example, rows (A,5), (B,2), (A,3) become A
            // with nums 8 followed by B with nums 2, in order of first appearance.
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                //参数
                DAWH dawh = new DAWH();

                //查询
                DbArray dba_excel = self.GetDbArray;
                // GetAllFGS serves only as a lookup table here. Its row objects are themselves
                // modified and returned, so nums is written onto the DAWH rows.
                DbArray dba_depot = dawh.GetAllFGS(db);

                //按分公司合并
                List<string> setidlist = new List<string>();
                DbArray dba = new DbArray();
                foreach (DbObject depotrow in dba_excel)
                {
                    // setidlist records every depotid seen, whether or not it matched a branch. A
                    // depotid with no match in dba_depot is therefore dropped on its first row,
                    // and its later rows find nothing to add to.
                    if (setidlist.Contains(depotrow.GetString("depotid")))
                    {
                        //累加
                        foreach (DbObject item in dba)
                        {
                            if (item.GetString("depotid") == depotrow.GetString("depotid"))
                            {
                                // The inner loop stops at the first match, which is the only match
                                // because each depotid enters dba at most once.
                                item.Set("nums", item.GetInt32("nums") + depotrow.GetInt32("nums"));
                                break;
                            }
                        }
                    }
                    else
                    {
                        setidlist.Add(depotrow.GetString("depotid"));
                        //设置分公司信息
                        foreach (DbObject item in dba_depot)
                        {
                            if (item.GetString("depotid") == depotrow.GetString("depotid"))
                            {
                                // The branch row is reused directly. The same object is added to
                                // dba with nums set to this spreadsheet row's quantity.
                                item.Set("nums", depotrow.GetInt32("nums"));
                                dba.Add(item);
                                break;
                            }
                        }
                    }
                }

                data.Data = JsonHelper.ModelToJson(dba);
                data.Success = true;
            }

            return data;
        }

        [ApiAttr("business.wh.exceldepot.get3", "总公司按入库单发货-获取导入的分公司收货地信息和数量-尺码二维")]
        public CloudDataEntity GetExcelDepot3()
        {
            // Works like GetExcelDepot but merges on depot and size together, producing one row
            // per branch and size. For example, (A,S,2), (A,M,1), (A,S,4) yield A/S 6 and A/M 1.
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                //参数
                DAWH dawh = new DAWH();

                //查询
                DbArray dba_excel = self.GetDbArray;    //分公司_尺码_数量
                DbArray dba_depot = dawh.GetAllFGS(db); //分公司列表

                //按分公司和尺码合并
                List<string> setidlist = new List<string>();
                DbArray dba = new DbArray();
                foreach (DbObject depotrow in dba_excel)
                {
                    // The combined key serves only as the seen-set entry. Accumulation below
                    // compares depotid and sizeid as separate fields.
                    string depot_size = depotrow.GetString("depotid") + "_" + depotrow.GetString("sizeid");
                    if (setidlist.Contains(depot_size))
                    {
                        //累加
                        foreach (DbObject item in dba)
                        {
                            if (item.GetString("depotid") == depotrow.GetString("depotid") && item.GetString("sizeid") == depotrow.GetString("sizeid"))
                            {
                                item.Set("nums", item.GetInt32("nums") + depotrow.GetInt32("nums"));
                                break;
                            }
                        }
                    }
                    else
                    {
                        setidlist.Add(depot_size);
                        //设置分公司信息
                        foreach (DbObject item in dba_depot)
                        {
                            if (item.GetString("depotid") == depotrow.GetString("depotid"))
                            {
                                // A new DbObject is built for each depot and size pair instead of
                                // reusing the branch row, because one branch can appear several
                                // times with different sizes and nums. Sharing one object would
                                // make later sizes overwrite earlier ones.
                                DbObject temp = new DbObject();
                                temp.Set("depot_id", item.GetString("depot_id"));
                                temp.Set("depotid", item.GetString("depotid"));
                                temp.Set("depotname", item.GetString("depotname"));
                                temp.Set("merchant_id", item.GetString("merchant_id"));
                                temp.Set("nums", depotrow.GetInt32("nums"));
                                temp.Set("sizeid", depotrow.GetString("sizeid"));
                                dba.Add(temp);
                                break;
                            }
                        }
                    }
                }

                data.Data = JsonHelper.ModelToJson(dba);
                data.Success = true;
            }

            return data;
        }

        [ApiAttr("business.wh.sellstylebox.add", "总公司发货-生成箱档案")]
        public CloudDataEntity AddSellStyleBox()
        {
            //结果
            CloudDataEntity data = new CloudDataEntity();

            // Creates one box header per group in the request array and inserts that group's
            // detail rows under it, all in one transaction. A group with an empty or missing
            // styles or subs list throws, and so does a group that fails a parameter check. In
            // either case Commit is never reached for any group.
            using (DbBase db = self.GetDbBase())
            {
                //对象和参数
                DAWH dawh = new DAWH();
                BLRefreshSummary blr = new BLRefreshSummary();
                DbArray barr = self.GetDbArray;

                db.BeginTransaction();

                // Each array element carries its own shipping and receiving depots and settlement
                // parties, plus its styles and subs lists.
                foreach (DbObject supplier in barr)
                {
                    string suppliername = supplier.GetString("suppliername");
                    //参数
                    string setdepot_id = supplier.GetString("setdepot_id");
                    string setmerchant_id = supplier.GetString("setmerchant_id");
                    string depot_id = supplier.GetString("depot_id");
                    string merchant_id = supplier.GetString("merchant_id");

                    DbArray styles = supplier.GetArray("styles");
                    DbArray subs = supplier.GetArray("subs");
                    //容错
                    if (styles == null || styles.Count == 0 || subs == null || subs.Count == 0)
                    {
                        // The empty-detail test runs before the parameter checks, so an empty
                        // group reports missing detail even if its depots are also blank.
                        throw new Exception("没有明细数据，不允许生成发货单！");
                    }

                    self.CheckStringParams("发货地", setdepot_id, true, (int)CloudState.InvalidParameter);
                    self.CheckStringParams("发货地结算方", setmerchant_id, true, (int)CloudState.InvalidParameter);
                    self.CheckStringParams("收货地", depot_id, true, (int)CloudState.InvalidParameter);
                    self.CheckStringParams("收货地结算方", merchant_id, true, (int)CloudState.InvalidParameter);

                    //新增主表
                    string id = self.NewId;
                    // The lock is static, so every request in this process waits here. Box-number
                    // lookup and header insert happen as one step, which stops two requests from
                    // receiving the same next number, within this process only.
                    lock (lockobj)
                    {
                        // The comment comes from the request's top-level object, so every header
                        // created by one call gets the same comment.
                        DbObject mast = self.GetDbObject;

                        // The prefix is the current date in yyMMdd form, six digits. getBoxid
                        // receives this prefix and returns the box number that is stored.
                        string boxid = DateTime.Now.ToString("yyMMdd");
                        boxid = dawh.getBoxid(db, boxid);

                        var row_stylebox = new
                        {
                            id,
                            states = 0,                         //状态
                            boxid,                              //箱号
                            d_type = 0,                         //预发0 已发1 已收2
                            comment = mast.GetValue("comment"),
                            suppliername,
                            setdepot_id,
                            depot_id,
                            send_date = self.GetDate,           //发货日期
                            recv_date = self.GetDate,           //收货日期
                            cr_name = self.UserName,            //制单人
                            cr_date = self.GetDate              //制单日期
                        };

                        dawh.addstylebox(db, row_stylebox);
                    }

                    //新增sub表数据
                    foreach (DbObject sub in subs)
                    {
                        // Each detail row is linked to the header by writing the new header id
                        // into its code field. This changes the request objects themselves before
                        // they are inserted.
                        sub.Set("code", id);
                        dawh.addstyleboxsub(db, sub);
                    }
                }

                // Commit is reached only after every group's header and detail rows have been
                // written.
                db.Commit();

                data.Success = true;
            }

            return data;
        }

        //按已选择的款，直接发货
        [ApiAttr("business.wh.sell.add", "分公司选择款式发货到店铺")]
        public CloudDataEntity AddSell()
        {
            //结果
            CloudDataEntity data = new CloudDataEntity();

            // Turns each group of selected styles into a confirmed sales bill shipped from a
            // branch to a store. The order is: header, style rows, matching sub rows, total
            // refresh, price refresh, then automatic confirmation. All groups share one
            // transaction and one final Commit.
            using (DbBase db = self.GetDbBase())
            {
                //对象和参数
                DAWH dawh = new DAWH();
                BLRefreshSummary blr = new BLRefreshSummary();
                DbArray barr = self.GetDbArray;

                db.BeginTransaction();

                foreach (DbObject supplier in barr)
                {
                    //参数
                    string setdepot_id = supplier.GetString("setdepot_id");
                    string setmerchant_id = supplier.GetString("setmerchant_id");
                    string depot_id = supplier.GetString("depot_id");
                    string merchant_id = supplier.GetString("merchant_id");

                    DbArray styles = supplier.GetArray("styles");
                    DbArray subs = supplier.GetArray("subs");
                    //容错
                    if (styles == null || styles.Count == 0 || subs == null || subs.Count == 0)
                    {
                        throw new Exception("没有明细数据，不允许生成发货单！");
                    }

                    self.CheckStringParams("发货地", setdepot_id, true, (int)CloudState.InvalidParameter);
                    self.CheckStringParams("发货地结算方", setmerchant_id, true, (int)CloudState.InvalidParameter);
                    self.CheckStringParams("收货地", depot_id, true, (int)CloudState.InvalidParameter);
                    self.CheckStringParams("收货地结算方", merchant_id, true, (int)CloudState.InvalidParameter);

                    //新增主表
                    string id = self.NewId;
                    DASystemFormBill dasfb = new DASystemFormBill();
                    // The bill number is issued for the SELL form type and tied to the new id, so
                    // it is generated inside the transaction before the header is inserted.
                    string code = dasfb.GetID(db, EnumFormType.SELL, self.UserId, id); //单据号

                    // nums, boxes and the amount fields start at zero. RefreshSell later
                    // recomputes the totals from the inserted sub rows, which is why it must run
                    // after them.
                    var row_sell = new
                    {
                        id,
                        states = 2,
                        code,
                        d_type = 10,
                        comment = "",
                        setmerchant_id,
                        setdepot_id,
                        depot_id,
                        merchant_id,
                        set_date = self.GetDate,
                        send_date = self.GetDate,
                        recv_date = self.GetDate,
                        set_text = "",
                        chk_sure = 1,
                        sure = 1,
                        send_sure = 0,
                        recv_sure = 0,
                        nums = 0,
                        boxes = 0,
                        j_amount = 0,
                        x_amount = 0,
                        s_amount = 0,
                        cr_date = self.GetDate,
                        cr_user = self.UserId,
                        cr_name = self.UserName
                    };
                    dawh.addsell(db, row_sell);

                    BLStylePriceRefreshPublic blsrp;
                    BLFormSureDomain fsd;
                    foreach (DbObject style in styles)
                    {
                        // The style row keeps the id supplied by the request. Sub rows find their
                        // parent by comparing their style_code with this id.
                        var row_sellstyle = new { id = style.GetString("id"), code = id, boxid = style.GetString("boxid"), style_id = style.GetString("style_id") };
                        dawh.addsellstyle(db, row_sellstyle);

                        //款下所有颜色库存都有记录
                        foreach (DbObject item in subs)
                        {
                            // Only subs whose style_code equals this style row's id are inserted.
                            // For example, with styles S1 and S2 and subs tagged S1, S1, S3, two
                            // rows go in under S1, none under S2, and the S3 row is never written.
                            if (row_sellstyle.id == item.GetString("style_code"))
                            {
                                var row_sellsub = new { id = item.GetString("id"), code = id, style_code = item.GetString("style_code"), clothing_id = item.GetString("clothing_id"), nums = item.GetInt32("nums") };
                                // The style's style_id is passed along with the sub fields,
                                // because the anonymous row does not carry it.
                                dawh.addsellsub(db, row_sellsub.id, row_sellsub.code, row_sellsub.style_code, row_sellsub.clothing_id, row_sellsub.nums, row_sellstyle.style_id);
                            }
                        }
                    }

                    //刷新汇总数量
                    blr.RefreshSell(db, id);

                    //刷新定价
                    blsrp = new BLStylePriceRefreshPublic(self.Params);
                    // Price refresh runs on the saved bill id with a fixed numeric argument, after
                    // the quantities are final.
                    blsrp.RefreshPricePublic(db, id, 1021002);

                    //自动做【确认】动作
                    fsd = new BLFormSureDomain(self.Params, db);
                    // Confirmation comes last, once rows, totals and prices exist, and it uses the
                    // same db and therefore the same transaction.
                    fsd.ChkSureSell(EnumFormSureType.STANDARD, id, self.GetDate, "");
                }

                // The bills of all groups become permanent together, here.
                db.Commit();

                data.Success = true;
            }

            return data;
        }
        #endregion

        #region 三、库存
        [ApiAttr("business.wh.stock.query", "查询款式下的SKU库存数量")]
        public CloudDataEntity GetSKUStockByStyle()
        {
            CloudDataEntity data = new CloudDataEntity();

            // Returns per-SKU stock for one style in one depot or store. Both ids are required and
            // checked before the query.
            using (DbBase db = self.GetDbBase())
            {
                //参数
                DAWH dawh = new DAWH();

                DbObject par = self.GetDbObject;
                string style_id = par.GetString("style_id");
                string depot_id = par.GetString("depot_id");

                self.CheckStringParams("款式id", style_id, true, (int)CloudState.InvalidParameter);
                self.CheckStringParams("仓店id", depot_id, true, (int)CloudState.InvalidParameter);

                DbArray dba = dawh.GetSKUStockByStyle(db, style_id, depot_id);

                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }

            return data;
        }
        #endregion

        #region 四、特殊定价
        [ApiAttr("business.wh.color.query", "查询颜色信息")]
        public CloudDataEntity GetColorInfo()
        {
            CloudDataEntity data = new CloudDataEntity();

            // Looks up a single color by its code. colorid is not checked, and a missing color
            // returns Success false with a message instead of throwing.
            using (DbBase db = self.GetDbBase())
            {
                //参数
                DAWH dawh = new DAWH();

                DbObject par = self.GetDbObject;
                string colorid = par.GetString("colorid");

                DbObject color = dawh.GetColorInfo(db, colorid);
                if (color == null)
                {
                    data.Success = false;
                    data.MessageInfo = "未找到次颜色编码";
                    // The early return skips the serialization below, so data.Data stays unset
                    // when no color is found.
                    return data;
                }

                data.Success = true;
                data.Data = JsonHelper.ModelToJson(color);
            }

            return data;
        }


        /// <summary>
        /// Always throws before opening a database connection, so any caller of this endpoint
        /// receives the exception. The three JSON inputs are still parsed first, which means
        /// malformed JSON fails inside JsonToDbArray rather than with the message below.
        /// </summary>
        [ApiAttr("business.wh.branch.breakcolor.save", "分公司按款定价")]
        public CloudDataEntity BranchBreakColor()
        {
            //结果
            CloudDataEntity data = new CloudDataEntity();

            //对象和参数
            DASystemFormBill dasfb = new DASystemFormBill();
            DbObject par = self.GetDbObject;

            DbArray breakcolors = Cloud.Public.JsonHelper.JsonToDbArray(par.GetString("breakcolors"));
            DbArray styles = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("styles").Value);
            DbArray subs = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("subs").Value);

            /*
             ### 变更概要
	        VER20210927-BRARINO-分公司按款定价菜单-停用旧的定价菜单（按款销售定价），因为旧菜单出现两处问题，一处问题是新增定价后revision值没有刷新；另外是把未定价的款，标成已定价，导致了无法重新定价。
            */
            throw new Exception("此功能已停用，请使用新的定价菜单！");
        }

        /// <summary>
        /// Runs one DAWH refresh of the color retail prices for a style, scoped to the session's
        /// merchant, inside a transaction. style_id is passed through without a check.
        /// </summary>
        [ApiAttr("business.wh.branch.styleprice.refresh", "刷新款式下所有颜色的定价单")]
        public CloudDataEntity refreshStyleColorRetailPrice() {
            //结果
            CloudDataEntity data = new CloudDataEntity();

            //对象和参数
            DbObject par = self.GetDbObject;
            string style_id = par.GetString("style_id");

            using (DbBase db = self.GetDbBase())
            {
                DAWH dawh = new DAWH();

                db.BeginTransaction();

                dawh.refreshStyleColorRetailPrice(db,style_id,self.Merchant_Id);

                db.Commit();
            }

            return data;
        }

        /// <summary>
        /// Applies the branch's color-level pricing to all of its stores through one DAWH call,
        /// scoped to the session merchant and wrapped in a transaction.
        /// </summary>
        [ApiAttr("business.wh.branch.alldepot.price.save", "应用分公司所有店铺拆色定价")]
        public CloudDataEntity SaveAllDepotPrice()
        {
            //结果
            CloudDataEntity data = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAWH dawh = new DAWH();

                db.BeginTransaction();

                dawh.insertDepotIntoRetailFollowPrice(db,self.Merchant_Id);

                db.Commit();
            }

            return data;
        }

        [ApiAttr("business.wh.selectstyles8.query", "（新）查询已选择的款式")]
        public CloudDataEntity GetSelectStyles8()
        {
            // Same stock listing and "nodisplay0" filtering as GetSelectStyles, except that the
            // depot comes from the session's current store instead of the request.
            CloudDataEntity data = new CloudDataEntity();
            string depot_id = self.Depot_Id;    //当前店铺
            string flag = self.GetDbObject.GetString("flag");

            using (DbBase db = self.GetDbBase())
            {
                using (DbPower pdb = self.GetDbPower())
                {
                    DAWH dawh = new DAWH();
                    DbArray dba = dawh.GetSelectStyles8(pdb, db.Database, pdb.Database, self.UserId,depot_id);

                    if (flag == "nodisplay0")
                    {
                        //剔除库存为0的记录
                        DbArray dba_new = new DbArray();
                        foreach (DbObject item in dba)
                        {
                            if (item.GetInt32("nums") == 0)
                            {
                                continue;
                            }
                            dba_new.Add(item);
                        }

                        data.Success = true;
                        data.Data = JsonHelper.ModelToJson(dba_new);
                        return data;
                    }
                    else
                    {
                        data.Success = true;
                        data.Data = JsonHelper.ModelToJson(dba);
                    }
                }
            }

            return data;
        }

        [ApiAttr("business.wh.history.pricesty.query", "（新）按历史定价筛选款式")]
        public CloudDataEntity GetHisPriceSty() {
            // Finds styles by a historical retail price for the session's store and merchant. With
            // flag "nodisplay0", rows with nums exactly zero are dropped. price comes from the
            // request as a decimal and is not checked.
            CloudDataEntity data = new CloudDataEntity();
            string depot_id = self.Depot_Id;    //当前店铺

            DbObject par = self.GetDbObject;
            string flag = par.GetString("flag");    //按库存
            decimal price = par.GetDecimal("price");    //零售定价

            using (DbBase db = self.GetDbBase()) {
                DAWH dawh = new DAWH();
                DbArray dba = dawh.GetHisPriceSty(db,self.Depot_Id,self.Merchant_Id,price);

                //筛选数据
                DbArray dba_new = new DbArray();
                if (flag == "nodisplay0") {
                    foreach (DbObject item in dba) {
                        if (item.GetInt32("nums") == 0) {
                            continue;
                        }
                        dba_new.Add(item);
                    }

                    data.Success = true;
                    data.Data = JsonHelper.ModelToJson(dba_new);
                    return data;
                }

                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }
            
            return data;
        }

        [ApiAttr("business.wh.zj.query", "（新）选择正价款")]
        public CloudDataEntity GetZJSty() { 
            // Returns the full-price styles for the session's current store. No request parameters
            // affect the query.
            CloudDataEntity data = new CloudDataEntity();
            string depot_id = self.Depot_Id;    //当前店铺

            DbObject par = self.GetDbObject;
            
            using(DbBase db = self.GetDbBase()) {
                DAWH dawh = new DAWH();
                DbArray dba = dawh.GetZJSty(db, depot_id);
                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }

            return data;
        }

        [ApiAttr("business.wh.stock.nodjsty.query", "（新）选择有库存未定价的款")]
        public CloudDataEntity GetHasStockNoDJSty() {
            // Returns the styles that have stock but no price yet, for the session's store and
            // merchant.
            CloudDataEntity data = new CloudDataEntity();
            string depot_id = self.Depot_Id;    //当前店铺

            DbObject par = self.GetDbObject;
            
            using(DbBase db = self.GetDbBase()) {
                DAWH dawh = new DAWH();
                DbArray dba = dawh.GetHasStockNoDJSty(db,self.Depot_Id,self.Merchant_Id);
                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }

            return data;
        }

        [ApiAttr("business.wh.recv.detail.query", "（新）获取总部发货收货单明细")]
        public CloudDataEntity GetRecvDetail() {
            // flag "0" returns the sub rows of sales bill id, and flag "1" returns its style rows
            // for the current store. Any other flag returns an empty array with Success true.
            CloudDataEntity data = new CloudDataEntity();
            string depot_id = self.Depot_Id;    //当前店铺

            DbObject par = self.GetDbObject;
            string flag = par.GetString("flag");    //0收货单款 1定价单款
            string id = par.GetString("id");

            using(DbBase db = self.GetDbBase()) {
                DAWH dawh = new DAWH();
                DbArray dba = new DbArray();

                if (flag == "0") {
                    dba = dawh.GetSellSub(db, id);
                } else if (flag == "1") {
                    dba = dawh.GetSellStyle(db, id,depot_id);
                }
                
                data.Success = true;
                data.Data = JsonHelper.ModelToJson(dba);
            }

            return data;
        }

        [ApiAttr("business.wh.stydetail8.query", "（新）查询款式颜色尺码库存数量二维数据")]
        public CloudDataEntity GetStyDetail() {
            // Returns the two-dimensional color-by-size stock grid for a style. The array is
            // serialized to JSON text and stored as the string field datas2, then the wrapper is
            // serialized again, so the client has to parse datas2 a second time.
            CloudDataEntity data = new CloudDataEntity();

            DbObject par = self.GetDbObject;
            string style_id = par.GetString("style_id");

            using (DbBase db = self.GetDbBase()) {
                DAWH dawh = new DAWH();
                DbArray dba = dawh.GetStyleColorSizeDetail2(db,self.Depot_Id,style_id,self.Merchant_Id);
                DbObject return_obj = new DbObject();
                return_obj.Set("datas2", JsonHelper.ModelToJson(dba));

                data.Data = JsonHelper.ModelToJson(return_obj);
            }

            return data;
        }

        [ApiAttr("business.wh.stydetail8.query1", "（新）查询款式颜色尺码库存数量一维数据")]
        public CloudDataEntity GetStyDetail1() { 
            // Returns three parts for a style in the current store: the stock summary, the size
            // list and the one-dimensional color and size detail. Each part is stored as separate
            // JSON text inside the wrapper object.
            CloudDataEntity data = new CloudDataEntity();

            DbObject par = self.GetDbObject;
            string style_id = par.GetString("style_id");

            using (DbBase db = self.GetDbBase()) {
                DAWH dawh = new DAWH();
                DbObject dbo_s = dawh.GetStyleStockInfo(db,self.Depot_Id,style_id);
                DbArray dba_size = dawh.GetStyleSizes(db,style_id);
                DbArray dba = dawh.GetStyleColorSizeDetail1(db,self.Depot_Id,style_id,self.Merchant_Id);
                DbObject return_obj = new DbObject();
                return_obj.Set("stock",JsonHelper.ModelToJson(dbo_s));
                return_obj.Set("sizes",JsonHelper.ModelToJson(dba_size));
                return_obj.Set("datas1", JsonHelper.ModelToJson(dba));

                data.Data = JsonHelper.ModelToJson(return_obj);
            }

            return data;
        }

        [ApiAttr("business.wh.branchdj.save", "（新）分公司按款销售定价-拆色")]
        public CloudDataEntity BranchDJ() {
            //结果
            CloudDataEntity data = new CloudDataEntity();

            //对象和参数
            DASystemFormBill dasfb = new DASystemFormBill();

            // Sets color-level retail prices for a style and then posts a stock adjustment bill
            // for it. The steps are: per-color history and pricing, two price-fix snapshots, an
            // auto-posted inventory bill, and a final price refresh. One transaction covers all of
            // it.
            string style_id = self.GetDbObject.GetString("style_id");

            DbArray subs = Cloud.Public.JsonHelper.JsonToDbArray(self.Get("subs").Value);

            using (DbBase db = self.GetDbBase()) {
                DAWH dawh = new DAWH();

                db.BeginTransaction();

                //主键
                string guid = self.NewId;
                // Two ids and two bill numbers are taken up front, one for the PRICEFOLLOW bill
                // and one for the PRICEBREADTO bill. Every row passed to dawh.BranchDJ shares
                // them.
                string guid_retail = self.NewId;

                //单据号
                string code = dasfb.GetID(db, EnumFormType.PRICEFOLLOW, self.UserId, guid);
                string code_retail = dasfb.GetID(db, EnumFormType.PRICEBREADTO, self.UserId, guid_retail);

                BLSellstyPricetj blstys;
                foreach (DbObject item in subs) {
                    string colorid = item.GetString("colorid");
                    // History is written for every sub row, before the skip test below, so skipped
                    // colors are recorded too.
                    dawh.insertDJHistory(db,self.Merchant_Id,style_id,colorid);  //分公司定价修改明细插入历史记录表

                    //排除款下已经有拆色|之前已登账-已定价的记录
                    if (dawh.ExistsBreakColor(db, item.GetString("style_id"),colorid)) {
                        //销售表是否存在此记录
                        if (dawh.ExistsClothing(db, item.GetString("style_id"), item.GetString("size_id"), colorid)) {
                            continue;
                        }
                    }
                    // Each remaining row is priced under its own style_id and colorid at its
                    // x_price, using the shared ids and bill numbers.
                    dawh.BranchDJ(db,"1", "1", item.GetString("style_id"), "", colorid,item.GetDecimal("x_price"), self.UserId, self.UserName, self.Merchant_Id,guid,guid_retail,code,code_retail);
                }

                //点击拆色-整款每个颜色都A定价后，拆色记录保存到历史表
                blstys = new BLSellstyPricetj(self.Params);
                // The price-fix snapshots are keyed by the two bill ids, so they must run after
                // the loop has written that bill's rows.
                blstys.AddRetailPricefixSty(db,guid);

                //同步重新刷新未定价SQL修复的标签状态（oldflag）
                blstys.AddSellPricefixSty(db,guid_retail);

                /**************************主业务 - start****************************/
                if (subs != null && subs.Count>0) {
                    string guid_inventory = self.NewId;
                    string code_inventory = dasfb.GetID(db, EnumFormType.PRICESTOCK, self.UserId, guid_inventory);
                    string depot_id = self.Depot_Id;
                    string merchant_id = self.Merchant_Id;

                    //登账主表
                    var row_inventorymain = new {
                        id = guid_inventory,
                        states = 1,
                        code = code_inventory,
                        set_text = "拆色定价库存调整",
                        d_type = 3,
                        flag = 0,
                        depot_id,
                        merchant_id,
                        set_date = self.GetDate,
                        inv_date = self.GetDate,
                        chk_sure = 1,
                        chk_date = self.GetDate,
                        chk_user = self.UserId,
                        chk_name = self.UserName,
                        sure = 0,
                        sure_date = self.GetDate,
                        sure_user = self.UserId,
                        sure_name = self.UserName,
                        up_date = self.GetDate,
                        up_user = self.UserId,
                        up_name = self.UserName,
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                        comment = "分公司拆色定价库存调整"
                    };
                    dawh.AddInventoryMain(db,row_inventorymain);

                    //登账明细表
                    List<string> setidlist = new List<string>();    //过滤0数量的记录，只执行一次

                    List<string> setidlist1 = new List<string>();   //用于更新price表的判断

                    //登账款式
                    string style_code = self.NewId;

                    // All inventory rows of this bill hang under this one style row, with a fixed
                    // box id.
                    var row_inventorystyle = new { id = style_code, code = guid_inventory, boxid = "L00001", style_id };
                    dawh.AddInventoryStyle(db,row_inventorystyle);

                    BLStylePriceRefreshPublic blsrp;
                    DSInventory ds;
                    foreach (DbObject item in subs) {
                        // Only rows for the requested style_id become inventory detail. Rows for
                        // other styles were priced in the first loop but are not posted here.
                        if (item.GetString("style_id")!=style_id) {
                            continue;
                        }
                        string guid1=self.NewId;
                        // Each posted row gets a new id and is linked to the bill and its style
                        // row by writing into the request object.
                        item.Set("id",guid1);
                        item.Set("code",guid_inventory);
                        item.Set("style_code",style_code);

                        //登账
                        dawh.AddInventorySub8(db,item);

                        // setidlist1 gathers every distinct style and color pair. setidlist
                        // gathers only pairs that have a positive nums, so the price update below
                        // runs once per such pair.
                        string key1 = item.GetString("style_id") + "@" + item.GetString("colorid");
                        if (!setidlist1.Contains(key1)) {
                            setidlist1.Add(key1);
                        }

                        // For example, rows X/01 nums 2, X/01 nums 3 and X/02 nums 0 give
                        // setidlist1 {X@01, X@02} and setidlist {X@01}. X/01 is updated once, and
                        // X/02 is left out because its quantity is zero.
                        if (item.GetInt32("nums") > 0) {
                            string key = item.GetString("style_id") + "@" + item.GetString("colorid");
                            if (!setidlist.Contains(key)) {
                                setidlist.Add(key);

                                //更新price表
                                dawh.updateStyleColorRetailPrice(db,item.GetString("style_id"),item.GetString("colorid"),self.Merchant_Id);
                            } else {
                                continue;
                            }
                        }
                    }

                    //b_price表更新不同颜色的批发价
                    if (setidlist1.Count == 1) {
                        dawh.updateStyleColorRetailPrice(db,setidlist1[0].Split('@')[0],setidlist1[0].Split('@')[1],self.Merchant_Id);
                    }

                    //刷新主库存汇总数据
                    dawh.UpdateSummary(db,new DbObject("code", guid_inventory));

                    //刷新定价
                    blsrp =new BLStylePriceRefreshPublic(self.Params);
                    // Prices are refreshed for the adjustment bill with a fixed numeric argument.
                    blsrp.RefreshPricePublic(db, guid_inventory, 1020113);

                    //执行登账动作
                    ds = new DSInventory(self .Params);
                    // Posting happens last and uses the same db, so it joins the open transaction.
                    ds.Sure(db,guid_inventory,self.GetDate,"拆色自动登账");
                }

                // Runs for the requested style whether or not the inventory bill was created.
                dawh.refreshStyleColorRetailPrice8(db,style_id,self.Merchant_Id);
                /**************************主业务 - end******************************/
                db.Commit();

                data.Success = true;
            }

            return data;
        }

        [ApiAttr("business.wh.branchzjdj.save", "（新）分公司按款正价定价-不拆色")]
        public CloudDataEntity BranchZJDJ() {
            //结果
            CloudDataEntity data = new CloudDataEntity();

            //对象和参数
            string style_id = self.Get("style_id").Value;
            // style_id and s_price are read through self.Get, not self.GetDbObject, and then
            // checked as required.
            decimal s_price = self.Get("s_price").ToDecimal();
            
            //检查参数
            self.CheckStringParams("款式id", style_id, true, (int)CloudState.InvalidParameter);
            self.CheckDecimalParams("定价价格", s_price, true, (int)CloudState.InvalidParameter);

            using (DbBase db = self.GetDbBase()) {
                //对象和参数
                DAWH dawh = new DAWH();
                DASystemFormBill dasfb = new DASystemFormBill();

                // One SQL batch sets a single full price for every color of a style across every
                // store of the merchant. It inserts the confirmed pricing header, one store row
                // per depot, one sub row per color (purchase price from b_style, discount 1) and
                // then merges the results. For example, 3 depots and 4 colors give 3 store rows, 4
                // sub rows and 12 merged result rows.
                StringBuilder strSql = new StringBuilder();
                string id = self.NewId;
                string code = dasfb.GetID(db,EnumFormType.PRICEFOLLOW,self.UserId,id);
                string userid = self.UserId;
                string username = self.UserName;
                string merchant_id = self.Merchant_Id;

                // The interpolated verbatim string has no interpolation holes, so the SQL text is
                // fixed and every value arrives as a named parameter. The MERGE updates any
                // existing d_type 1 row for the same depot, style and color, and otherwise inserts
                // one with a fixed wide validity range.
                strSql.Append($@"
--业务定价主表
INSERT INTO u_retailpricefollow(id,code,states,d_type,set_date,set_text,cr_name,cr_date,chk_sure,chk_user,chk_name,chk_date,sure,sure_user,sure_name,sure_date,merchant_id)
VALUES(@id,@code,2,0,GETDATE(),'收货定价-正价定价',@username,GETDATE(),1,@userid,@username,GETDATE(),1,@userid,@username,GETDATE(),@merchant_id);

--业务定价店铺表（默认结算方下的所有店铺）
INSERT INTO u_retailpricefollowdpt(id,code,depot_id)
SELECT dbo.func_newid(),@id,a.id
FROM b_depot a
WHERE a.merchant_id=@merchant_id

--业务定价sub表
INSERT INTO u_retailpricefollowsub(id,code,style_id,color_id,j_price,x_price,discount,s_price)
SELECT dbo.func_newid(),@id,@style_id,a.color_id,b.j_price,@s_price,1,@s_price
FROM b_stylesubc a LEFT JOIN b_style b on a.style_id=b.id
WHERE a.style_id=@style_id

--插入定价结果表
MERGE INTO s_followpricestyc as t
USING
(
    SELECT bb.depot_id,aa.style_id,aa.color_id,aa.j_price,aa.x_price,aa.discount,aa.s_price 
    FROM u_retailpricefollowsub aa LEFT JOIN u_retailpricefollowdpt bb on aa.code=bb.code
    WHERE aa.code=@id
) as s ON (t.d_type=1 AND t.depot_id=s.depot_id AND t.style_id=s.style_id AND t.color_id=s.color_id)
WHEN MATCHED THEN UPDATE SET t.j_price=s.j_price,t.x_price=s.x_price,t.discount=s.discount,t.s_price=s.s_price,t.code=@id,t.update_date=GETDATE()
WHEN NOT MATCHED THEN INSERT(d_type,depot_id,style_id,color_id,begdate,enddate,j_price,x_price,discount,s_price,code,cr_date,cr_name)
VALUES(1,s.depot_id,s.style_id,s.color_id,'1990-01-01','2099-01-01',s.j_price,s.x_price,s.discount,s.s_price,@id,GETDATE(),@username);

");
                // The transaction starts only after the bill number is issued, and it covers just
                // the single batch execution.
                db.BeginTransaction();

                //按款正价定价
                db.Execute(strSql.ToString(), new { id, code, userid, username, merchant_id, style_id, s_price });

                db.Commit();
            }

            return data;
        }
        #endregion

        /// <summary>
        /// Static, so it is shared by every BLWH instance in the process. AddSellStyleBox is the
        /// only method that locks on it.
        /// </summary>
        private static object lockobj = new object();

        /// <summary>
        /// The constructor sets nothing. Request values, the session and connections are all
        /// reached through self, which the shown code never assigns.
        /// </summary>
        public BLWH()
        {

        }
    }
}
