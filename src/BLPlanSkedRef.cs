/*
 * Creates cutting orders from manufacturing orders (NS_MAKE). GetQueryFields and QueryMakeData
 * serve the selection screen. In one transaction, Ref_Add copies the chosen make order's header
 * into a new cutting order and inserts or updates the make-to-cutting reference record. When
 * filter_ref_sub is set, it also copies the detail, builds style rows with box ids, writes the
 * totals and refreshes prices. After the commit it returns the new bill.
 */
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
    /// 生产裁床单参照商品制造单
    /// </summary>
    [ApiAttr("生产裁床单参照业务处理")]
    public class BLPlanSkedRef : BaseBusiness
    {
        #region 参照商品制造单格式
        /// <summary>
        /// 参照界面生产制造单查询字段列表
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.sked.makefields.ref", "获取参照界面生产制造单字段列表")]
        public CloudDataEntity GetQueryFields()
        {
            CloudDataEntity obj = new CloudDataEntity();

            // Fields receives the product field layout and Data receives the selectable make-order
            // columns, so one call supplies both parts of the selection screen.
            DAMemTableFields fieldsDal = new DAMemTableFields();
            obj.Fields = fieldsDal.GetRefProductFields();

            #region 参照选择
            DAFieldsRefbill dal = new DAFieldsRefbill();
            obj.Data = JsonHelper.ModelToJson<List<CloudFieldEntity>>(dal.GetPlanSkedFromMake());
            #endregion

            return obj;
        }
        #endregion

        #region 参照商品制造单数据
        /// <summary>
        /// 参照界面查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.sked.makedata.ref", "参照界面查询商品生产制造单")]
        public CloudDataEntity QueryMakeData()
        {
            // Same paging pattern as BLPlanSked.Query, except that the make form type is passed so
            // the manufacturing orders are listed.
            CloudDataEntity result = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                DAPlanSkedRef dal = new DAPlanSkedRef();
                DbPageTable pageView = new DbPageTable();
                pageView.PageIndex = self.Get("pageindex").ToInt32();
                pageView = dal.QueryMakeData(db, pageView, self.Params, (int)EnumFormType.NS_MAKE);

                result.Data = pageView.ToJson();
                result.RecordCount = pageView.RecordCount;
            }

            return result;
        }
        #endregion

        #region 参照商品制造单生成商品裁床单
        /// <summary>
        /// 参照生成商品裁床单
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.produce.sked.tomake.ref", "参照商品制造单生成裁床单")]
        public CloudDataEntity Ref_Add()
        {
            // Builds a cutting order from one manufacturing order and returns the new bill's row.
            CloudDataEntity obj = new CloudDataEntity();

            using (DbBase db = self.GetDbBase())
            {
                // The transaction opens before anything is read, so the make read, the bill
                // numbering and every insert commit together further down.
                db.BeginTransaction();

                DAPlanSkedRef dal = new DAPlanSkedRef();

                string id = self.Get("id").Value;

                #region 验证
                self.CheckStringParams("单据id", id, true, (int)CloudState.InvalidParameter);
                #endregion

                DASystemFormBill BillDal = new DASystemFormBill();

                // plan is the new bill's id. The child rows below store it in their code column.
                string plan = self.NewId;
                DbObject dbMake = dal.GetMake(db, id);

                // The bill number is taken from the cutting-order form type, the same type
                // Add uses.
                string billCode = BillDal.GetID(db, EnumFormType.NS_PLANSKED, self.UserId, plan);

                #region 商品裁床单主表
                // The header starts with states, bill, chk_sure and sure at 0, and assess_type and
                // bi_type at 1. cz_id and cz_code point back to the make order, and the remaining
                // values are copied from it.
                var item = new
                {
                    id = plan,
                    states = 0,
                    code = billCode,
                    cz_id = dbMake.GetValue("id"),
                    cz_code = dbMake.GetValue("code"),
                    bill = 0,
                    merchant_id = dbMake.GetString("merchant_id"),
                    depot_id = dbMake.GetString("depot_id"),
                    supplier_id = dbMake.GetString("supplier_id"),
                    set_date = dbMake.GetValue("set_date"),
                    get_date = dbMake.GetValue("get_date"),
                    b_date = self.GetDate,
                    comment = dbMake.GetValue("comment"),
                    selltype = dbMake.GetValue("selltype"),
                    salestype = dbMake.GetValue("salestype"),
                    chk_sure = 0,
                    sure = 0,
                    create_date = self.GetDate,
                    create_userid = self.UserId, create_user = self.UserName,
                    assess_type = 1,
                    bi_type = 1
                };
                dal.AddPlanSked(db, item);

                #endregion

                #region 更新来源表
                // Looks for an existing reference row from this make order (NS_MAKE) to the
                // cutting-order type. If there is none, one is inserted with nums 1; otherwise
                // UptFromRef is called for the make id.
                DbObject dbRef = dal.FormRefBill(db, dbMake.GetString("id"), (int)EnumFormType.NS_MAKE, (int)EnumFormType.NS_PLANSKED);
                if (dbRef == null)
                {
                    var ItemAddRef = new
                    {
                       id = self.NewId,
                       ref_type = (int)EnumFormRefType.FORM,
                       bill_id = dbMake.GetValue("id"),
                       from_type = (int)EnumFormType.NS_MAKE,
                       to_type = (int)EnumFormType.NS_PLANSKED,
                       nums = 1
                    };
                    dal.AddFromRef(db, ItemAddRef);
                }
                else
                {
                    dal.UptFromRef(db, dbMake.GetString("id"), (int)EnumFormType.NS_MAKE);
                }

                #endregion

                #region 生成明细
                // The detail is copied only when filter_ref_sub is set. Without it the new bill
                // has a header only, and the totals are not written here.
                if (self.Params.CheckParameter("filter_ref_sub"))
                {
                    //1.按款式公共查询
                    DbArray lstMake = dal.GetMakeSub(db, id, item.depot_id, self.Params);

                    // Maps each style_id to one fresh id, so all make rows of the same style share
                    // one style_code. For example, two rows of style A and one of style B give two
                    // ids, and both A rows use the same one.
                    DbObject dbStyleId = new DbObject();
                    foreach (DbObject dbItem in lstMake)
                    {
                        // A repeated style_id overwrites its earlier id, but every lookup happens
                        // after this loop, so each style resolves to a single final id.
                        dbStyleId.Set(dbItem.GetString("style_id"), self.NewId);
                    }

                    foreach (DbObject dbMakeSub in lstMake)
                    {
                        var ItemSkedSubAdd = new
                        {
                                    id = self.NewId,
                                    code = plan,
                                    style_code = dbStyleId.GetValue(dbMakeSub.GetString("style_id")),
                                    clothing_id = dbMakeSub.GetValue("clothing_id"),
                                    nums = dbMakeSub.GetValue("nums"),
                                    j_cost = dbMakeSub.GetValue("j_cost"),
                                    j_price = dbMakeSub.GetValue("j_price"),
                                    x_price = dbMakeSub.GetValue("x_price"),
                                    discount = dbMakeSub.GetValue("discount"),
                                    s_price = dbMakeSub.GetValue("s_price"),
                                    comment = dbMakeSub.GetValue("comment")
                        };
                        dal.AddPlanSkedSub(db, ItemSkedSubAdd);
                    }
                    // The style rows are read back from the data just inserted for plan, and each
                    // one's id becomes the id of the style row written below.
                    DbArray lstStyle = dal.GetPlanSkedStyle(db, plan);
                    foreach (DbObject dbStyle in lstStyle)
                    {
                        var ItemStyle = new
                        {
                             id = dbStyle.GetString("id"),
                             code = plan,
                             boxid = "L" + dbStyle.GetString("boxid").PadLeft(5,'0'),
                             style_id = dbStyle.GetValue("style_id"),
                             nums = dbStyle.GetValue("nums"),
                             j_cost = dbStyle.GetValue("j_cost"),
                             j_price = dbStyle.GetValue("j_price"),
                             x_price = dbStyle.GetValue("x_price"),
                             discount = dbStyle.GetValue("discount"),
                             s_price = dbStyle.GetValue("s_price"),
                             comment = dbStyle.GetValue("comment")
                        };
                        dal.AddPlanSkedStyle(db, ItemStyle);
                    }

                    // Totals (znums and the price sums) are read for the new bill and written onto
                    // its header.
                    DbObject dbSummany = dal.GetPlanSkedSummany(db, plan);
                    var ItemSummany = new
                    {
                        znums = dbSummany.GetValue("znums"),
                        spsums = dbSummany.GetValue("spsums"),
                        jcsums = dbSummany.GetValue("jcsums"),
                        xpsums = dbSummany.GetValue("xpsums"),
                        jpsums = dbSummany.GetValue("jpsums")
                    };
                    dal.UpdateSummany(db, ItemSummany, plan);
                }

                #endregion

                //计算进货预警
                if (self.Params.CheckParameter("filter_ref_sub"))
                {
                    // The price refresh is gated by the same filter_ref_sub parameter and runs
                    // inside the transaction before the commit.
                    BLStylePriceRefreshPublic bl = new BLStylePriceRefreshPublic(self.Params);
                    bl.RefreshPricePublic(db, item.id, MenuId);
                }

                db.Commit();

                #region 返回参照信息新单据结果
                // After the commit, the same connection reads the new bill, which is returned as a
                // JSON DataTable.
                obj.Data = JsonHelper.ModelToJson<DataTable>(dal.GetPlanSkedItem(db, plan));

                #endregion
            }

            return obj;
        }
        #endregion
    }
}
