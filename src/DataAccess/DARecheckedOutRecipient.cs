/*
 * Review screen for returned-goods receipts (u_outrecipient), built on the shared review base with
 * the flag in fh.
 */
using Cloud.Public;
using Cloud.Public.Entity;

namespace BRARINO.Produce.DataAccess
{
    /// <summary>
    /// 退货收货单复核
    /// </summary>
    public class DARecheckedOutRecipient : DARecheckedBill
    {
        /// <summary>
        /// Lines are read from u_outrecipientstyle and u_outrecipientsub, and Rechecked sets fh to
        /// 1.
        /// </summary>
        public DARecheckedOutRecipient()
            : base("u_outrecipient", "fh")
        {
        }

        public DbArray GetOutRecipientList(DbBase db, DbObject param)
        {
            return GetList(db, param);
        }

        public DbArray GetOutRecipientSubList(DbBase db, DbObject param)
        {
            return GetSubList(db, param);
        }
    }
}
