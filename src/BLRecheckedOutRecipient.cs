/*
 * Serves the recheck endpoints for received-return documents: listing by date range, search text
 * and status, reading one document's lines, rechecking and reversing a recheck, and repricing
 * lines. Every endpoint opens a DbBase in a using block and sets the relevant request fields on
 * self.Params. It then calls a new DARecheckedOutRecipient and serializes its answer into a fresh
 * CloudDataEntity. Line repricing is the one path that makes several writes, and it keeps them in
 * one explicit transaction that it commits or rolls back depending on the counts the data layer
 * reports.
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
    [ApiAttr("复核-退货收货")]
    public class BLRecheckedOutRecipient:BaseBusiness
    {
        public BLRecheckedOutRecipient()
            : base()
        {
        }

        #region 退货收货单复核查询
        /// <summary>
        /// 退货收货单复核查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outrecipient.getindepotlist", "退货收货单复核单据查询")]
        public CloudDataEntity GetOutRecipientList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutRecipient daRecheckedOutRecipient = new DARecheckedOutRecipient();
                DbObject request = self.GetDbObject;
                // The four filters are trimmed before GetOutRecipientList sees them, and seach is
                // used as the key name exactly as written.
                self.Params.Set("begdate", request.GetString("begdate").Trim());
                self.Params.Set("enddate", request.GetString("enddate").Trim());
                self.Params.Set("seach", request.GetString("seach").Trim());
                self.Params.Set("status", request.GetString("status").Trim());
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedOutRecipient.GetOutRecipientList(dbBase, self.Params));
                return entity;
            }
        }

        /// <summary>
        /// 退货收货单复核单据详情查询
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outrecipient.getindepotsublist", "退货收货单复核单据详情查询")]
        public CloudDataEntity GetOutRecipientSubList()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutRecipient daRecheckedOutRecipient = new DARecheckedOutRecipient();
                DbObject request = self.GetDbObject;
                // The detail query receives the id as sent, without trimming.
                self.Params.Set("id", request.GetString("id"));
                entity.Data = JsonHelper.ModelToJson<DbArray>(daRecheckedOutRecipient.GetOutRecipientSubList(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 退货收货单复核
        /// <summary>
        /// 退货收货单复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outrecipient.rechecked", "退货收货单复核")]
        public CloudDataEntity Rechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutRecipient daRecheckedOutRecipient = new DARecheckedOutRecipient();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // The integer from DARecheckedOutRecipient.Rechecked is wrapped into the response
                // as-is, with no check here.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedOutRecipient.Rechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 退货收货单反复核
        /// <summary>
        /// 退货收货单反复核
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outrecipient.nonrechecked", "退货收货单反复核")]
        public CloudDataEntity NonRechecked()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutRecipient daRecheckedOutRecipient = new DARecheckedOutRecipient();
                DbObject request = self.GetDbObject;
                self.Params.Set("id", request.GetString("id"));
                // NonRechecked's integer result is returned the same way, uninterpreted.
                entity.Data = JsonHelper.ModelToJson<Int32>(daRecheckedOutRecipient.NonRechecked(dbBase, self.Params));
                return entity;
            }
        }
        #endregion

        #region 退货收货单复核-修改价格
        /// <summary>
        /// 退货收货单复核-修改价格
        /// </summary>
        /// <returns></returns>
        [ApiAttr("business.rechecked.outrecipient.editrecheckedprice", "退货收货单复核-修改价格")]
        public CloudDataEntity EditReCheckedPrice()
        {
            using (DbBase dbBase = self.GetDbBase())
            {
                CloudDataEntity entity = new CloudDataEntity();
                DARecheckedOutRecipient daRecheckedOutRecipient = new DARecheckedOutRecipient();
                DbObject request = self.GetDbObject;
                DbObject pakDbObject = new DbObject();
                // pakDb is a single object reused across iterations, so each line update sees only
                // the values set on that pass; pakDbObject is sent once with the total.
                DbObject pakDb = new DbObject();
                self.Params.Set("id", request.GetString("id"));
                // The transaction begins before any write so that the line updates and the header
                // update succeed or fail together.
                dbBase.BeginTransaction();
                // i adds up the EditMainSubPrice return values, and spsums collects the new header
                // amount.
                int i = 0;
                decimal spsums = 0;
                foreach (DbObject item in JsonHelper.JsonToDbArray(request.GetString("list")))
                {
                    pakDb.Set("s_price", item.GetString("s_price"));
                    pakDb.Set("discount", item.GetString("discount"));
                    pakDb.Set("id", item.GetString("id"));
                    i += daRecheckedOutRecipient.EditMainSubPrice(dbBase, self.Params, pakDb);
                    // The header total adds s_price times nums for each entry, without discount;
                    // entries (12, 1) and (0.5, 6) give 12 + 3 = 15.
                    spsums += (item.GetDecimal("s_price") * item.GetDecimal("nums"));
                }
                pakDbObject.Set("spsums", spsums);
                // A single header update follows the loop and uses the accumulated spsums.
                int j = daRecheckedOutRecipient.EditMainPrice(dbBase, self.Params, pakDbObject);
                DbObject result = new DbObject();
                result.Set("spsums", spsums);
                // The commit condition is j > 0 plus a line tally equal to the entry count of
                // list, which is parsed again here. If one of three entries returns 0, i is 2
                // rather than 3, and everything is rolled back. An empty list matches at 0, so j
                // decides alone.
                if (j > 0 && i == JsonHelper.JsonToDbArray(request.GetString("list")).Count)
                {
                    dbBase.Commit();
                    // The caller reads isgo (1 committed, 0 rolled back), and spsums is present in
                    // the response either way.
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
