/*
 * Serves the return-to-factory recheck endpoints: a document list filtered by dates, search text
 * and status, a document's detail lines, recheck and its reversal, and line repricing. Every
 * method opens a DbBase in a using block and moves the request fields it needs into self.Params.
 * It then calls a freshly made DARecheckedOutDepot and puts the serialized result in a new
 * CloudDataEntity's Data. Repricing is the only multi-write path, and it runs under an explicit
 * transaction that is committed or rolled back according to the returned counts.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Cloud.Public;
using Cloud.Public.Entity;
using BRARINO.Produce.DataAccess;

namespace BRARINO.Produce.BusinessLogic
{
    [ApiAttr("复核-退厂")]
    public class BLRecheckedOutDepot:BaseBusiness
    {
        public BLRecheckedOutDepot()
            : base()
        {
        }

        #region 退厂单复核查询
        /// <summary>
        /// 退厂单复核查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outdepot.getindepotlist", "退厂单复核单据查询")]
        public CloudDataEntity GetInDepotList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutDepot daRecheckedOutDepot = new DARecheckedOutDepot();
                DbObject request = self.GetDbObject;
                // The filters are trimmed before being stored in self.Params for GetOutDepotList;
                // the key seach is used as spelled.
                self.Params.Set("begdate", request.GetString("begdate").Trim());
                self.Params.Set("enddate", request.GetString("enddate").Trim());
                self.Params.Set("seach", request.GetString("seach").Trim());
                self.Params.Set("status", request.GetString("status").Trim());
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedOutDepot.GetOutDepotList(dbBase, self.Params));
                return entity;
            }
        }

        /// <summary>
        /// 退厂单复核单据详情查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outdepot.getindepotsublist", "退厂单复核单据详情查询")]
        public CloudDataEntity GetInDepotSubList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutDepot daRecheckedOutDepot = new DARecheckedOutDepot();
                DbObject request = self.GetDbObject;
                // The id goes into self.Params without trimming, for the detail query.
                self.Params.Set("id", request.GetString("id"));
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedOutDepot.GetOutDepotSubList(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 退厂单复核
        /// <summary>
        /// 退厂单复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outdepot.rechecked", "退厂单复核")]
        public CloudDataEntity Rechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutDepot daRecheckedOutDepot = new DARecheckedOutDepot();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // Whatever integer DARecheckedOutDepot.Rechecked returns becomes the response data
                // directly.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedOutDepot.Rechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 退厂单反复核
        /// <summary>
        /// 退厂单反复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outdepot.nonrechecked", "退厂单反复核")]
        public CloudDataEntity NonRechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutDepot daRecheckedOutDepot = new DARecheckedOutDepot();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // The return value of NonRechecked is likewise serialized without inspection.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedOutDepot.NonRechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 退厂单复核-修改价格
        /// <summary>
        /// 退厂单复核-修改价格
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outdepot.editrecheckedprice", "退厂单复核-修改价格")]
        public CloudDataEntity EditReCheckedPrice()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutDepot daRecheckedOutDepot = new DARecheckedOutDepot();
                DbObject request = self.GetDbObject;
                DbObject pakDbObject = new DbObject();
                // One pakDb instance serves every line, and each pass overwrites s_price, discount
                // and id; pakDbObject only ever carries spsums for the header.
                DbObject pakDb = new DbObject();
                self.Params.Set("id", request.GetString("id"));
                // Opening the transaction ahead of the loop ties every line write and the header
                // write to the single commit or rollback below.
                dbBase.BeginTransaction();
                // i tallies the EditMainSubPrice results for comparison with the line count, and
                // spsums builds the header total.
                int i = 0;
                decimal spsums = 0;
                foreach (DbObject item in JsonHelper.JsonToDbArray(request.GetString("list")))
                {
                    pakDb.Set("s_price", item.GetString("s_price"));
                    pakDb.Set("discount", item.GetString("discount"));
                    pakDb.Set("id", item.GetString("id"));
                    i += daRecheckedOutDepot.EditMainSubPrice(dbBase, self.Params, pakDb);
                    // The line value is s_price times nums, and discount is not applied; lines (8,
                    // 2) and (3, 5) sum to 16 + 15 = 31.
                    spsums += (item.GetDecimal("s_price") * item.GetDecimal("nums"));
                }
                pakDbObject.Set("spsums", spsums);
                // The header total is written once, only after the loop finishes.
                int j = daRecheckedOutDepot.EditMainPrice(dbBase, self.Params, pakDbObject);                
                DbObject result=new DbObject();
                result.Set("spsums",spsums);                
                // Saving requires a positive header count and a line tally equal to the number of
                // entries in list, which is parsed a second time for the comparison. Four entries
                // returning 1 each give 4 = 4, so it commits. An empty list compares 0 with 0, so
                // j alone decides.
                if (j > 0 && i == JsonHelper.JsonToDbArray(request.GetString("list")).Count)
                {
                    dbBase.Commit();
                    // isgo is 1 after a commit and 0 after a rollback, and spsums is returned in
                    // both cases even though a rollback stores nothing.
                    result.Set("isgo",1);
                }
                else
                {
                    dbBase.Rollback();
                    result.Set("isgo", 0);
                }
                entity.Data = JsonHelper.ModelToJson<DbObject>(result);
                return entity;
            }
        }
        #endregion
    }
}
