/*
 * Serves the inbound-document recheck endpoints: listing documents by date range, search text and
 * status, loading one document's lines, rechecking or un-rechecking it, and repricing its lines.
 * Every method opens a DbBase inside a using block and copies request fields into self.Params. It
 * then calls a new DARecheckedInDepot and wraps the serialized result in a fresh CloudDataEntity.
 * The price edit alone runs its writes under one explicit transaction and decides between commit
 * and rollback from the returned counts.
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
    [ApiAttr("复核-入库")]
    public class BLRecheckedInDepot:BaseBusiness
    {
        public BLRecheckedInDepot()
            : base()
        {
        }

        #region 入库单复核查询
        /// <summary>
        /// 入库单复核查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.indepot.getindepotlist", "入库单复核单据查询")]
        public CloudDataEntity GetInDepotList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedInDepot daRecheckedInDepot = new DARecheckedInDepot();
                DbObject request = self.GetDbObject;
                // All four filters are trimmed before being stored, so stray spaces in the request
                // never reach GetInDepotList; the seach key keeps its spelling.
                self.Params.Set("begdate", request.GetString("begdate").Trim());
                self.Params.Set("enddate", request.GetString("enddate").Trim());
                self.Params.Set("seach", request.GetString("seach").Trim());
                self.Params.Set("status", request.GetString("status").Trim());
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedInDepot.GetInDepotList(dbBase, self.Params));
                return entity;
            }
        }

        /// <summary>
        /// 入库单复核单据详情查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.indepot.getindepotsublist", "入库单复核单据详情查询")]
        public CloudDataEntity GetInDepotSubList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedInDepot daRecheckedInDepot = new DARecheckedInDepot();
                DbObject request = self.GetDbObject;
                // The id is copied without trimming, unlike the list filters.
                self.Params.Set("id", request.GetString("id"));
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedInDepot.GetInDepotSubList(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 入库单复核
        /// <summary>
        /// 入库单复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.indepot.rechecked", "入库单复核")]
        public CloudDataEntity Rechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedInDepot daRecheckedInDepot = new DARecheckedInDepot();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // The integer from DARecheckedInDepot.Rechecked is passed straight into the
                // response.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedInDepot.Rechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 入库单反复核
        /// <summary>
        /// 入库单反复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.indepot.nonrechecked", "入库单反复核")]
        public CloudDataEntity NonRechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedInDepot daRecheckedInDepot = new DARecheckedInDepot();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // The NonRechecked count is serialized untouched, in the same way.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedInDepot.NonRechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 入库单复核-修改价格
        /// <summary>
        /// 入库单复核-修改价格
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.indepot.editrecheckedprice", "入库单复核-修改价格")]
        public CloudDataEntity EditReCheckedPrice()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedInDepot daRecheckedInDepot = new DARecheckedInDepot();
                DbObject request = self.GetDbObject;
                DbObject pakDbObject = new DbObject();
                // pakDb is allocated once and refilled for each line, so only the current line's
                // s_price, discount and id are set when EditMainSubPrice is called; pakDbObject
                // holds just spsums.
                DbObject pakDb = new DbObject();
                self.Params.Set("id", request.GetString("id"));
                // The transaction is opened before the loop so that a rejected header update can
                // also undo every line already written.
                dbBase.BeginTransaction();
                int i = 0;
                decimal spsums = 0;
                // For each list entry, pakDb is filled from the entry and sent as a line update,
                // and the entry's contribution is added to the running total.
                foreach (DbObject item in JsonHelper.JsonToDbArray(request.GetString("list")))
                {
                    pakDb.Set("s_price", item.GetString("s_price"));
                    pakDb.Set("discount", item.GetString("discount"));
                    pakDb.Set("id", item.GetString("id"));
                    i += daRecheckedInDepot.EditMainSubPrice(dbBase, self.Params, pakDb);
                    // Each entry adds s_price multiplied by nums, with discount left out; entries
                    // (4, 5) and (1.5, 2) give 20 + 3 = 23.
                    spsums += (item.GetDecimal("s_price") * item.GetDecimal("nums"));
                }
                pakDbObject.Set("spsums", spsums);
                // EditMainPrice is called once with the summed total, after all line updates.
                int j = daRecheckedInDepot.EditMainPrice(dbBase, self.Params, pakDbObject);
                DbObject result = new DbObject();
                result.Set("spsums", spsums);
                // A commit needs both j > 0 and i equal to the list's entry count, which comes
                // from parsing list again. With two entries each returning 1, i = 2 and the commit
                // proceeds. An empty list makes both sides 0, leaving only j to decide.
                if (j > 0 && i == JsonHelper.JsonToDbArray(request.GetString("list")).Count)
                {
                    dbBase.Commit();
                    // isgo = 1 marks a commit and isgo = 0 a rollback; spsums is reported either
                    // way.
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
