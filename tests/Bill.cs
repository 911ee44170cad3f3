using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRARINO.Produce.Tests
{
    /// <summary>The jobs of one bill type, called by their API prefix; its header table.</summary>
    public class Bill
    {
        readonly string prefix;
        readonly string table;

        public Bill(string prefix, string table)
        {
            this.prefix = prefix;
            this.table = table;
        }

        public JObject Call(string job, object param, bool ok = true, string body = null)
        {
            return Db.Call(prefix + job, param, body, ok);
        }

        /// <summary>item.add; returns the bill number.</summary>
        public string Add(string id, string depot = "d001")
        {
            return (string)Call("item.add", new { id, depot_id = depot, supplier_id = "sup1", merchant_id = "m001", set_date = "2026-12-13", get_date = "2026-12-20", comment = "单据" })["Data"];
        }

        /// <summary>A bill with two style lines, id + "L1": S1 red M 2, blue L 3; id + "L2": S2 blue L 4 (prices of Db.SaveSub).</summary>
        public void Fill(string id, string depot = "d001")
        {
            Add(id, depot);
            Db.SaveSub(prefix + "sub.save", id, id + "L1", "S1", ("S1RM", 2), ("S1BL", 3));
            Db.SaveSub(prefix + "sub.save", id, id + "L2", "S2", ("S2BL", 4));
        }

        /// <summary>states.edit; message: the refusal it must give.</summary>
        public void States(string id, int states, bool ok = true, string message = null)
        {
            var result = Call("states.edit", new { id, states, date = "2026-12-13", comment = "" }, ok);
            if (message != null)
            {
                Assert.Equal(message, (string)result["MessageInfo"]);
            }
        }

        public DbObject Header(string id)
        {
            return Db.Row($"SELECT * FROM {table} WHERE id = @id", new { id });
        }
    }
}
