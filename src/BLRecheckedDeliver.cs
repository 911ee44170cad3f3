/*
 * Serves the delivery-document recheck endpoints: a filtered document list, one document's detail
 * lines, marking a document rechecked or reversing that, and repricing its lines. Every endpoint
 * opens a DbBase in a using block and copies the request fields it needs into self.Params. It then
 * passes both to a new DARecheckedDeliver and serializes the result into the Data of a fresh
 * CloudDataEntity. Only the repricing endpoint makes several writes, and it wraps them in an
 * explicit transaction that it commits or rolls back based on the counts the data layer returns.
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
    [ApiAttr("复核-发货")]
    public class BLRecheckedDeliver:BaseBusiness
    {
        public BLRecheckedDeliver()
            : base()
        {
        }

        #region 发货库单复核查询
        /// <summary>
        /// 发货库单复核查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.deliver.getindepotlist", "发货库单复核单据查询")]
        public CloudDataEntity GetInDepotList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedDeliver daRecheckedDeliver = new DARecheckedDeliver();
                DbObject request = self.GetDbObject;
                // Each filter value is trimmed of surrounding whitespace before GetDeliverList
                // receives it, and the key seach is used exactly as spelled.
                self.Params.Set("begdate", request.GetString("begdate").Trim());
                self.Params.Set("enddate", request.GetString("enddate").Trim());
                self.Params.Set("seach", request.GetString("seach").Trim());
                self.Params.Set("status", request.GetString("status").Trim());
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedDeliver.GetDeliverList(dbBase, self.Params));
                return entity;
            }
        }

        /// <summary>
        /// 发货库单复核单据详情查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.deliver.getindepotsublist", "发货单复核单据详情查询")]
        public CloudDataEntity GetInDepotSubList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedDeliver daRecheckedDeliver = new DARecheckedDeliver();
                DbObject request = self.GetDbObject;
                // Unlike the list filters, the id is passed on untrimmed.
                self.Params.Set("id", request.GetString("id"));
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedDeliver.GetDeliverSubList(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 发货单复核
        /// <summary>
        /// 发货单复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.deliver.rechecked", "发货单复核")]
        public CloudDataEntity Rechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedDeliver daRecheckedDeliver = new DARecheckedDeliver();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // The integer from DARecheckedDeliver.Rechecked is serialized unchanged; this
                // layer does not interpret it.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedDeliver.Rechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 发货单反复核
        /// <summary>
        /// 发货单反复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.deliver.nonrechecked", "发货单反复核")]
        public CloudDataEntity NonRechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedDeliver daRecheckedDeliver = new DARecheckedDeliver();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // The result of NonRechecked is returned as-is, just like Rechecked's.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedDeliver.NonRechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 发货单复核-修改价格
        /// <summary>
        /// 发货单复核-修改价格
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.deliver.editrecheckedprice", "发货单复核-修改价格")]
        public CloudDataEntity EditReCheckedPrice()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedDeliver daRecheckedDeliver = new DARecheckedDeliver();
                DbObject request = self.GetDbObject;
                // pakDbObject carries only the header total, while pakDb is one object reused for
                // every line, with its three keys overwritten on each pass before EditMainSubPrice
                // runs.
                DbObject pakDbObject = new DbObject();
                DbObject pakDb = new DbObject();
                self.Params.Set("id", request.GetString("id"));
                // Starting the transaction before the first line update lets the line writes and
                // the later header write commit or roll back as one unit.
                dbBase.BeginTransaction();
                // i sums the per-line results of EditMainSubPrice, and spsums accumulates the new
                // header total.
                int i = 0;
                decimal spsums = 0;
                foreach (DbObject item in JsonHelper.JsonToDbArray(request.GetString("list")))
                {
                    pakDb.Set("s_price", item.GetString("s_price"));
                    pakDb.Set("discount", item.GetString("discount"));
                    pakDb.Set("id", item.GetString("id"));
                    i += daRecheckedDeliver.EditMainSubPrice(dbBase, self.Params, pakDb);
                    // The total is s_price times nums, and discount plays no part in it; for
                    // example, lines (10, 3) and (2.5, 4) give 30 + 10 = 40.
                    spsums += (item.GetDecimal("s_price") * item.GetDecimal("nums"));
                }
                pakDbObject.Set("spsums", spsums);
                // The header update runs once, after every line has been sent, using the finished
                // spsums.
                int j = daRecheckedDeliver.EditMainPrice(dbBase, self.Params, pakDbObject);
                DbObject result = new DbObject();
                result.Set("spsums", spsums);
                // A commit needs a positive header result and a sum of line results equal to the
                // entry count of list, which is parsed again here. Three entries each returning 1
                // give i = 3, which matches. An empty list leaves both sides at 0, so j alone
                // decides.
                if (j > 0 && i == JsonHelper.JsonToDbArray(request.GetString("list")).Count)
                {
                    dbBase.Commit();
                    // isgo tells the caller the outcome, 1 on commit and 0 on rollback, while
                    // spsums is returned in both cases.
                    result.Set("isgo", 1);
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
